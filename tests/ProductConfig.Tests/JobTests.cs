using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// One test a job of shared/jobs.md: through Program.Main as a child process where the job runs here,
    /// else from behind the point that can't run here.
    /// </summary>
    public class JobTests
    {
        internal static string Day(int days)
        {
            return DateTime.Today.AddDays(days).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        internal const string Ink = "<ccdyn:ConsumableConfigDyn xmlns:ccdyn='urn:ccdyn' xmlns:dd='urn:dd'>"
            + "<ccdyn:ConsumableInfo><dd:ConsumableTypeEnum>ink</dd:ConsumableTypeEnum><dd:ConsumableLabelCode>K</dd:ConsumableLabelCode>"
            + "<dd:ConsumablePercentageLevelRemaining>60</dd:ConsumablePercentageLevelRemaining>"
            + "<dd:ConsumableLifeState><dd:ConsumableState>ok</dd:ConsumableState><dd:IsSubscription>true</dd:IsSubscription></dd:ConsumableLifeState></ccdyn:ConsumableInfo>"
            + "</ccdyn:ConsumableConfigDyn>";

        internal const string Usage = "<pudyn:ProductUsageDyn xmlns:pudyn='urn:pudyn' xmlns:dd='urn:dd'><pudyn:PrinterSubunit>"
            + "<dd:TotalImpressions>1234</dd:TotalImpressions></pudyn:PrinterSubunit></pudyn:ProductUsageDyn>";

        [Fact]
        public void J1_DebugLogFromBeginToEndSession()
        {
            string log = ConstantPaths.Fwork_PrgramData + @"\Debug\ProductConfig.log";
            using (HostRun host = new HostRun())
            {
                host.Run("/noreport");
                string text = File.ReadAllText(log);
                Assert.Contains("Begin ProductConfig v", text);
                Assert.EndsWith("=================== End Session ===================" + Environment.NewLine, text);

                File.Delete(log);
                host.SetLocal(@"SOFTWARE\Velvito-Calmelix\HPSATest", "debug", "False");
                host.Run("/noreport");
                Assert.False(File.Exists(log));
            }
        }

        // the names of the stale values of J2 that a device key still holds
        private static string Kept(Dictionary<string, string> values)
        {
            return string.Join(",", new[] { "ACREnabled", "ink_Y", "AfterEOS", "RetailerWarranty" }.Where(values.ContainsKey));
        }

        [Fact]
        public void J2_StaleDeviceValuesAreDeleted()
        {
            string[] stale = { "ACREnabled", "1", "ink_Y", "ok:5", "AfterEOS", "True", "RetailerWarranty", "True" };
            using (HostRun host = new HostRun())
            {
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\printer1", stale);
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\notebook1", stale);
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\notebook1", "ProductType", "2");
                host.SetUser(ConstantPaths.Devices_HKCU + @"\remote1", stale);
                host.SetUser(ConstantPaths.Devices_HKCU + @"\remote2", stale);
                host.SetUser(ConstantPaths.Devices_HKCU + @"\remote2", "ProductType", "1");
                host.SetLocal(ConstantPaths.Targeting_HKLM, "SessionId", "S1", "Old", "True");
                host.SetLocal(ConstantPaths.Devices_HKLM, "NoAV", "True");

                host.Run("/noreport");

                Assert.Equal("", Kept(host.Local(ConstantPaths.Devices_HKLM + @"\printer1")));
                Assert.Equal("ACREnabled,ink_Y", Kept(host.Local(ConstantPaths.Devices_HKLM + @"\notebook1")));
                Assert.Equal("ACREnabled,ink_Y,AfterEOS", Kept(host.User(ConstantPaths.Devices_HKCU + @"\remote1")));
                Assert.Equal("AfterEOS", Kept(host.User(ConstantPaths.Devices_HKCU + @"\remote2")));
                Assert.Equal("S1", host.Local(ConstantPaths.Targeting_HKLM)["SessionId"]);
                Assert.False(host.Local(ConstantPaths.Targeting_HKLM).ContainsKey("Old"));
                Assert.False(host.Local(ConstantPaths.Devices_HKLM).ContainsKey("NoAV"));
            }
        }
    }
}
