/*
 * Each test drives the program's SetNoAVKey through AntivirusKeys and checks the values it writes.
 * AntivirusKeys resets InProcess with a version, sets MCAFEE_STATUS_DIR and writes or deletes the
 * two status files there, and optionally adds an ObjectState value. It then calls SetNoAVKey on
 * the Targeting and Devices keys and joins the Devices values McAfee, McAfeeSub and NoAV with
 * single spaces. An absent value joins as empty, so "  " means none of the three was written. The
 * last test calls McAfeeAPI.GetAVProducts by reflection instead.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The antivirus rules of J8, on McAfee's status documents read through the McSysSecCheck.dll stand-in
    /// </summary>
    public class AntivirusTests
    {
        private const string McAfee = "<summary><productdetails product-type='AV' product-name='McAfee Total Protection' product-status='3' signature-status='1' /></summary>";

        private static string Status(string expired, string daysSinceExpiry, string daysLeft)
        {
            return "<status><mcafeeSubscriptionstatus><expirydetails expired='" + expired + "' trial='1' days-since-expiry='" + daysSinceExpiry + "' days-left='" + daysLeft + "' /></mcafeeSubscriptionstatus></status>";
        }

        /// <summary>
        /// Sets the keys on a vendor PC with that version, ObjectState value and McAfee documents; returns McAfee, McAfeeSub and NoAV
        /// </summary>
        private static string AntivirusKeys(string hpsaVersion, string objectState, string summary, string protection)
        {
            InProcess.Reset(hpsaVersion);
            string statusDir = Path.Combine(InProcess.Dir, "mcafee");
            Directory.CreateDirectory(statusDir);
            System.Environment.SetEnvironmentVariable("MCAFEE_STATUS_DIR", statusDir);
            // Both files are deleted first so that files from an earlier call cannot carry over;
            // with summary null neither file exists.
            File.Delete(Path.Combine(statusDir, "SummaryProtectionStatus.xml"));
            File.Delete(Path.Combine(statusDir, "McAfeeProtectionStatus.xml"));
            if (summary != null)
            {
                File.WriteAllText(Path.Combine(statusDir, "SummaryProtectionStatus.xml"), summary);
                File.WriteAllText(Path.Combine(statusDir, "McAfeeProtectionStatus.xml"), protection);
            }
            if (objectState != null)
            {
                InProcess.Key(ConstantPaths.HPSF_HKLM + @"\ObjectState").SetValue(objectState, "1");
            }
            using (RegistryKey targeting = InProcess.Key(ConstantPaths.Targeting_HKLM))
            using (RegistryKey devices = InProcess.Key(ConstantPaths.Devices_HKLM))
            {
                InProcess.Call("ProdConfig.Program", "SetNoAVKey", targeting, devices);
                return devices.GetValue("McAfee") + " " + devices.GetValue("McAfeeSub") + " " + devices.GetValue("NoAV");
            }
        }

        [Fact]
        public void NoAVObjectStateWins()
        {
            // Here ObjectState McAfeeNoAV_B gives McAfee False, no McAfeeSub and NoAV True, even
            // though the status shows a subscription that has not expired and has 30 days left.
            Assert.Equal("False  True", AntivirusKeys("8.5.0.0", "McAfeeNoAV_B", McAfee, Status("0", "0", "30")));
        }

        [Fact]
        public void ExpiredMcAfeeDatesItsExpiryOnlyWithNoDaysLeft()
        {
            // An expired status with 0 days left and 10 days since expiry sets McAfeeSub to the
            // day ten days back. The same expiry with 5 days left writes no McAfeeSub.
            Assert.Equal("False " + JobTests.Day(-10) + " ", AntivirusKeys("8.5.0.0", "Other", McAfee, Status("1", "10", "0")));
            Assert.Equal("False  ", AntivirusKeys("8.5.0.0", null, McAfee, Status("1", "10", "5")));
        }

        [Fact]
        public void NothingBeforeSupportAssistant85OrWithoutMcAfee()
        {
            Assert.Equal("  ", AntivirusKeys("8.4.0.0", null, McAfee, Status("0", "0", "30")));
            Assert.Equal("  ", AntivirusKeys("8.5.0.0", null, null, null));
            Assert.Equal("  ", AntivirusKeys("8.5.0.0", null, "<summary><productdetails product-type='AV' product-name='Defender' product-status='0' signature-status='1' /></summary>", Status("0", "0", "30")));
        }

        [Fact]
        public void SignatureFreshnessIsReadFromTheSignatureStatus()
        {
            AntivirusKeys("8.5.0.0", null, "<summary><productdetails product-type='AV' product-name='Defender' product-status='0' signature-status='1' /><productdetails product-type='AV' product-name='Other' product-status='1' signature-status='0' /></summary>", "");
            // The products come back in the summary's order: entry 0 has signature-status 1 and
            // reads as up to date, and entry 1 has 0 and does not.
            Array products = (Array)InProcess.CallOn(Activator.CreateInstance(InProcess.Program.GetType("ProductConfig.McAfeeAPI")), "GetAVProducts");
            FieldInfo signatureUpToDate = products.GetValue(0).GetType().GetField("SignatureUpToDate");
            Assert.True((bool)signatureUpToDate.GetValue(products.GetValue(0)));
            Assert.False((bool)signatureUpToDate.GetValue(products.GetValue(1)));
        }
    }
}
