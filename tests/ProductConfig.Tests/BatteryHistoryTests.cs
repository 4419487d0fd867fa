/*
 * Checks the battery capacity rules by calling the program's private methods inside the test
 * process. SaveBatteryCheckValue writes the numbered Bc and serial values under the devices key,
 * and BuildBatteryHistory merges each battery's capacity for today into the history JSON file.
 * Each test first calls InProcess.Reset, then seeds the registry or the file, makes the call and
 * reads the outcome back. JobTests reuses Read for J10.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The battery rules of J10: the Bc values of the host PC and BatteryHistory.json
    /// </summary>
    public class BatteryHistoryTests
    {
        private static readonly string HistoryFile = ConstantPaths.Device_ProgramData + @"\BatteryHistory.json";

        internal static BatteryHistory Read()
        {
            // Deserializes the whole history. File.ReadAllText throws when the file is absent, so
            // this is called only where a history file is expected.
            return SerializeUtil.Deserialize<BatteryHistory>(File.ReadAllText(HistoryFile));
        }

        private static BatteryInfo Battery(string label, params string[] dayCapacities)
        {
            List<Capacity> capacities = new List<Capacity>();
            // The arguments after the label come in day, capacity pairs, and an odd count makes
            // the last i + 1 read past the array. Battery("CT1", yesterday, "90") gives one entry
            // with D = yesterday and C = "90".
            for (int i = 0; i < dayCapacities.Length; i += 2)
            {
                capacities.Add(new Capacity { D = dayCapacities[i], C = dayCapacities[i + 1] });
            }
            return new BatteryInfo { CTLabel = label, ChargeCapacity = capacities };
        }

        [Fact]
        public void HistoryUpdatesTodayAppendsALaterDayAndAddsNewBatteries()
        {
            InProcess.Reset();
            string today = JobTests.Day(0), yesterday = JobTests.Day(-1);
            BatteryHistory history = new BatteryHistory { Batteries = new List<BatteryInfo> { Battery("CT1", yesterday, "90"), Battery("CT2", today, "80") } };
            Directory.CreateDirectory(ConstantPaths.Device_ProgramData);
            File.WriteAllText(HistoryFile, SerializeUtil.Serialize(history));
            Dictionary<string, CapacityInfo> capacities = new Dictionary<string, CapacityInfo> {
                { "CT1", new CapacityInfo { Capacity = "88" } }, { "CT2", new CapacityInfo { Capacity = "79" } }, { "CT3", new CapacityInfo { Capacity = "70" } } };

            InProcess.Call("ProdConfig.Program", "BuildBatteryHistory", capacities);

            // CT1 keeps yesterday=90 and gains today=88. CT2's entry for today is replaced (80
            // becomes 79, with no second entry for today). CT3, absent before, is appended last
            // with today=70.
            Assert.Equal(new[] { "CT1 " + yesterday + "=90;" + today + "=88", "CT2 " + today + "=79", "CT3 " + today + "=70" },
                Read().Batteries.Select(b => b.CTLabel + " " + string.Join(";", b.ChargeCapacity.Select(c => c.D + "=" + c.C))));
        }

        [Fact]
        public void NoCapacitiesLeaveValuesAndHistoryAlone()
        {
            InProcess.Reset();
            InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("Bc1", "75");

            // The null goes inside an object array, because passing null alone to the params
            // parameter would make the argument array itself null.
            InProcess.Call("ProdConfig.Program", "SaveBatteryCheckValue", new object[] { null });
            InProcess.Call("ProdConfig.Program", "BuildBatteryHistory", new object[] { null });

            Assert.Equal("75", InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("Bc1"));
            Assert.False(File.Exists(HistoryFile));
        }

        [Fact]
        public void OneBatteryClearsTheSecondBatterysValues()
        {
            InProcess.Reset();
            using (RegistryKey devices = InProcess.Key(ConstantPaths.Devices_HKLM))
            {
                devices.SetValue("Bc2", "60");
                devices.SetValue("Battery2Sn", "B2");
            }

            InProcess.Call("ProdConfig.Program", "SaveBatteryCheckValue", new Dictionary<string, CapacityInfo> { { "CT1", new CapacityInfo { Capacity = "91", SerialNumber = "B1" } } });

            // A new handle is read after the call. With only CT1 given, Bc1 becomes 91, and the
            // seeded Bc2 and Battery2Sn are expected to be deleted.
            using (RegistryKey devices = InProcess.Key(ConstantPaths.Devices_HKLM))
            {
                Assert.Equal("91", devices.GetValue("Bc1"));
                Assert.Null(devices.GetValue("Bc2"));
                Assert.Null(devices.GetValue("Battery2Sn"));
            }
        }
    }
}
