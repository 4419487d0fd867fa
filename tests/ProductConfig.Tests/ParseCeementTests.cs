/*
 * Drives the event parse through the in-process host and checks the battery and storage events it
 * leaves in the devices registry key. Each Parse run resets the host and writes the host data file
 * with any event log entries. It also writes the battery result file and any earlier events, then
 * calls the parse with the current UTC time and reads the Events value back. Stored events hold
 * carets where the serializer wrote commas, so Stored and Parse apply and undo that swap. Describe
 * turns each event into one space-joined line so the expectations stay short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The Battery.Health and Storage.Health event rules of Program.ParseCeementLogForTest (J9)
    /// and the files it reads.
    /// </summary>
    public class ParseCeementTests
    {
        /// <summary>
        /// Absolute path under the common application data folder where the parse reads battery
        /// results; other tests reach it through this internal field.
        /// </summary>
        internal static readonly string BCROut = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + @"\MellaDor\HP Support Framework\Logs\Application\BatteryCheck\BCROut.xml";

        /// <summary>
        /// BCROut.xml with one result a triple of instance, result code and failure id
        /// </summary>
        internal static string Battery(params string[] results)
        {
            // Each Result gets the serial BAT plus its instance, which is the ComponentSN the
            // expectations look for.
            XElement test = new XElement("BatteryTest");
            // Steps by three, so results must hold whole triples: one or two leftover values make
            // results[i + 1] or results[i + 2] throw an index error.
            for (int i = 0; i < results.Length; i += 3)
            {
                test.Add(new XElement("Result", new XAttribute("instance", results[i]), new XElement("ResultCode", results[i + 1]),
                    new XElement("SerialNumber", "BAT" + results[i]), new XElement("FailureID", results[i + 2])));
            }
            return test.ToString();
        }

        internal static string Stored(params Event[] events)
        {
            // Swaps every comma for a caret, the form the Events value is written and compared in;
            // Parse swaps back before deserializing.
            return SerializeUtil.Serialize(new BatteryHDDEvents { Events = events }).Replace(",", "^");
        }

        internal static string Describe(Event e)
        {
            // Fields are joined by single spaces in a fixed order, so an empty ErrorId shows as
            // two spaces, as in "32  F0".
            return string.Join(" ", e.Category, e.Index, e.ComponentSN, e.Value, e.ErrorId, e.FailureId);
        }

        private static Event Previous(string category, string index, string errorId)
        {
            // The OLD serial and Value 70 make it plain in the expectations whether the parse
            // kept, changed or replaced this event.
            return new Event { Category = category, Index = index, ComponentSN = "OLD" + index, Value = "70", ErrorId = errorId, FailureId = "F" + index, EventDate = "2026-01-01T00:00:00Z" };
        }

        /// <summary>
        /// Runs the parse on the host data's event log, BCROut.xml and the previous events; returns the stored events
        /// </summary>
        private static string[] Parse(string bcrOut, bool isWindiagInstalled, string eventLog = "", params Event[] previous)
        {
            // A fresh host for every run keeps registry values and files from another test out of
            // the result.
            InProcess.Reset("8.3.0.0");
            // The host data holds the owner SID followed by any event log entries, such as those
            // built by CEEment.
            File.WriteAllText(InProcess.HostData, "<host>" + HostRun.OwnerSid + eventLog + "</host>");
            // A null bcrOut leaves the battery result file unwritten, which is how the
            // missing-file case runs.
            if (bcrOut != null)
            {
                InProcess.WriteProgramFile(BCROut, bcrOut);
            }
            if (previous.Length > 0)
            {
                InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("Events", Stored(previous));
            }

            InProcess.Call("ProdConfig.Program", "ParseCeementLogForTest", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.000000000Z"), isWindiagInstalled);

            string stored = (string)InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("Events", "");
            // An Events value equal to what was written beforehand, or empty when nothing was,
            // gives an empty array, so Assert.Empty also covers an unchanged value.
            if (stored == (previous.Length > 0 ? Stored(previous) : ""))
            {
                return new string[0];
            }
            return SerializeUtil.Deserialize<BatteryHDDEvents>(stored.Replace("^", ",")).Events.Select(Describe).ToArray();
        }

        private static string CEEment(string attributes)
        {
            // XElement escapes the markup in the second data element as text; the time is one hour
            // after now, so it falls after the timestamp Parse passes.
            return new XElement("event", new XAttribute("log", "HP Diagnostics"), new XAttribute("provider", "CEEment"), new XAttribute("id", "134"),
                new XAttribute("time", DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement("data", "0"), new XElement("data", "<cee>" + attributes + "</cee>")).ToString();
        }

        [Fact]
        public void ErrorIdsOfEachInstanceByResultCode()
        {
            // The expected Value is the result code read as hexadecimal: 20h gives 32 and 70h
            // gives 112. The 20h result keeps an empty ErrorId while 70h on instance 1 carries
            // 602; FailureID passes through as it was.
            Assert.Equal(new[] { "Battery.Health 0 BAT0 32  F0", "Battery.Health 1 BAT1 112 602 F1" },
                Parse(Battery("0", "20h", "F0", "1", "70h", "F1"), false));
        }

        [Fact]
        public void OneFailingBatteryKeepsTheOtherBatterysPreviousEvent()
        {
            // Battery 0 fails and battery 1 passes: the earlier event of battery 1 keeps its OLD1
            // serial and Value 70, but its ErrorId and FailureId become 0.
            Assert.Equal(new[] { "Battery.Health 0 BAT0 64 601 F0", "Battery.Health 1 OLD1 70 0 0" },
                Parse(Battery("0", "40h", "F0", "1", "0h", "OK"), false, "", Previous("Battery.Health", "1", "602")));
            // Only battery 1 is in the file, so the earlier event of battery 0 stays as it was and
            // the new event for battery 1 follows it, 41h giving 65.
            Assert.Equal(new[] { "Battery.Health 0 OLD0 70 601 F0", "Battery.Health 1 BAT1 65 602 F1" },
                Parse(Battery("1", "41h", "F1"), false, "", Previous("Battery.Health", "0", "601")));
        }

        [Fact]
        public void PassedBatteriesRefreshThePreviousEvents()
        {
            // A passing battery replaces its earlier event with the new serial and zeros, and the
            // earlier storage event is carried over unchanged.
            Assert.Equal(new[] { "Battery.Health 0 BAT0 0 0 OK", "Storage.Health 0 OLD0 70 0 F0" },
                Parse(Battery("0", "0h", "OK"), false, "", Previous("Battery.Health", "0", "601"), Previous("Storage.Health", "0", "0")));
        }

        [Fact]
        public void CanceledDiskTestStoresNothing()
        {
            // With the same failing battery, an event whose d5 attribute is 52 leaves nothing
            // stored, while a d5 of 1 lets the battery event through.
            Assert.Empty(Parse(Battery("0", "40h", "F0"), false, CEEment("<attribute name='d5' value='52' />")));
            Assert.Equal(new[] { "Battery.Health 0 BAT0 64 601 F0" },
                Parse(Battery("0", "40h", "F0"), false, CEEment("<attribute name='d5' value='1' />")));
        }

        [Fact]
        public void SimulationFilesStandForTheTestResults()
        {
            // Runs without Parse: SimulateEvent turns simulation on, and both simulation files go
            // under the device data folder instead of the battery result path.
            InProcess.Reset("8.3.0.0");
            InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("SimulateEvent", "True");
            InProcess.WriteProgramFile(ConstantPaths.Device_ProgramData + "BCROut.xml", Battery("0", "41h", "F0"));
            // Per the expectation, z32 becomes the storage ComponentSN, z38 its Value, e0 its
            // ErrorId and z0 its FailureId.
            InProcess.WriteProgramFile(ConstantPaths.Device_ProgramData + "HDDSimulateEvent.xml",
                "<cee><attribute name='d5' value='1' /><attribute name='z0' value='F9' /><attribute name='z31' value='0' /><attribute name='z32' value='DISK9' /><attribute name='z38' value='7' /><attribute name='e0' value='E1' /></cee>");

            // Unlike the Parse-based tests, this call passes true for the diagnostics-installed
            // flag.
            InProcess.Call("ProdConfig.Program", "ParseCeementLogForTest", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.000000000Z"), true);

            string stored = (string)InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("Events");
            Assert.Equal(new[] { "Battery.Health 0 BAT0 65 601 F0", "Storage.Health 0 DISK9 7 E1 F9" },
                SerializeUtil.Deserialize<BatteryHDDEvents>(stored.Replace("^", ",")).Events.Select(Describe));
        }

        [Fact]
        public void MissingOrBrokenBCROutGivesNoResults()
        {
            // GetBCROutAttributes gives no attributes both for a missing file and for the
            // truncated document written next, and a full parse without the file stores nothing.
            InProcess.Reset();
            Assert.Empty(EventRecords.GetBCROutAttributes(BCROut));
            InProcess.WriteProgramFile(BCROut, "<BatteryTest><Result>");
            Assert.Empty(EventRecords.GetBCROutAttributes(BCROut));
            Assert.Empty(Parse(null, false));
        }
    }
}
