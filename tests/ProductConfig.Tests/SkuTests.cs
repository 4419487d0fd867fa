/*
 * Calls the SKU helpers by reflection. GetSortedSKUNodes decides the order in which SKU nodes are
 * handled. SetSKUKeysForDevices writes a named value into the device keys whose id of the given
 * type appears in a SKU node, and Holders reads back which keys carry it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The SKU rules of J11 behind LoadSKUXml: processing order and the id types of the device keys
    /// </summary>
    public class SkuTests
    {
        private static XmlNode Sku(string ids)
        {
            XmlDocument sku = new XmlDocument();
            // Each comma-separated id becomes its own Id element, so Sku("PN0,PN2") gives two Ids.
            sku.LoadXml("<SKU>" + string.Concat(ids.Split(',').Select(id => "<Id>" + id + "</Id>")) + "</SKU>");
            return sku.DocumentElement;
        }

        [Fact]
        public void DocumentOrderUnlessEverySkuHasAProcessingOrder()
        {
            XmlDocument sku = new XmlDocument();
            sku.LoadXml("<HPSF_SKU><SKUS><SKU><ProcessingOrder>3</ProcessingOrder><KeyName>A</KeyName></SKU><SKU><KeyName>B</KeyName></SKU>"
                + "<SKU><ProcessingOrder>1</ProcessingOrder><KeyName>C</KeyName></SKU></SKUS></HPSF_SKU>");
            // SKU B has no ProcessingOrder, so the orders 3 and 1 are ignored and document order
            // A, B, C stands.
            Assert.Equal(new[] { "A", "B", "C" }, ((List<XmlNode>)InProcess.Call("ProdConfig.Program", "GetSortedSKUNodes", sku)).Select(n => n["KeyName"].InnerText));
            // A null document gives null, not an empty list; the array wrapper passes null as the
            // single argument.
            Assert.Null(InProcess.Call("ProdConfig.Program", "GetSortedSKUNodes", new object[] { null }));
        }

        [Fact]
        public void IdTypesOfTheDeviceKeys()
        {
            InProcess.Reset("9.0.0.0");
            string[][] devices = {
                new[] { "printer", "ProductSeriesOid", "111", "ProductNumber", "PN1" },
                new[] { "scanner", "ProductSeriesOid", "111", "ProductType", "7", "ProductNumber", "PN2" },
                new[] { "nooid", "Key", "True" } };
            foreach (string[] device in devices)
            {
                using (RegistryKey deviceKey = InProcess.Key(ConstantPaths.Devices_HKLM + @"\" + device[0]))
                {
                    for (int i = 1; i < device.Length; i += 2)
                    {
                        deviceKey.SetValue(device[i], device[i + 1]);
                    }
                }
            }

            // Printer and scanner both hold oid 111, yet only printer is expected to get the key
            // under PTSOID, and nooid, which held Key beforehand, loses it.
            InProcess.Call("ProdConfig.Program", "SetSKUKeysForDevices", "PTSOID", Sku("111"), "Key", "True");
            Assert.Equal("printer", Holders());
            // Matching by product number leaves the key on scanner alone, so this call also clears
            // it from printer.
            InProcess.Call("ProdConfig.Program", "SetSKUKeysForDevices", "ProductNumber", Sku("PN0,PN2"), "Key", "True");
            Assert.Equal("scanner", Holders());
        }

        // the devices whose key holds the SKU key
        private static string Holders()
        {
            using (RegistryKey devices = InProcess.Key(ConstantPaths.Devices_HKLM))
            {
                // A device counts as a holder when its Key value exists at all; sorting keeps the
                // result independent of enumeration order.
                return string.Join(",", devices.GetSubKeyNames().Where(name => devices.OpenSubKey(name).GetValue("Key") != null).OrderBy(name => name));
            }
        }
    }
}
