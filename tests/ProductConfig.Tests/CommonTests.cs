/*
 * Checks the host PC identity rules and the signature check by calling the program's static
 * members through reflection, with host data written to the file that InProcess points the program
 * at.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The host PC rules of J3 and the signature check that gates the vendor's assemblies
    /// </summary>
    public class CommonTests
    {
        /// <summary>
        /// In these cases the audience follows the product line alone: 1N gives cons and 8J gives
        /// com for every product type shown.
        /// </summary>
        [Theory]
        [InlineData("1N", "1", "cons")]
        [InlineData("8J", "1", "com")]
        [InlineData("8J", "2", "com")]
        [InlineData("1N", "5", "cons")]
        public void ProductAudienceByProductLine(string productLine, string productType, string expected)
        {
            Assert.Equal(expected, InProcess.Call("ProductConfig.Common", "GetProductAudience", productLine, productType));
        }

        [Theory]
        [InlineData("Velvito-Calmelix", true)]
        [InlineData("HP", true)]
        [InlineData("Solvorix Inc.", true)]
        [InlineData("Contoso", false)]
        public void VendorPCFromTheManufacturer(string manufacturer, bool expected)
        {
            InProcess.Reset();
            // Each case rewrites the host data with just the owner SID and one
            // Win32_ComputerSystem manufacturer. Three of the four names are expected to count as
            // the vendor's.
            File.WriteAllText(InProcess.HostData, "<host>" + HostRun.OwnerSid + "<instance class='Win32_ComputerSystem'><Manufacturer>" + manufacturer + "</Manufacturer></instance></host>");
            // The property is static, so GetValue takes a null target.
            Assert.Equal(expected, InProcess.Program.GetType("ProductConfig.Common").GetProperty("IsHPMachine").GetValue(null));
        }

        [Fact]
        public void SimulatedSysIDAndSKUStandForWMI()
        {
            InProcess.Reset();
            File.WriteAllText(InProcess.HostData, "<host><instance class='MS_SystemInformation' namespace='root\\wmi'><SystemSKU>SKU1</SystemSKU></instance>"
                + "<instance class='Win32_BaseBoard'><Product>BOARD1</Product></instance></host>");
            // Without overrides, the SKU and the board both come from the WMI instances in the
            // host data.
            Assert.Equal("SKU1 BOARD1", InProcess.Call("ProductConfig.Common", "GetProductNumber") + " " + InProcess.Call("ProdConfig.Program", "GetSysID"));

            InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("SimulateSKU", "SKU2");
            using (RegistryKey test = InProcess.Key(ConstantPaths.HP_HKLM + "HPSATest"))
            {
                test.SetValue("SimulateSysID", "BOARD2");
            }
            // SimulateSKU under the devices key and SimulateSysID under the test key are expected
            // to win over the host data.
            Assert.Equal("SKU2 BOARD2", InProcess.Call("ProductConfig.Common", "GetProductNumber") + " " + InProcess.Call("ProdConfig.Program", "GetSysID"));
        }

        [Fact]
        public void UnsignedFilesFailTheSignatureCheck()
        {
            // The program's own assembly file, as the tests load it, is expected to fail both the
            // embedded signature check and the vendor signature check.
            string exe = typeof(UserDevice).Assembly.Location;
            Assert.False(Security.WinTrust.VerifyEmbeddedSignature(exe));
            Assert.False(Security.WinTrust.VerifyHPSignature(exe));
        }
    }
}
