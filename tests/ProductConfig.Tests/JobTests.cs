/*
 * Runs one test per ProductConfig job, J1 to J14. Tests that can run the whole program build a
 * HostRun, seed its registry files, host data and program files, call Run (mostly with /noreport),
 * and read back the values the child wrote to the registry files. The other tests call
 * InProcess.Reset and invoke the job's private methods directly. Day, Ink and Usage supply the
 * relative dates and the minimal printer XML that the seeds share. J9 and J10 reuse helpers from
 * ParseCeementTests and BatteryHistoryTests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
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
            // Returns a date in yyyyMMdd form relative to today, formatted with the invariant
            // culture so the digits never depend on the thread culture. Day(-1) is yesterday and
            // Day(30) is thirty days ahead.
            return DateTime.Today.AddDays(days).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One ink consumable with label K, 60 percent remaining and state ok; J5 expects it stored
        /// as ink_K = ok:60.
        /// </summary>
        internal const string Ink = "<ccdyn:ConsumableConfigDyn xmlns:ccdyn='urn:ccdyn' xmlns:dd='urn:dd'>"
            + "<ccdyn:ConsumableInfo><dd:ConsumableTypeEnum>ink</dd:ConsumableTypeEnum><dd:ConsumableLabelCode>K</dd:ConsumableLabelCode>"
            + "<dd:ConsumablePercentageLevelRemaining>60</dd:ConsumablePercentageLevelRemaining>"
            + "<dd:ConsumableLifeState><dd:ConsumableState>ok</dd:ConsumableState><dd:IsSubscription>true</dd:IsSubscription></dd:ConsumableLifeState></ccdyn:ConsumableInfo>"
            + "</ccdyn:ConsumableConfigDyn>";

        /// <summary>
        /// A total impression count of 1234, which J5 expects as pCount.
        /// </summary>
        internal const string Usage = "<pudyn:ProductUsageDyn xmlns:pudyn='urn:pudyn' xmlns:dd='urn:dd'><pudyn:PrinterSubunit>"
            + "<dd:TotalImpressions>1234</dd:TotalImpressions></pudyn:PrinterSubunit></pudyn:ProductUsageDyn>";

        [Fact]
        public void J1_DebugLogFromBeginToEndSession()
        {
            string log = ConstantPaths.Fwork_PrgramData + @"\Debug\ProductConfig.log";
            using (HostRun host = new HostRun())
            {
                // HostRun starts with debug set to True, so the first run writes a log that runs
                // from its Begin line to the End Session line.
                host.Run("/noreport");
                string text = File.ReadAllText(log);
                Assert.Contains("Begin ProductConfig v", text);
                Assert.EndsWith("=================== End Session ===================" + Environment.NewLine, text);

                // The log is deleted first, so its absence after the second run shows that the
                // debug False run wrote none.
                File.Delete(log);
                host.SetLocal(@"SOFTWARE\Velvito-Calmelix\HPSATest", "debug", "False");
                host.Run("/noreport");
                Assert.False(File.Exists(log));
            }
        }

        // the names of the stale values of J2 that a device key still holds
        private static string Kept(Dictionary<string, string> values)
        {
            // Names are listed in the array's order, whatever order the key holds them in: a key
            // with ink_Y and ACREnabled gives "ACREnabled,ink_Y".
            return string.Join(",", new[] { "ACREnabled", "ink_Y", "AfterEOS", "RetailerWarranty" }.Where(values.ContainsKey));
        }

        [Fact]
        public void J2_StaleDeviceValuesAreDeleted()
        {
            string[] stale = { "ACREnabled", "1", "ink_Y", "ok:5", "AfterEOS", "True", "RetailerWarranty", "True" };
            using (HostRun host = new HostRun())
            {
                // Each device key gets all four stale values. The second SetLocal or SetUser
                // merges ProductType 2 into one local key and one user key.
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\printer1", stale);
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\notebook1", stale);
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\notebook1", "ProductType", "2");
                host.SetUser(ConstantPaths.Devices_HKCU + @"\remote1", stale);
                host.SetUser(ConstantPaths.Devices_HKCU + @"\remote2", stale);
                host.SetUser(ConstantPaths.Devices_HKCU + @"\remote2", "ProductType", "2");
                host.SetLocal(ConstantPaths.Targeting_HKLM, "SessionId", "S1", "Old", "True");
                host.SetLocal(ConstantPaths.Devices_HKLM, "NoAV", "True");

                host.Run("/noreport");

                // A local key without ProductType loses all four values, and one with ProductType
                // 2 keeps ACREnabled and ink_Y. A user key without ProductType keeps only
                // AfterEOS, and one with it keeps ACREnabled, ink_Y and AfterEOS.
                Assert.Equal("", Kept(host.Local(ConstantPaths.Devices_HKLM + @"\printer1")));
                Assert.Equal("ACREnabled,ink_Y", Kept(host.Local(ConstantPaths.Devices_HKLM + @"\notebook1")));
                Assert.Equal("AfterEOS", Kept(host.User(ConstantPaths.Devices_HKCU + @"\remote1")));
                Assert.Equal("ACREnabled,ink_Y,AfterEOS", Kept(host.User(ConstantPaths.Devices_HKCU + @"\remote2")));
                // Of the seeded top-level values, only the targeting SessionId survives; Old and
                // NoAV are removed.
                Assert.Equal("S1", host.Local(ConstantPaths.Targeting_HKLM)["SessionId"]);
                Assert.False(host.Local(ConstantPaths.Targeting_HKLM).ContainsKey("Old"));
                Assert.False(host.Local(ConstantPaths.Devices_HKLM).ContainsKey("NoAV"));
            }
        }

        [Fact]
        public void J3_HostPCIdentity()
        {
            using (HostRun host = new HostRun("8.3.0.0"))
            {
                // This ProductLine replaces the one the constructor set, because Write merges by
                // name. The two keys below are created empty for the run to fill.
                host.SetLocal(ConstantPaths.HPSA_HKLM, "ProductLine", "Commercial Notebook 8J");
                host.SetLocal(@"SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck");
                host.SetLocal(@"SOFTWARE\Velvito-Calmelix\System Properties");
                host.Host(HostRun.VendorPC + HostRun.Windows10
                    + "<instance class='MS_SystemInformation' namespace='root\\wmi'><SystemSKU>2C3G1EA#ABA</SystemSKU></instance>"
                    + "<instance class='Win32_BaseBoard'><Product>8A3E</Product></instance>");

                host.Run("/noreport");

                Dictionary<string, string> hpsa = host.Local(ConstantPaths.HPSA_HKLM);
                // ProductID comes from the SKU instance and SysID from the baseboard. The 8J line
                // gives the com audience, as in CommonTests.
                Assert.Equal("2C3G1EA#ABA", hpsa["ProductID"]);
                Assert.Equal("8A3E", hpsa["SysID"]);
                Assert.Equal("com", hpsa["ProductAudience"]);
                Assert.Equal("10", host.Local(ConstantPaths.Targeting_HKLM)["Windows"]);
                Dictionary<string, string> devices = host.Local(ConstantPaths.Devices_HKLM);
                Assert.Equal("10", devices["Windows"]);
                Assert.Equal("com", devices["ProductAudience"]);
                // The Notebook product type is expected as 2 under the devices key.
                Assert.Equal("2", devices["ProductType"]);
                Assert.Equal("8A3E", host.Local(@"SOFTWARE\Velvito-Calmelix\CPSS8\ActiveCheck")["SysID"]);
                Guid uuid;
                // The UUID changes on every run, so the test only checks that it parses as a GUID.
                Assert.True(Guid.TryParse(host.Local(@"SOFTWARE\Velvito-Calmelix\System Properties")["HPSAUUID"], out uuid));
            }
        }

        [Fact]
        public void J4_WarrantyKeysForHostPCAndDevices()
        {
            using (HostRun host = new HostRun())
            {
                host.Host(HostRun.VendorPC + HostRun.Windows10 + "<instance class='MS_SystemInformation' namespace='root\\wmi'><SystemSKU>2C3G1EA#ABA</SystemSKU></instance>");
                // The host's warranty started 100 days ago, ends in 300 days, has its end of
                // service in 1000 days, and has no CED value.
                host.SetLocal(ConstantPaths.Warranty_HKLM, "WSD", Day(-100), "WED", Day(300), "EOS", Day(1000));
                // a local notebook of another region, its warranty under the full serial number
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\nb1", "NickName", "Laptop", "ProductType", "2", "ProductNumber", "X1#ABU", "UseFullSerial", "TRUE", "FullSerialNumber", "NB1FULL");
                // The notebook's warranty is seeded under its full serial number, because
                // UseFullSerial is TRUE.
                host.SetLocal(ConstantPaths.Warranty_HKLM + "NB1FULL", "WSD", Day(-100), "WED", Day(300), "EOS", Day(1000));
                host.SetUser(ConstantPaths.Devices_HKCU + @"\rp1", "NickName", "Remote", "ProductType", "1");
                // The remote printer's warranty started 10 days ago and, unlike the host's, has
                // CED and MsgCodes.
                host.SetLocal(ConstantPaths.Warranty_HKLM + "rp1", "WSD", Day(-10), "WED", Day(300), "CED", Day(600), "EOS", Day(1000), "MsgCodes", "0,452");

                host.Run("/noreport");

                Dictionary<string, string> targeting = host.Local(ConstantPaths.Targeting_HKLM);
                // For the host, the missing CED gives WarrantyNoCarepaq, the 100 days since the
                // start give DeviceAfter90days, and an end of service still ahead leaves AfterEOS
                // unset.
                Assert.Equal("True", targeting["WarrantyNoCarepaq"]);
                Assert.Equal("True", targeting["DeviceUnderWarranty"]);
                Assert.Equal("True", targeting["DeviceAfter90days"]);
                Assert.False(targeting.ContainsKey("AfterEOS"));
                // EOSDate is stored in a form that parses with en-US to today plus 1000 days.
                Assert.Equal(DateTime.Today.AddDays(1000), Convert.ToDateTime(host.Local(ConstantPaths.Devices_HKLM)["EOSDate"], new CultureInfo("en-US")));

                Dictionary<string, string> notebook = host.Local(ConstantPaths.Devices_HKLM + @"\nb1");
                Assert.Equal("True", notebook["DeviceUnderWarranty"]);
                // The notebook is under warranty but, unlike the host, gets no WarrantyNoCarepaq
                // value.
                Assert.False(notebook.ContainsKey("WarrantyNoCarepaq"));

                Dictionary<string, string> remote = host.User(ConstantPaths.Devices_HKCU + @"\rp1");
                // The remote printer's CED yields CarepackExists, and at only 10 days since the
                // start it gets no DeviceAfter90days.
                Assert.Equal("True", remote["CarepackExists"]);
                Assert.Equal("True", remote["RetailerWarranty"]);
                Assert.Equal("True", remote["DeviceUnderWarranty"]);
                Assert.False(remote.ContainsKey("DeviceAfter90days"));
            }
        }

        [Fact]
        public void J5_PrinterUsage()
        {
            using (HostRun host = new HostRun())
            {
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\prn1", "NickName", "Office", "ProductLineCode", "2B");
                // WriteProgramFile puts the XML under both the '\' form and the '/' form of the
                // path.
                InProcess.WriteProgramFile(ConstantPaths.Device_ProgramData + @"prn1\ConsumableConfigDyn.xml", Ink);
                InProcess.WriteProgramFile(ConstantPaths.Device_ProgramData + @"prn1\ProductUsageDyn.xml", Usage);

                host.Run("/noreport");

                Dictionary<string, string> printer = host.Local(ConstantPaths.Devices_HKLM + @"\prn1");
                Assert.Equal("ok:60", printer["ink_K"]);
                Assert.Equal("1234", printer["pCount"]);
                Assert.Equal("cons", printer["ProductAudience"]);
                // Dynamic lists the written values in the order ProductAudience, pCount, ink_K.
                Assert.Equal("ProductAudience=cons,pCount=1234,ink_K=ok:60", printer["Dynamic"]);
                // The usage history JSON holds exactly one ink reading, level 60, and one paper
                // count, 1234.
                UsageInfoHistory history = SerializeUtil.Deserialize<UsageInfoHistory>(File.ReadAllText(ConstantPaths.Device_ProgramData + @"prn1\UsageHistory.json"));
                Assert.Equal("60", history.UsageHistory.InkLevels.Single().C.Single().L);
                Assert.Equal("1234", history.UsageHistory.PaperCounts.Single().C);
            }
        }

        [Fact]
        public void J6_PrinterLedmFlags()
        {
            using (HostRun host = new HostRun("8.2.0.0"))
            {
                host.SetLocal(ConstantPaths.Devices_HKLM + @"\prn1", "NickName", "Office", "ProductLineCode", "2B", "Location", "printer.local");
                InProcess.WriteProgramFile(ConstantPaths.Device_ProgramData + @"prn1\ConsumableConfigDyn.xml", Ink);
                // ProductStatusDyn is written only under the '/' form; a bare root element is all
                // it holds.
                Directory.CreateDirectory(ConstantPaths.Device_ProgramData + "prn1");
                File.WriteAllText(ConstantPaths.Device_ProgramData + "prn1/ProductStatusDyn.xml", "<ProductStatusDyn />");
                // On this host '\' is not a separator, so the path names one file beside the
                // programfiles folder, with product version 1.2.0.0.
                InProcess.VersionedFile(host.ProgramFiles + @"\Hewlett-Calmelix\IXVEVO Support Solutions\Modules\HP.SSF.Controllers.IdfClient.dll", "1.2.0.0");

                host.Run("/noreport");

                Dictionary<string, string> printer = host.Local(ConstantPaths.Devices_HKLM + @"\prn1");
                Assert.Equal("1", printer["Masl"]);
                Assert.Equal("True", printer["LEDMCompliant"]);
            }
        }

        [Fact]
        public void J7_HostPCFeatureKeys()
        {
            using (HostRun host = new HostRun())
            {
                // SimulateSKU overrides the product number the run sees, as CommonTests shows.
                host.SetLocal(ConstantPaths.Devices_HKLM, "SimulateSKU", "N5Y05UA#ABA");
                host.SetLocal(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "2009");
                host.SetLocal(@"SOFTWARE\Microsoft\Internet Explorer", "svcVersion", "11.1.19041.0");
                host.SetLocal(@"SOFTWARE\StarSoftComm\CooCare3");
                // As in J6, these '\' paths name empty files beside the programfiles folder.
                File.WriteAllText(host.ProgramFiles + @"\MellaDor\Documentation\HpDocViewer.exe", "");
                File.WriteAllText(host.ProgramFiles + @"\MellaDor\Recovery\RecoveryMgr.exe", "");
                // Two disk instances and three running services are added to the default host
                // data.
                host.Host(HostRun.VendorPC + HostRun.Windows10
                    + "<instance class='Win32_DiskDrive'><Status>OK</Status></instance><instance class='Win32_DiskDrive'><Status>Pred Fail</Status></instance>"
                    + "<service name='HPAppHelperCap' status='Running' /><service name='HPNetworkCap' status='Running' /><service name='HPSysInfoCap' status='Running' />");

                host.Run("/noreport");

                Dictionary<string, string> devices = host.Local(ConstantPaths.Devices_HKLM);
                // The disk entries follow the order of the disk instances: Disk1 is OK, then Disk2
                // is Pred Fail.
                Assert.Equal("ProductAudience=cons,localUserGuide=true,ShowEService=True,Windows=10,LoJackExists=False,FusionCaps=True,Disk1=OK,Disk2=Pred Fail", devices["Dynamic"]);
                Assert.Equal("True", devices["HPSureHeal"]);
                Dictionary<string, string> targeting = host.Local(ConstantPaths.Targeting_HKLM);
                Assert.Equal("True", targeting["ShowHPRecovery"]);
                Assert.Equal("True", targeting["IE10AndHigher"]);
                Assert.Equal("True", targeting["ShowCtsSC"]);
                Assert.Equal("True", targeting["ShowEService"]);
                Assert.Equal("True", targeting["HPSureHeal"]);
                Assert.False(host.LocalExists(ConstantPaths.HPHC_HKLM), "reading the UI language creates no key");
            }
        }

        [Fact]
        public void J8_AntivirusKeys()
        {
            using (HostRun host = new HostRun())
            {
                // Both status files go into the folder that Run passes to the child through its
                // status folder variable.
                File.WriteAllText(Path.Combine(host.McAfee, "SummaryProtectionStatus.xml"), "<summary><productdetails product-type='AV' product-name='McAfee LiveSafe' product-status='0' signature-status='1' /></summary>");
                File.WriteAllText(Path.Combine(host.McAfee, "McAfeeProtectionStatus.xml"), "<status><mcafeeSubscriptionstatus><expirydetails expired='0' trial='0' days-since-expiry='0' days-left='30' /></mcafeeSubscriptionstatus></status>");

                host.Run("/noreport");

                Dictionary<string, string> devices = host.Local(ConstantPaths.Devices_HKLM);
                Assert.Equal("True", devices["McAfee"]);
                // A days-left of 30 is expected to be stored as the date 30 days ahead, in
                // yyyyMMdd form.
                Assert.Equal(Day(30), devices["McAfeeSub"]);
            }
        }

        /// <summary>
        /// Main runs J9 on a task beside the other jobs. Under Mono, closing a writable registry key
        /// invalidates every other handle of that key, so ApplyRegistryChanges closing Devices races with
        /// the task's write of Events; the test runs the task's method as Main starts it, alone.
        /// </summary>
        [Fact]
        public void J9_BatteryTestResults()
        {
            InProcess.Reset("8.3.0.0");
            // The profile lies under LocalApplicationData, which InProcess's static constructor
            // moved into its Dir.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\MellaDor\HP Support Framework\Profile\";
            Directory.CreateDirectory(profile);
            File.WriteAllText(profile + "Profile.json", "{}");
            // The battery result file gets battery 0 with the values shown, and one storage event
            // is already stored under Events.
            InProcess.WriteProgramFile(ParseCeementTests.BCROut, ParseCeementTests.Battery("0", "40h", "F1"));
            Event disk = new Event { Category = "Storage.Health", Index = "0", ComponentSN = "DISK0", Value = "0", ErrorId = "0", FailureId = "0", EventDate = "2026-01-01T00:00:00Z" };
            InProcess.Key(ConstantPaths.Devices_HKLM).SetValue("Events", ParseCeementTests.Stored(disk));
            // A renamed sleep process is started, and the host data lists its id with a command
            // line that carries /L Analysis.
            using (Process hpsf = InProcess.StartProcess("HPSF"))
            {
                File.WriteAllText(InProcess.HostData, "<host>" + HostRun.OwnerSid + HostRun.VendorPC + HostRun.Windows10
                    + "<instance class='Win32_Process'><ProcessId>" + hpsf.Id + "</ProcessId><CommandLine>HPSF.exe /L Analysis</CommandLine></instance></host>");

                // The first call passes no arguments and must leave the stored events exactly as
                // they were.
                InProcess.Call("ProdConfig.Program", "RunBatteryAndHDDTestSilently", new string[0], false);
                Assert.Equal(ParseCeementTests.Stored(disk), InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("Events"));

                // With /noreport the battery event is added beside the stored one. The process is
                // killed inside the using block, before it is disposed.
                InProcess.Call("ProdConfig.Program", "RunBatteryAndHDDTestSilently", new[] { "/noreport" }, false);
                hpsf.Kill();
            }

            string stored = (string)InProcess.Key(ConstantPaths.Devices_HKLM).GetValue("Events");
            // The stored string holds no commas because each ',' of the JSON is stored as '^', so
            // the test turns them back before deserializing.
            Assert.DoesNotContain(",", stored);
            Assert.Equal(new[] { "Battery.Health 0 BAT0 64 601 F1", "Storage.Health 0 DISK0 0 0 0" },
                SerializeUtil.Deserialize<BatteryHDDEvents>(stored.Replace("^", ",")).Events.Select(ParseCeementTests.Describe));
        }

        [Fact]
        public void J10_BatteryCapacityAndHistory()
        {
            InProcess.Reset();
            // One battery, CT1, with capacity 87 and serial B1, is passed to both calls.
            Dictionary<string, CapacityInfo> capacities = new Dictionary<string, CapacityInfo> { { "CT1", new CapacityInfo { Capacity = "87", SerialNumber = "B1" } } };

            InProcess.Call("ProdConfig.Program", "SaveBatteryCheckValue", capacities);
            InProcess.Call("ProdConfig.Program", "BuildBatteryHistory", capacities);

            using (RegistryKey devices = InProcess.Key(ConstantPaths.Devices_HKLM))
            {
                Assert.Equal("87", devices.GetValue("Bc1"));
                // Bc1Date is today's date in the same yyyyMMdd form that Day(0) gives.
                Assert.Equal(Day(0), devices.GetValue("Bc1Date"));
                Assert.Equal("B1", devices.GetValue("Battery1Sn"));
            }
            BatteryInfo battery = BatteryHistoryTests.Read().Batteries.Single();
            Assert.Equal("CT1", battery.CTLabel);
            // The history holds a single battery, CT1, with one entry, today=87.
            Assert.Equal(Day(0) + "=87", string.Join(";", battery.ChargeCapacity.Select(c => c.D + "=" + c.C)));
        }

        [Fact]
        public void J11_SkuTargetingKeysForDevices()
        {
            InProcess.Reset();
            InProcess.Key(ConstantPaths.Devices_HKLM + @"\d1").SetValue("ProductSeriesOid", "111");
            InProcess.Key(ConstantPaths.Devices_HKLM + @"\d2").SetValue("ProductSeriesOid", "222");
            InProcess.Key(ConstantPaths.Devices_HKLM + @"\d2").SetValue("SupportKey", "True");
            XmlDocument sku = new XmlDocument();
            // The SKU nodes appear out of order, with ProcessingOrder 2 first and 1 second.
            sku.LoadXml("<HPSF_SKU><SKUS>"
                + "<SKU><ProcessingOrder>2</ProcessingOrder><KeyName>Second</KeyName></SKU>"
                + "<SKU><ProcessingOrder>1</ProcessingOrder><KeyName>SupportKey</KeyName><Id>111</Id></SKU>"
                + "</SKUS></HPSF_SKU>");

            List<XmlNode> nodes = (List<XmlNode>)InProcess.Call("ProdConfig.Program", "GetSortedSKUNodes", sku);
            // Sorting by ProcessingOrder puts SupportKey first.
            Assert.Equal(new[] { "SupportKey", "Second" }, nodes.Select(n => n["KeyName"].InnerText));

            // Applied with the node whose Id is 111, only d1, whose ProductSeriesOid matches, gets
            // SupportKey True. d2's seeded SupportKey is expected to be removed.
            InProcess.Call("ProdConfig.Program", "SetSKUKeysForDevices", "sOID", nodes[0], "SupportKey", "True");
            Assert.Equal("True", InProcess.Key(ConstantPaths.Devices_HKLM + @"\d1").GetValue("SupportKey"));
            Assert.Null(InProcess.Key(ConstantPaths.Devices_HKLM + @"\d2").GetValue("SupportKey"));
        }

        [Fact]
        public void J12_ProductConfiguratorTask()
        {
            string store = Path.Combine(InProcess.Dir, "tasks.xml");
            // The task store path is set before the Tasks object is created.
            Environment.SetEnvironmentVariable("PRODUCTCONFIG_TASKS", store);
            new XElement("tasks", new XElement("folder", new XAttribute("path", @"\MellaDor\IXVEVO Support Assistant"),
                new XElement("task", new XAttribute("name", "Product Configurator"), new XAttribute("state", "Running"),
                    new XElement("exec", new XAttribute("path", @"C:\SF\Resources\ProductConfig.exe"))))).Save(store);
            // Passing true lets Activator use a non-public constructor.
            object tasks = Activator.CreateInstance(InProcess.Program.GetType("ProductConfig.Tasks"), true);

            Assert.True((bool)InProcess.CallOn(tasks, "DoesHPSATaskExist", "Product Configurator"));
            // ExePath is a non-public instance property and returns the task's exec path.
            Assert.Equal(@"C:\SF\Resources\ProductConfig.exe", tasks.GetType().GetProperty("ExePath", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tasks));

            InProcess.CallOn(tasks, "StopTask", "Product Configurator");
            // StopTask changes the task's state in the store from Running to Ready.
            Assert.Equal("Ready", XDocument.Load(store).Descendants("task").Single().Attribute("state").Value);

            InProcess.CallOn(tasks, "DeleteTask", "Product Configurator");
            // After DeleteTask the task is no longer found.
            Assert.False((bool)InProcess.CallOn(tasks, "DoesHPSATaskExist", "Product Configurator"));
        }

        [Fact]
        public void J13_UsageReportWhenAScanRuns()
        {
            using (HostRun host = new HostRun())
            {
                // With Install set to 1 and no arguments, the run writes the PC scan report but
                // sets no session id.
                host.SetLocal(ConstantPaths.HPHC_HKLM, "Install", "1");

                host.Run();
                Assert.Equal("PC", host.Local(ConstantPaths.HPSF_HKLM)["Scanreport"]);
                Assert.False(host.Local(ConstantPaths.Targeting_HKLM).ContainsKey("SessionId"));

                // Once a process of that name is running, the next run writes a GUID session id;
                // Dispose kills the process.
                host.Start("HPSSFUpdater");
                host.Run();
                Guid sessionId;
                Assert.True(Guid.TryParse(host.Local(ConstantPaths.Targeting_HKLM)["SessionId"], out sessionId));
            }
        }

        [Fact]
        public void J14_ServiceChannelCloseIsCalled()
        {
            using (HostRun host = new HostRun())
            {
                // The run has no arguments, and HostRun's debug True makes the log exist. The two
                // lines show that Close was called dynamically and that the call logged an
                // exception.
                host.Run();
                string log = File.ReadAllText(ConstantPaths.Fwork_PrgramData + @"\Debug\ProductConfig.log");
                Assert.Contains("Calling Close dynamically in ServiceInterface", log);
                Assert.Contains("Exception in DynamicInvoke, The member is: Close", log);
            }
        }
    }
}
