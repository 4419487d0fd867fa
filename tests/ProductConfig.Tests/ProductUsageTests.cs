/*
 * Runs the printer usage routines against files in the device data folder and values in the device
 * key. SetInkLevel turns consumable entries into ink_ and toner_ values, and GetInkLevel turns
 * those values into a query fragment. Repeated SetInkLevel and SetPaperCount calls also build
 * UsageHistory.json. Every test resets the host first, so a missing file or value means the code
 * under test wrote none.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The printer usage rules of J5: ink and toner parsing, the page count and UsageHistory.json
    /// </summary>
    public class ProductUsageTests
    {
        private static string Consumable(string type, string label, string level, string state)
        {
            // A null level leaves out the percentage element, for entries that carry no level.
            return "<ccdyn:ConsumableInfo><dd:ConsumableTypeEnum>" + type + "</dd:ConsumableTypeEnum><dd:ConsumableLabelCode>" + label + "</dd:ConsumableLabelCode>"
                + (level == null ? "" : "<dd:ConsumablePercentageLevelRemaining>" + level + "</dd:ConsumablePercentageLevelRemaining>")
                + "<dd:ConsumableLifeState><dd:ConsumableState>" + state + "</dd:ConsumableState></dd:ConsumableLifeState></ccdyn:ConsumableInfo>";
        }

        [Fact]
        public void InkAndTonerValuesFromConsumables()
        {
            InProcess.Reset();
            InProcess.WriteProgramFile(ConstantPaths.Device_ProgramData + @"prn1\ConsumableConfigDyn.xml",
                "<ccdyn:ConsumableConfigDyn xmlns:ccdyn='urn:ccdyn' xmlns:dd='urn:dd'>"
                + Consumable("inkCartridge", "C", "20", "low") + Consumable("Toner", "Y", "5", "veryLow")
                + Consumable("printhead", "PH", "90", "ok") + Consumable("ink", "M", null, "ok") + "</ccdyn:ConsumableConfigDyn>");
            using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\prn1"))
            {
                deviceKey.SetValue("ink_K", "ok:60");

                // Per the expectation, the cartridge and toner entries become
                // type_label=state:level, the printhead and the ink entry without a level add
                // nothing, and the ink_K value set beforehand is kept.
                InProcess.Call("ProductConfig.ProductUsage", "SetInkLevel", "prn1", deviceKey);

                Assert.Equal(new[] { "ink_C=low:20", "ink_K=ok:60", "toner_Y=veryLow:5" },
                    deviceKey.GetValueNames().OrderBy(n => n).Select(n => n + "=" + deviceKey.GetValue(n)));
                // In the fragment every name becomes ink_ in lowercase, the toner one included,
                // with only the level after the colon, in name order.
                Assert.Equal("ink_c=20&ink_k=60&ink_y=5", InProcess.Call("ProductConfig.ProductUsage", "GetInkLevel", deviceKey));
            }
        }

        [Fact]
        public void HistoryAppendsOnALaterDayOnly()
        {
            InProcess.Reset();
            string folder = ConstantPaths.Device_ProgramData + @"prn1\";
            using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\prn1"))
            {
                // Runs yesterday twice and then today; the repeat of yesterday must not add a
                // second history entry.
                foreach (DateTime day in new[] { DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1), DateTime.Today })
                {
                    // The third argument hands over the day each file is written with; its
                    // contents come from JobTests.
                    InProcess.WriteProgramFile(folder + "ConsumableConfigDyn.xml", JobTests.Ink, day);
                    InProcess.WriteProgramFile(folder + "ProductUsageDyn.xml", JobTests.Usage, day);
                    InProcess.Call("ProductConfig.ProductUsage", "SetInkLevel", "prn1", deviceKey);
                    InProcess.Call("ProductConfig.ProductUsage", "SetPaperCount", "prn1", deviceKey);
                }
            }
            UsageInfo history = SerializeUtil.Deserialize<UsageInfoHistory>(File.ReadAllText(folder + "UsageHistory.json")).UsageHistory;
            // History dates are in en-US short date form, one entry per day.
            string[] days = { DateTime.Today.AddDays(-1).ToString("d", new System.Globalization.CultureInfo("en-US")), DateTime.Today.ToString("d", new System.Globalization.CultureInfo("en-US")) };
            Assert.Equal("prn1", history.PrinterSerial);
            Assert.Equal(days, history.InkLevels.Select(i => i.D));
            Assert.Equal(days, history.PaperCounts.Select(p => p.D));
        }

        [Fact]
        public void MissingOrEmptyUsageFilesSetNothing()
        {
            InProcess.Reset();
            using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\prn1"))
            {
                InProcess.Call("ProductConfig.ProductUsage", "SetInkLevel", "prn1", deviceKey);
                InProcess.Call("ProductConfig.ProductUsage", "SetPaperCount", "prn1", deviceKey);
                // An empty usage document gives no page count either.
                InProcess.WriteProgramFile(ConstantPaths.Device_ProgramData + @"prn1\ProductUsageDyn.xml", "<pudyn:ProductUsageDyn xmlns:pudyn='urn:pudyn' xmlns:dd='urn:dd' />");
                InProcess.Call("ProductConfig.ProductUsage", "SetPaperCount", "prn1", deviceKey);
                Assert.Empty(deviceKey.GetValueNames());
                Assert.Equal("", InProcess.Call("ProductConfig.ProductUsage", "GetInkLevel", deviceKey));
            }
            // Without usage data no history file is created.
            Assert.False(File.Exists(ConstantPaths.Device_ProgramData + @"prn1\UsageHistory.json"));
        }
    }
}
