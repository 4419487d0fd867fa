/*
 * Sets up, each on its own, the three sources the product flags come from. These are the feature
 * bytes inside the raw SMBIOS data value, the SEG.PRM environment variable, and the sub-brand line
 * of a file that the default user hive points to. Each test undoes its registry or environment
 * change in a finally block, so later tests start without it.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// ProductInfo's feature-byte pairs (the DtoPremium check of J11's SysID SKUs)
    /// </summary>
    public class ProductInfoTests
    {
        private const string SMBios = @"SYSTEM\CurrentControlSet\services\mssmbios\Data";

        [Theory]
        [InlineData("aHbg", true, true, false)]
        [InlineData("3aHbgx", false, false, false)]
        [InlineData("x7R5G", false, false, false)]
        [InlineData("5G", false, false, true)]
        public void FeaturePairsStandAtEvenPlaces(string featureBytes, bool premium, bool microsoftSignature, bool touchSmart)
        {
            InProcess.Reset();
            using (RegistryKey smbios = Registry.LocalMachine.CreateSubKey(SMBios))
            {
                // The feature string runs from FBYTE# to the dot. Per these rows it is read in
                // two-character pairs from its start, so 3aHbgx splits into 3a, Hb and gx and sets
                // no flag, although aH and bg appear inside it.
                smbios.SetValue("SMBiosData", Encoding.Default.GetBytes("\0\u0001BIOS FBYTE#" + featureBytes + ".XY\0"));
            }
            try
            {
                ProductInfo info = new ProductInfo();
                Assert.Equal(premium, info.IsPremiumProduct);
                Assert.Equal(microsoftSignature, info.IsMicrosoftSignature);
                Assert.Equal(touchSmart, info.IsTouchSmartProduct);
            }
            finally
            {
                // Removes the whole SYSTEM tree written above; false keeps a missing key from
                // throwing.
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM", false);
            }
        }

        [Fact]
        public void WithoutFeatureBytesTheSegmentVariableTells()
        {
            InProcess.Reset();
            Environment.SetEnvironmentVariable("SEG.PRM", "1");
            try
            {
                Assert.True(new ProductInfo().IsPremiumProduct);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SEG.PRM", null);
            }
            // Once the variable is cleared, with no feature bytes either, the premium flag is
            // false.
            Assert.False(new ProductInfo().IsPremiumProduct);
        }

        [Fact]
        public void WithoutFeatureBytesTheSubBrandOnTheFirstLineTells()
        {
            InProcess.Reset();
            string rStonePost = Path.Combine(InProcess.Dir, "RStone.ini");
            // The sub-brand is on the first line; the registry value written below points
            // ProductInfo at this file.
            File.WriteAllText(rStonePost, "PCSUBBRAND=Crossfire\r\nPCBRAND=x\r\n");
            using (RegistryKey hpqware = Registry.Users.CreateSubKey(@".DEFAULT\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders\IXVEVO\HPQware"))
            {
                hpqware.SetValue("RStonePost", rStonePost);
            }
            try
            {
                Assert.True(new ProductInfo().IsTouchSmartProduct);
            }
            finally
            {
                Registry.Users.DeleteSubKeyTree(".DEFAULT", false);
            }
        }
    }
}
