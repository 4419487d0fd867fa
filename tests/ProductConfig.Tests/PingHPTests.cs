/*
 * Calls the usage-report helpers one at a time by reflection on the in-process host. The tests
 * cover UUID validation, the device UUID read from the device key or derived from the serial, the
 * query string of device information, the connection type taken from the Location value and the
 * year, month and day difference of two dates. Tests that touch the registry reset the host first
 * and create the device key under the devices path.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The rules of the usage report (J13) behind GetURL: UUIDs, the device URL and the device age
    /// </summary>
    public class PingHPTests
    {
        [Theory]
        [InlineData("5B8E2A41-7C3D-4F19-9A62-0D4E8B1C3F75", true)]
        [InlineData("03000200-0400-0500-0006-000700080009", false)]
        [InlineData("", false)]
        [InlineData("AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA", false)]
        [InlineData("ABCABCAB-CABC-ABCA-BCAB-CABCABCABCAB", false)]
        [InlineData("F4C1D2E3-1234-5678-90AB-C7D6E5F4A3B2", false)]
        [InlineData("3C5B1A2D-4E6F-7890-ABCD-EF1234A5B6C7", false)]
        [InlineData("12AB34CD-56EF-FEDC-BA09-87A1B2C3D4E5", false)]
        [InlineData("5B3C1D2E-0000-0000-0000-A4F6E7D8C9B1", false)]
        public void InvalidUUIds(string uuid, bool expected)
        {
            // Only the first value is expected to pass; the grounds for each rejection lie inside
            // IsValidUUId.
            InProcess.Reset();
            Assert.Equal(expected, InProcess.Call("ProdConfig.PingHP", "IsValidUUId", uuid));
        }

        [Fact]
        public void DeviceUuidFromTheSerialNumberWhenTheKeyHasNone()
        {
            InProcess.Reset();
            using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\sn1"))
            {
                // With no UUID value in the key, one is derived from the serial passed in and
                // written back together with UUIDSource 1.
                Assert.Equal("89DDC955-BF73-E95B-E165-7899F28CB11F", InProcess.Call("ProdConfig.PingHP", "GetDeviceUuid", deviceKey, "SN1"));
                Assert.Equal("89DDC955-BF73-E95B-E165-7899F28CB11F", deviceKey.GetValue("UUID"));
                Assert.Equal("1", deviceKey.GetValue("UUIDSource"));
                deviceKey.SetValue("UUID", "U1");
                // Once the key holds a UUID, that value is returned as it stands, not the derived
                // one.
                Assert.Equal("U1", InProcess.Call("ProdConfig.PingHP", "GetDeviceUuid", deviceKey, "SN1"));
            }
        }

        [Fact]
        public void DeviceInfoURL()
        {
            InProcess.Reset();
            // The warranty key is named by the full serial FULL1, which the device key names
            // through UseFullSerial and FullSerialNumber.
            using (RegistryKey warranty = InProcess.Key(ConstantPaths.Warranty_HKLM + "FULL1"))
            {
                warranty.SetValue("WSD", "20250102");
                warranty.SetValue("CED", "20270305");
            }
            using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\sn1"))
            {
                string[] values = { "ProductType", "1", "ProductNumber", "X1#ABA", "UUID", "U1", "UUIDSource", "2", "ProductLineCode", "2B", "Location", "USB:005:002",
                    "Masl", "1", "UseFullSerial", "TRUE", "FullSerialNumber", "FULL1", "DetectMethod", "3", "ink_K", "ok:60", "pCount", "5" };
                for (int i = 0; i < values.Length; i += 2)
                {
                    deviceKey.SetValue(values[i], values[i + 1]);
                }

                // In the expected query the # of the product number is escaped as %23, the
                // warranty dates go from yyyyMMdd to MM/dd/yyyy, and ink_K keeps only the number
                // after its colon, under a lowercase name.
                Assert.Equal("?&SessionId=S1&Pn=X1%23ABA&Uuid=U1&UuidSrc=2&Pl=2B&Type=1&ConType=2&Masl=1&fs=1&Det=3&IsRemote=1&wsd=01/02/2025&ced=03/05/2027&ink_k=60&pcount=5&end",
                    InProcess.Call("ProdConfig.PingHP", "GetDeviceInfoURL", "S1", "sn1", true, deviceKey));
            }
        }

        [Theory]
        [InlineData(null, "0")]
        [InlineData("USB:005:002", "2")]
        [InlineData("printer.local", "1")]
        public void DeviceConnectionType(string location, string expected)
        {
            InProcess.Reset();
            using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\sn1"))
            {
                if (location != null)
                {
                    deviceKey.SetValue("Location", location);
                }
                // No Location gives 0, a USB location gives 2 and a host name gives 1.
                Assert.Equal(expected, InProcess.Call("ProdConfig.PingHP", "GetDeviceConnectionType", deviceKey));
            }
        }

        [Fact]
        public void CompareDatesCountsYearsMonthsDaysEitherWay()
        {
            foreach (DateTime[] dates in new[] { new[] { new DateTime(2020, 1, 31), new DateTime(2021, 3, 1) }, new[] { new DateTime(2021, 3, 1), new DateTime(2020, 1, 31) } })
            {
                // The nested date-span type is reached by its reflection name, joined with a plus
                // sign, and its properties are read by reflection as well.
                object span = InProcess.Call("ProdConfig.PingHP+DateTimeSpan", "CompareDates", dates[0], dates[1]);
                // From 31 Jan 2020 to 1 Mar 2021 the span is expected to be 1 year, 1 month and 1
                // day, whichever date comes first.
                Assert.Equal("1 1 1", string.Join(" ", span.GetType().GetProperty("Years").GetValue(span), span.GetType().GetProperty("Months").GetValue(span), span.GetType().GetProperty("Days").GetValue(span)));
            }
        }
    }
}
