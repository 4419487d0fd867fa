/*
 * Checks the warranty and region rules of the host program against registry data laid out by
 * HostWarranty. Dates are given as day offsets from today, so the boundaries hold on any run. Each
 * theory row names a rule, its inputs and the expected answer. The rules are called by reflection,
 * with null standing for the host PC where a device is expected. Later tests cover the EOSDate
 * value, the region match and the printer keys set from a printer's own warranty key.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The warranty rules of J4 at their day boundaries, the MsgCodes, the region check and the device keys
    /// </summary>
    public class WarrantyRuleTests
    {
        /// <summary>
        /// Host PC warranty data from "Name=days from today" pairs; a value that isn't a number stands as it is
        /// </summary>
        private static void HostWarranty(string spec)
        {
            // The reset comes first, so an empty spec still leaves a fresh warranty key.
            InProcess.Reset();
            using (RegistryKey warranty = InProcess.Key(ConstantPaths.Warranty_HKLM))
            {
                foreach (string pair in spec.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each pair needs an equals sign, or nameValue[1] throws.
                    string[] nameValue = pair.Split('=');
                    int days;
                    // A value such as -10 becomes the date ten days ago through JobTests.Day,
                    // while 0,401 and 2099-01-01 are stored as written.
                    warranty.SetValue(nameValue[0], int.TryParse(nameValue[1], out days) ? JobTests.Day(days) : nameValue[1]);
                }
            }
        }

        /// <summary>
        /// Boundaries shown by the rows: WED 46 days out gives the IW key but 45 does not, and a
        /// CED or MsgCodes 0,401 blocks it. OED one day past gives the PW key but 0 or 400 does
        /// not, and EOS 300 or MsgCodes 0,682 blocks it. EOS 0 gives the EOL key but 1 does not.
        /// WSD 92 days back counts as after 90 days but 91 does not. WED 731 days back with EOS 200
        /// counts as before EOS.
        /// </summary>
        [Theory]
        [InlineData("IsConditionMeetForIWKey", "WSD=-10 WED=46", true)]
        [InlineData("IsConditionMeetForIWKey", "WSD=-10 WED=45", false)]
        [InlineData("IsConditionMeetForIWKey", "WSD=-10 WED=100 CED=10", false)]
        [InlineData("IsConditionMeetForIWKey", "WSD=-10 WED=100 MsgCodes=0,401", false)]
        [InlineData("IsConditionMeetForPwKey", "WSD=-800 OED=-1 EOS=400", true)]
        [InlineData("IsConditionMeetForPwKey", "WSD=-800 OED=0 EOS=400", false)]
        [InlineData("IsConditionMeetForPwKey", "WSD=-800 OED=-400 EOS=400", false)]
        [InlineData("IsConditionMeetForPwKey", "WSD=-800 OED=-1 EOS=300", false)]
        [InlineData("IsConditionMeetForPwKey", "WSD=-800 OED=-1 EOS=400 MsgCodes=0,682", false)]
        [InlineData("IsConditionMeetForEOLKey", "WSD=-900 OED=-10 EOS=0", true)]
        [InlineData("IsConditionMeetForEOLKey", "WSD=-900 OED=-10 EOS=1", false)]
        [InlineData("IsConditionMeetForEOLKey", "WSD=-900 OED=0 EOS=-1", false)]
        [InlineData("IsDeviceUnderWarranty", "WSD=-500 WED=-1 CED=0", true)]
        [InlineData("IsDeviceUnderWarranty", "WSD=-500 WED=0", true)]
        [InlineData("IsDeviceUnderWarranty", "WSD=-180", true)]
        [InlineData("IsDeviceUnderWarranty", "WSD=-181 WED=-1 CED=-1", false)]
        [InlineData("IsDeviceUnderWarranty", "WED=2099-01-01", false)]
        [InlineData("IsDeviceAfter90days", "WSD=-92 WED=10", true)]
        [InlineData("IsDeviceAfter90days", "WSD=-91 WED=10", false)]
        [InlineData("IsDeviceAfter90days", "WSD=-92", false)]
        [InlineData("IsBeforeEOS", "WED=-731 EOS=200", true)]
        [InlineData("IsBeforeEOS", "WED=-700 EOS=200", false)]
        [InlineData("IsBeforeEOS", "WED=-731 EOS=150", false)]
        public void HostPCWarrantyRules(string rule, string warranty, bool expected)
        {
            HostWarranty(warranty);
            // The array wrapper makes null reach the rule as its one argument instead of meaning
            // no arguments.
            Assert.Equal(expected, InProcess.Call("ProdConfig.Program", rule, new object[] { null }));
        }

        [Theory]
        [InlineData("Notebook", "2C3G1EA#ABA", true)]
        [InlineData("Notebook", "2C3G1EA#ABU", false)]
        [InlineData("Notebook", "2C3G1EA", false)]
        [InlineData("Desktop", "2C3G1EA#ABU", true)]
        public void HostPCRegionMatchesTheUsersCountry(string productType, string productNumber, bool expected)
        {
            InProcess.Reset("8.8.0.0", productType);
            InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("SimulateSKU", productNumber);
            // SimulateSKU supplies the host product number. Per the rows, a notebook matches with
            // #ABA but not with #ABU or no suffix, and a desktop matches with #ABU.
            Assert.Equal(expected, InProcess.Call("ProdConfig.Program", "CheckRegionInfo", null, true));
        }

        [Theory]
        [InlineData("3", "X1#ABJ", false)]
        [InlineData("3", "X1#ABL", true)]
        [InlineData("1", "X1#ABJ", true)]
        public void DeviceRegionMatchesTheUsersCountry(string productType, string productNumber, bool expected)
        {
            InProcess.Reset();
            InProcess.Key(ConstantPaths.Devices_HKLM + @"\dev1").SetValue("ProductNumber", productNumber);
            UserDevice device = new UserDevice { SerialNumber = "dev1", ProductType = productType };
            // Per the rows, product type 3 matches ABL but not ABJ, while type 1 accepts ABJ.
            Assert.Equal(expected, InProcess.Call("ProdConfig.Program", "CheckRegionInfo", device, false));
        }

        [Fact]
        public void EOSDateKeepsTheLaterDateAndIsDroppedOnOtherPCs()
        {
            // Formatted in the current culture's short date form, which is the form the stored
            // EOSDate is compared in.
            string eos = DateTime.Today.AddDays(100).ToShortDateString();
            HostWarranty("EOS=100");
            InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("EOSDate", "1/1/2099");
            InProcess.Call("ProdConfig.Program", "SetEOSDate", new object[] { null });
            // A stored EOSDate later than the warranty EOS is kept.
            Assert.Equal("1/1/2099", InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("EOSDate"));

            InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("EOSDate", "1/1/2020");
            InProcess.Call("ProdConfig.Program", "SetEOSDate", new object[] { null });
            // An earlier stored date is replaced by the EOS date 100 days out.
            Assert.Equal(eos, InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("EOSDate"));

            // Once the host data holds only the owner SID, the next call removes EOSDate.
            System.IO.File.WriteAllText(InProcess.HostData, "<host>" + HostRun.OwnerSid + "</host>");
            InProcess.Call("ProdConfig.Program", "SetEOSDate", new object[] { null });
            Assert.Null(InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("EOSDate"));
        }

        [Theory]
        [InlineData("2B", "-100", "MobilePrinting", "True")]
        [InlineData("AB", "-100", "MobilePrinting", null)]
        [InlineData("2B", "-3000", "MobilePrinting", null)]
        [InlineData("2B", "-100", "RetailerWarranty", null)]
        public void PrinterKeysFromItsWarranty(string productLine, string wsd, string key, string expected)
        {
            HostWarranty("");
            using (RegistryKey warranty = InProcess.Key(ConstantPaths.Warranty_HKLM + "prn1"))
            {
                warranty.SetValue("WSD", JobTests.Day(int.Parse(wsd)));
                // Every row shares these MsgCodes, so only the product line, the WSD offset and
                // the key read vary.
                warranty.SetValue("MsgCodes", "1000,4530");
            }
            using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\prn1"))
            {
                UserDevice device = new UserDevice { SerialNumber = "prn1", FullSerialNumber = "prn1", ProductType = "1", ProductLineCode = productLine, DeviceKey = deviceKey };
                InProcess.Call("ProdConfig.Program", "SetMobilePrintingKey", device);
                InProcess.Call("ProdConfig.Program", "SetRetailerWarranty", device);
                Assert.Equal(expected, deviceKey.GetValue(key));
            }
        }
    }
}
