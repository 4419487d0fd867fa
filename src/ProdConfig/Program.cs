/*
 * Recomputes, on each run, the registry values that describe the host PC and every registered
 * device, then optionally runs silent battery and disk tests and ends with a report ping. Main
 * calls the helpers in a fixed order: it deletes stale per-device values first, then writes
 * warranty, SKU, region, antivirus, diagnostics and printer flags into the HKLM targeting and
 * devices keys and into the per-device subkeys under HKLM and HKCU, and finally folds selected
 * values into each key's comma-separated "Dynamic" value. The warranty predicates share the static
 * _warranty object, and each one calls CleanData and assigns UserDevice before it reads any date,
 * so every result reflects the device passed to that call. The battery and disk tests run on a
 * background task, and Main waits for it before building the host PC's Dynamic value, because that
 * task may write the "Events" value the list includes.
 */
using Microsoft.Win32;
using ProductConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Xml;
using System.Web.Script.Serialization;
using System.Windows.Forms;

#pragma warning disable 0219, 0414

namespace ProdConfig
{
    /// <summary>
    /// Holds only static members; all shared state lives in the fields at the end of the class,
    /// which the type initializer sets before Main runs.
    /// </summary>
    internal static class Program
    {
        #region main

        /// <summary>
        /// The single-threaded apartment applies to the main thread, which is also the thread that
        /// creates and releases the COM detection objects in PerformDeviceScanIfNeeded.
        /// </summary>
        [STAThread]
        private static void Main(string[] args = null)
        {
            // DebugLog is set up before any other call because almost every helper checks
            // DebugLog.IsDebug before it logs; Init receives the same flag key path and log folder
            // that are assigned to the two properties here.
            DebugLog.DebugFlagRegKeyPath = ConstantPaths.HP_HKLM + "\\HPSATest";
            DebugLog.LogFolder = ConstantPaths.Fwork_PrgramData + "\\Debug";
            DebugLog.Init(ConstantPaths.HP_HKLM + "\\HPSATest", ConstantPaths.Fwork_PrgramData + "\\Debug", "ProductConfig", false, false);
            // The begin banner pairs with the end banner and the flush at the bottom of Main, so
            // one run's messages can be found together in the log.
            if (DebugLog.IsDebug) {
                DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion + "============", DebugLog.IndentType.None);
            }

            #region variables

            // Declared outside the Task.Run call so Main can wait on the background test before it
            // builds the host's Dynamic value; the null check before Wait covers the case where
            // the assignment is never reached.
            Task checkBattery = null;
            #endregion variables

            // Registers the scheduled task that launches this executable with "/noreport", or
            // re-registers it when the stored path differs; that argument later enables the silent
            // tests and suppresses the final ping.
            CreateTaskToCallProductConfig();

            // Runs before any value is computed, so each per-device flag written later in this run
            // starts out absent; most flags are written only when their condition holds, so
            // without this a value left by a previous run would persist.
            DeleteRegKeyForDevice();

            // Creates the host's UUID value once if it is missing and never replaces an existing
            // one.
            SetHPSAUUID();

            // Called with no device, so it works on the host PC: it stores the computed
            // end-of-service date only when no date is stored yet or the stored date is earlier.
            SetEOSDate();

            // Capacities are read once and reused four ways: saved as Bc values, appended to the
            // battery history file, used to decide whether the battery check runs, and passed to
            // the ping. Null means the helper library was missing or reading failed.
            Dictionary<string, CapacityInfo> batterycapacity = GetBatteryCapacity();
            // Capacity values and history are stored only for notebooks on machines that
            // Common.IsHPMachine accepts; the dictionary is still used below for the test decision
            // and the ping on every machine.
            if (Common.IsHPMachine && (Common.GetProductTypeforHostPC().ToUpper() == "NOTEBOOK")) {
                SaveBatteryCheckValue(batterycapacity);
                BuildBatteryHistory(batterycapacity);
            }

            // A null or empty dictionary means no battery could be read, so the battery check
            // executable is skipped inside the task; the disk test does not depend on this flag.
            bool isNeedRunBatteryTest = batterycapacity != null && batterycapacity.Count() > 0;
            // The tests run on a pool thread while the registry work continues here; none of the
            // helpers that task calls use the shared _warranty object, so the two threads do not
            // contend for it.
            checkBattery = Task.Run(() => RunBatteryAndHDDTestSilently(args, isNeedRunBatteryTest));

            // True only when a device scan filled in at least one printer location that was empty
            // before; the value is forwarded to PingHP.Ping at the end.
            bool preScanResult = UpdateLocation();
            // Fetches printer consumable data and sets the subscription and LEDMCompliant values;
            // it runs after UpdateLocation because GetValidPrinterInfo selects only printers that
            // have a non-empty Location.
            PostScanRoutine();

            // Both run before ApplyRegistryChanges; neither localUserGuide nor LoJackExists is on
            // that method's delete list, so their values survive it.
            SetLocalUserGuide();
            SetLocalLoJackExists();

            // Walks every device subkey under HKLM and HKCU and writes its warranty, audience,
            // printer and Dynamic values; it touches only subkeys, not the host values that
            // ApplyRegistryChanges clears next.
            SetKeysforDevices();
            // ApplyRegistryChanges clears every targeting value except SessionId and deletes
            // FusionCaps, Disk1 and Disk2 from the devices key, so the setters on the following
            // lines must run after it or their results would be wiped.
            ApplyRegistryChanges();
            // Only ever writes true; after the delete in ApplyRegistryChanges, an absent
            // FusionCaps value is what signals that the three services are not all running.
            SetFusionCapsKey();
            // Writes whatever name/value pairs Common.GetDiskStatus returns; Disk1 and Disk2 were
            // deleted in ApplyRegistryChanges, so a disk that is no longer reported loses its
            // value.
            SetDiskStatusKeys();
            SetShowHPRecoveryKey();
            SetIE10AndHigherShowCtsSCKey();

            // isChannelClosed starts false and is handed out only by reference to PingHP.Ping
            // later in Main, so on this path it is still false and the service interface is closed
            // here.
            if (!isChannelClosed) {
                string serviceManagerAssemblyName = "HP.SupportFramework.ServiceManager";
                string serviceInterfaceName = "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";
                // Instance is fetched first because Close is then invoked on that returned object
                // rather than on the type.
                var ServiceInterface = DynamicInvoke.Invoke(serviceManagerAssemblyName, serviceInterfaceName, "Instance", null, null, true, false);
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Calling Close dynamically in ServiceInterface", DebugLog.IndentType.None);
                }
                DynamicInvoke.Invoke(serviceManagerAssemblyName, serviceInterfaceName, "Close", null, ServiceInterface, true, false);
            }

            // The wait orders two writers: the test task may write the host's "Events" value, and
            // SetDynamicKey on the next step copies Events into the Dynamic list. This wait has no
            // timeout; inside the task each test wait returns after at most ten minutes.
            if (checkBattery != null) {
                checkBattery.Wait();
            }

            // With no device this builds the host's Dynamic value from the common and host field
            // lists; each HKLM device subkey already got its own Dynamic value inside
            // SetKeysforDevices.
            SetDynamicKey();

            // A "/firstboot" or "/noreport" argument skips the ping; the scheduled task created at
            // the start always passes "/noreport".
            if (!CheckFirstBootORNoReport(args)) {
                // preScanResult and the battery capacities go into the report; isChannelClosed is
                // passed by reference so the call can update the shared field.
                PingHP.Ping(preScanResult, ref isChannelClosed, null, batterycapacity, true);
            }

            if (DebugLog.IsDebug) {
                DebugLog.LogDebugMessage("=================== End Session ===================", DebugLog.IndentType.None);
                // Flush(true) runs only in debug mode, matching the condition on the begin banner.
                DebugLog.Flush(true);
            }
        }

        /// <summary>
        /// Recomputes the host PC's targeting and device values in one pass. Any exception not
        /// caught by an inner handler ends the pass early, skips every later step and makes the
        /// method return false; true means every step ran.
        /// </summary>
        public static bool ApplyRegistryChanges()
        {
            try {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("begin ApplyRegistryChanges", DebugLog.IndentType.None);
                }


                // Opened writable but, unlike the two keys below, never created, so the host
                // ProductID, SysID and ProductAudience writes in the branch below are skipped when
                // it is absent.
                RegistryKey localHPSAKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM, true);
                // The customer code is the two-character product line read from the registry; an
                // empty result leaves ProductAudience absent on both keys.
                string customerCode = Common.GetTwoCodeProuctLineFromRegistry();
                RegistryKey localTargetingKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true);
                RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);

                // Creating the targeting and devices keys when missing gives every later SetValue
                // and DeleteValue call a key to work on.
                if (localTargetingKey == null) {
                    localTargetingKey = Registry.LocalMachine.CreateSubKey(ConstantPaths.Targeting_HKLM);
                }

                if (localDevicesKey == null) {
                    localDevicesKey = Registry.LocalMachine.CreateSubKey(ConstantPaths.Devices_HKLM);
                }

                //First Delete all keys, except "SessionId"
                try {
                    // Wipes the targeting key except SessionId, so only values recomputed in this
                    // run remain; the surrounding empty catch lets the rest of the method proceed
                    // even if one deletion fails.
                    foreach (string key in localTargetingKey.GetValueNames()) {
                        //Exclude the "SessionId" key
                        if (key != "SessionId") {
                            localTargetingKey.DeleteValue(key);
                        }
                    }
                }
                catch {}

                //Delete Keys in the devices key
                List<string> keysToDel = new List<string>() {
                    "AfterEOS",
                    "BeforeEOS",
                    "CarepackExists",
                    "DeviceAfter90days",
                    "DeviceUnderWarranty",
                    "ExtendWarrantyPw",
                    "RetailerWarranty",
                    "ShowEService",
                    "WarrantyNoCarepaq",
                    "Windows",
                    "Dynamic",
                    "FusionCaps",
                    "Disk1",
                    "Disk2",
                    "McAfee",
                    "McAfeeSub",
                    "NoAV"
                };
                // DeleteValue with throwOnMissingValue false ignores names that are not present,
                // so the list can include values that only some machines ever receive.
                foreach (string key in keysToDel) {
                    localDevicesKey.DeleteValue(key, false);
                }

                // The OS major version always goes to the targeting key; the devices key receives
                // the same value later, only under Common.IsHPSA8OrLater.
                localTargetingKey.SetValue("Windows", Common.GetOSMajorVersion());

                // Set ProductID and SysID keys for HP machines only
                string hostPCProductNumber = Common.GetProductNumber();                
                // Falls back from the test override to WMI and yields an empty string when neither
                // gives a value; the empty case turns off SysID matching below.
                string hostPCSysID = GetSysID();

                if (Common.IsHPMachine) {
                    // Any product type other than NOTEBOOK, including an empty one, becomes "5";
                    // this code is passed with the customer code to Common.GetProductAudience.
                    string hostPCproductType = Common.GetProductTypeforHostPC().ToUpper() == "NOTEBOOK" ? "2" : "5";

                    if (localHPSAKey != null) {
                        // Deleted before the conditional write, so an empty customer code leaves
                        // no stale ProductAudience behind.
                        localHPSAKey.DeleteValue("ProductAudience", false);
                        localHPSAKey.SetValue("ProductID", hostPCProductNumber);
                        localHPSAKey.SetValue("SysID", hostPCSysID);
                        // Mirrors the board ID into the ActiveCheck key; UpdateSysID does this
                        // only for versions below 8.5 and only for a non-empty ID.
                        UpdateSysID(hostPCSysID);

                        if (!string.IsNullOrEmpty(customerCode)) {
                            localHPSAKey.SetValue("ProductAudience", Common.GetProductAudience(customerCode, hostPCproductType));
                        }
                    }

                    // The devices key gets its own ProductAudience only under
                    // Common.IsHPSA8OrLater, again deleted first so an empty code leaves it
                    // absent.
                    if (Common.IsHPSA8OrLater) {

                        localDevicesKey.DeleteValue("ProductAudience", false);

                        if (!string.IsNullOrEmpty(customerCode)) {
                            localDevicesKey.SetValue("ProductAudience", Common.GetProductAudience(customerCode, hostPCproductType));
                        }
                    }
                }

                // Deal the SKU part.
                XmlDocument skuXmlDoc = LoadSKUXml();
                if (skuXmlDoc != null) {
                    // When every node has a ProcessingOrder the nodes come back in ascending
                    // order, so if several matching SKU nodes write the same targeting value or
                    // ProductID, the node processed last wins.
                    IEnumerable<XmlNode> skuNodes = GetSortedSKUNodes(skuXmlDoc);
                    // Read once here and reused for every CountryId node in the loop.
                    string location = UserLocation.GetLocation();
                    foreach (XmlNode skuNode in skuNodes) {
                        // Each SKU node needs KeyName, KeyValue and IdType children; a missing one
                        // makes InnerText throw and ends the whole method through the outer catch.
                        // ProductId is optional and, on a matching node, replaces the host
                        // ProductID written above.
                        string keyName = skuNode.SelectSingleNode("KeyName").InnerText;
                        string keyValue = skuNode.SelectSingleNode("KeyValue").InnerText;
                        string idType = skuNode.SelectSingleNode("IdType").InnerText;
                        XmlNode productIdNode = skuNode.SelectSingleNode("ProductId");

                        // ProductID, SysID and CountryId nodes write only the targeting key;
                        // PTSOID writes only device subkeys; sOID writes the targeting key, the
                        // devices key and device subkeys; every other IdType writes the devices
                        // key and device subkeys.
                        switch (idType) {
                            case "ProductID":
                                // An exact text match against any Id child, built as an XPath
                                // predicate; an empty product number is skipped so it cannot match
                                // an Id element with no text.
                                if (hostPCProductNumber != "" && skuNode.SelectSingleNode("Id[.='" + hostPCProductNumber + "']") != null) {
                                    localTargetingKey.SetValue(keyName, keyValue);
                                    if (productIdNode != null) {
                                        localHPSAKey.SetValue("ProductID", productIdNode.InnerText);                                        
                                    }
                                }
                                break;
                            case "SysID":
                                // SysID matching is a substring test, so an Id whose text contains
                                // the board ID matches; an Id made of the board ID plus a
                                // "DtoPremium" marker matches too, and the marker adds the
                                // premium-product requirement below.
                                if (hostPCSysID != "") {
                                    foreach (XmlNode idNode in skuNode.SelectNodes("Id")) {
                                        string sysIDFromSku = idNode.InnerText;
                                        if (sysIDFromSku.Contains(hostPCSysID)) {
                                            // Need to check whether the SKU ID contains DtoPremium postfix.
                                            bool isValidSysId = false;
                                            // Ids carrying the "DtoPremium" marker apply only when
                                            // ProductInfo reports a premium product; Ids without
                                            // it apply unconditionally.
                                            if (sysIDFromSku.Contains("DtoPremium")) {
                                                if (new ProductInfo().IsPremiumProduct) {
                                                    isValidSysId = true;
                                                }
                                            }
                                            else {
                                                isValidSysId = true;
                                            }
                                            if (isValidSysId) {
                                                localTargetingKey.SetValue(keyName, keyValue);
                                                if (productIdNode != null) {
                                                    localHPSAKey.SetValue("ProductID", productIdNode.InnerText);                                                    
                                                }
                                            }
                                            // The loop stops at the first Id that contains the
                                            // board ID even when the premium check rejected it, so
                                            // later Ids on the same node are not tried.
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "CountryId":
                                // The location from UserLocation.GetLocation must equal one Id
                                // exactly.
                                if (skuNode.SelectSingleNode("Id[.='" + location + "']") != null) {
                                    localTargetingKey.SetValue(keyName, keyValue);
                                }
                                break;
                            case "PTSOID":
                                // PTSOID nodes never touch the host keys; SetSKUKeysForDevices
                                // matches them against each printer's ProductSeriesOid.
                                SetSKUKeysForDevices("PTSOID", skuNode, keyName, keyValue);
                                break;
                            case "sOID":
                                // Deleted first so the devices key keeps the value only when its
                                // own ProductSeriesOid matches; an absent ProductSeriesOid reads
                                // as an empty string.
                                localDevicesKey.DeleteValue(keyName, false);
                                if (skuNode.SelectSingleNode("Id[.='" + localDevicesKey.GetValue("ProductSeriesOid", "").ToString() + "']") != null) {
                                    localTargetingKey.SetValue(keyName, keyValue);
                                    localDevicesKey.SetValue(keyName, keyValue);
                                }
                                // Afterwards the same node is applied to every device subkey, each
                                // matched against its own ProductSeriesOid.
                                SetSKUKeysForDevices("sOID", skuNode, keyName, keyValue);
                                break;
                            default:
                                // Any other IdType names a value stored on the devices key itself;
                                // the node's Id list is matched against that value, and the same
                                // node is then applied to every device subkey.
                                localDevicesKey.DeleteValue(keyName, false);
                                if (skuNode.SelectSingleNode("Id[.='" + localDevicesKey.GetValue(idType, "").ToString() + "']") != null) {
                                    localDevicesKey.SetValue(keyName, keyValue);
                                }
                                SetSKUKeysForDevices(idType, skuNode, keyName, keyValue);
                                break;
                        }
                    }
                }

                // Warranty values for the host are computed only when Common.IsHPMachine holds;
                // the targeting key always receives them, the devices key only under
                // Common.IsHPSA8OrLater.
                if (Common.IsHPMachine) {
                    // Set Warranty related keys.

                    bool regionFlag = CheckRegionInfo(null, true);
                    // With isHostPc true the device argument is ignored; notebooks and tablets
                    // must pass the region match, while every other product type passes.
                    if (regionFlag) {
                        // Both the IW and PW conditions also force the host's CarepackExists to
                        // "False"; SetCarepackExistsKey further down can still set it to "True"
                        // when a care pack end date lies ahead.
                        if (IsConditionMeetForIWKey()) {
                            localTargetingKey.SetValue("WarrantyNoCarepaq", "True");
                            if (Common.IsHPSA8OrLater) {
                                localDevicesKey.SetValue("WarrantyNoCarepaq", "True");
                                localDevicesKey.SetValue("CarepackExists", "False");
                            }
                        }
                        if (IsConditionMeetForPwKey()) {
                            localTargetingKey.SetValue("ExtendWarrantyPw", "True");
                            if (Common.IsHPSA8OrLater) {
                                localDevicesKey.SetValue("ExtendWarrantyPw", "True");
                                localDevicesKey.SetValue("CarepackExists", "False");
                            }
                        }
                    }

                    // The end-of-service, under-warranty, after-90-days and before-EOS values are
                    // not gated by the region check.
                    if (IsConditionMeetForEOLKey()) {
                        localTargetingKey.SetValue("AfterEOS", "True");
                        if (Common.IsHPSA8OrLater) {
                            localDevicesKey.SetValue("AfterEOS", "True");
                        }
                    }

                    if (IsDeviceUnderWarranty()) {
                        localTargetingKey.SetValue("DeviceUnderWarranty", "True");
                        if (Common.IsHPSA8OrLater) {
                            localDevicesKey.SetValue("DeviceUnderWarranty", "True");
                        }
                    }

                    if (IsDeviceAfter90days()) {
                        localTargetingKey.SetValue("DeviceAfter90days", "True");
                        if (Common.IsHPSA8OrLater) {
                            localDevicesKey.SetValue("DeviceAfter90days", "True");
                        }
                    }

                    if (IsBeforeEOS()) {
                        localTargetingKey.SetValue("BeforeEOS", "True");
                        if (Common.IsHPSA8OrLater) {
                            localDevicesKey.SetValue("BeforeEOS", "True");
                        }
                    }
                }                

                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Set HPSureHeal for targeting and device", DebugLog.IndentType.None);
                }
                if (new Version(Common.GetHPSAVersion) >= new Version("8.0.0.0") && Common.IsHPMachine) {
                    SetHPSureHeal(localTargetingKey);
                    SetHPSureHeal(localDevicesKey);
                }

                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Set ShowEService for targeting and device", DebugLog.IndentType.None);
                }
                // Set ShowEService key
                if (EServiceIsAvailable()) {
                    // Detection rests only on the presence of one of four fixed registry paths, so
                    // the value is set on any machine that has them, regardless of
                    // Common.IsHPMachine.
                    localTargetingKey.SetValue("ShowEService", "True");
                    if (Common.IsHPSA8OrLater) {
                        localDevicesKey.SetValue("ShowEService", "True");
                    }
                }
                // For HPSA 8.0

                if (Common.IsHPSA8OrLater) {

                    //Set Win7/10 Key
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Set Windowsand CarepackExists key for devices", DebugLog.IndentType.None);
                    }
                    // Written to the devices key here because its copy was deleted at the top with
                    // the rest of the list.
                    localDevicesKey.SetValue("Windows", Common.GetOSMajorVersion());

                    // Set CarepackExists key
                    UserDevice hostPC = new UserDevice();
                    // A UserDevice with only DeviceKey set stands for the host PC; its empty
                    // serial number is what SetCarepackExistsKey and SetRetailerWarranty receive
                    // as the host marker.
                    hostPC.DeviceKey = localDevicesKey;
                    SetCarepackExistsKey(hostPC);

                    // For versions before 8.4, a missing ProductType on the devices key is filled
                    // from the key at ConstantPaths.HPSA_HKLM: NOTEBOOK becomes "2", DESKTOP
                    // becomes "5", and any other text leaves it absent.
                    if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0")
                       && localDevicesKey.GetValue("ProductType") == null && localHPSAKey != null) {
                        string productType = localHPSAKey.GetValue("ProductType", "").ToString().ToUpper();
                        if (productType == "NOTEBOOK") {
                            localDevicesKey.SetValue("ProductType", "2");
                        }
                        else if (productType == "DESKTOP") {
                            localDevicesKey.SetValue("ProductType", "5");
                        }
                    }

                    // Set RetailerWarranty key
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Set RetailerWarranty key for devices", DebugLog.IndentType.None);
                    }
                    if (Common.IsHPMachine) {
                        // RetailerWarranty is written only as "True" and only when a message code
                        // matches MsgCodes_RetailerWarranty; it was deleted at the top, so absence
                        // means no match.
                        SetRetailerWarranty(hostPC);
                    }
                }

                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Set NoAV key for targeting", DebugLog.IndentType.None);
                }

                // Chooses between setting the NoAV value and querying the antivirus product for
                // its status and subscription date.
                SetNoAVKey(localTargetingKey, localDevicesKey);

                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Set HpHwDiag Key for targeting", DebugLog.IndentType.None);
                }
                // Sets HpHwDiag on the targeting key only when the diagnostics tool is found by
                // shortcut or by installed package.
                SetHpHwDiagKey(localTargetingKey);

                // Reached only when no exception occurred; both keys are closed after all writes.
                if (localTargetingKey != null) {
                    localTargetingKey.Close();
                }
                if (localDevicesKey != null) {
                    localDevicesKey.Close();
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    // Only the exception message is logged before the method reports failure with
                    // false.
                    DebugLog.LogDebugMessage("An Error occurred in DTOCustom.ApplyRegistryChanges: " + e.Message, DebugLog.IndentType.None);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the SKU nodes under SKUS/SKU sorted ascending by their integer ProcessingOrder,
        /// or in document order if any node lacks one; returns null only for a null document.
        /// </summary>
        private static List<XmlNode> GetSortedSKUNodes(XmlDocument skuXmlDoc)
        {
            if (skuXmlDoc == null) {
                return null;
            }

            List<XmlNode> skuNodes = new List<XmlNode>();

            // The path is relative to the root element; no match yields an empty list, and
            // ApplyRegistryChanges then loops over nothing.
            XmlNodeList skuNodeList = skuXmlDoc.DocumentElement.SelectNodes("SKUS/SKU");
            bool hasProcessingOrder = true;

            foreach (XmlNode node in skuNodeList) {
                skuNodes.Add(node);

                XmlNode processingOrderNode = node.SelectSingleNode("ProcessingOrder");
                // One missing ProcessingOrder disables sorting for every node, since the
                // comparison below reads the value on each node it touches.
                if (processingOrderNode == null) {
                    hasProcessingOrder = false;
                }
            }

            if (!hasProcessingOrder) {
                return skuNodes;
            }

            // Bubble sort: each pass moves the largest remaining order to position j and the loop
            // stops once a pass makes no swap. Orders 3,1,2 become 1,3,2 and then 1,2,3 in the
            // first pass; the second pass swaps nothing and breaks. Only strictly greater values
            // swap, so equal orders keep document order.
            for (int j = skuNodes.Count - 1; j > 0; j--) {
                bool bChanged = false;
                for (int k = 0; k < j; k++) {
                    XmlNode processingOrderNode1 = skuNodes[k].SelectSingleNode("ProcessingOrder");
                    // Non-numeric ProcessingOrder text makes Convert.ToInt32 throw, and the
                    // exception propagates to the catch in ApplyRegistryChanges.
                    int customOrder1 = Convert.ToInt32(processingOrderNode1.InnerText);
                    XmlNode processingOrderNode2 = skuNodes[k + 1].SelectSingleNode("ProcessingOrder");
                    int customOrder2 = Convert.ToInt32(processingOrderNode2.InnerText);
                    if (customOrder1 > customOrder2) {
                        XmlNode temp = skuNodes[k];
                        skuNodes[k] = skuNodes[k + 1];
                        skuNodes[k + 1] = temp;
                        bChanged = true;
                    }
                }

                if (!bChanged) {
                    break;
                }
            }

            return skuNodes;
        }

        /// <summary>
        /// Gets the system board ID, or the simulated one set in the test key.
        /// </summary>
        /// <returns></returns>
        private static string GetSysID()
        {
            // Starts empty, so any failure, or a machine with neither an override nor a WMI
            // result, yields an empty string.
            string sysID = string.Empty;
            try {
                // A non-empty SimulateSysID in the test key overrides the hardware value, so SKU
                // SysID matching can be exercised on any board.
                using (RegistryKey hpsaTestKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HP_HKLM + "\\HPSATest")) {
                    if (hpsaTestKey != null) {
                        sysID = (string)hpsaTestKey.GetValue("SimulateSysID", "");
                    }
                }

                if (string.IsNullOrEmpty(sysID)) {
                    // Queries Win32_BaseBoard; with several instances the Product of the last one
                    // wins, and a null Product makes ToString throw into the catch below.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\cimv2", "Select * from Win32_BaseBoard");
                    foreach (ManagementObject wmi in searcher.Get()) {
                        sysID = wmi["Product"].ToString();
                    }
                    searcher.Dispose();
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("An Error occured in GetSysID: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return sysID;
        }

        /// <summary>
        /// A method to load the SKU XML.
        /// </summary>
        /// <returns> An XMLDOC object stores the SKU XML.</returns>
        private static XmlDocument LoadSKUXml()
        {
            // Produces a document only when the SKU library exists at the fixed path, passes
            // WinTrust.VerifyHPSignature and contains the embedded resource; every other outcome
            // returns null.
            try {
                XmlDocument xDoc = new XmlDocument();
                string path = ConstantPaths.Resources_MainApp + "\\HPSF_SKU.dll";
                bool bDll = false;
                if (File.Exists(path)) {
                    // The signature check comes before Assembly.LoadFile, so a file that fails it
                    // is never loaded into the process.
                    if (ProductConfig.Security.WinTrust.VerifyHPSignature(path)) {
                        Assembly skuAssembly = Assembly.LoadFile(path);
                        if (skuAssembly != null) {
                            // GetManifestResourceStream returns null for an unknown resource name
                            // and the StreamReader constructor then throws; the catch turns that
                            // into a null result.
                            using (Stream stream = skuAssembly.GetManifestResourceStream("HPSF_SKU.HPSF_SKU.xml")) {
                                using (StreamReader reader = new StreamReader(stream)) {
                                    xDoc.LoadXml(reader.ReadToEnd());
                                    reader.Close();
                                    stream.Close();
                                    bDll = true;
                                }
                            }
                        }
                    }
                }
                // bDll is set only after LoadXml succeeds, so any path that skipped loading
                // discards the empty document and returns null.
                if (!bDll) {
                    xDoc = null;
                }
                return xDoc;
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("An Error occured in LoadSKUXml: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return null;
        }

        /// <summary>
        /// True when the device, or the host PC when userDevice is null, has a warranty start date,
        /// no care pack end date and a warranty end date more than 45 days away, unless one of its
        /// message codes appears in MsgCodes.
        /// </summary>
        private static bool IsConditionMeetForIWKey(UserDevice userDevice = null)
        {
            try {
                // The shared _warranty is reset and pointed at this device before any date is
                // read, so the properties below describe only this device.
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                if (!string.IsNullOrEmpty(_warranty.MsgCodes)) {
                    // The comma-separated codes are compared as exact strings with List.Contains,
                    // so a code with surrounding spaces would not match; the first listed code
                    // found ends the check with false.
                    string[] contractCodes = _warranty.MsgCodes.Split(',');
                    for (int j = 0; j < contractCodes.Length; j++) {
                        if (MsgCodes.Contains(contractCodes[j])) {
                            if (DebugLog.IsDebug) {
                                if (userDevice != null) {
                                    DebugLog.LogDebugMessage(
                                        "Invalid msgCode: " + contractCodes[j] + ". Failed to create 'WarrantyNoCarepaq' for device [" + userDevice.SerialNumber + "].",
                                        DebugLog.IndentType.None);
                                }
                                else {
                                    DebugLog.LogDebugMessage(
                                        "Invalid msgCode: " + contractCodes[j] + ". Failed to create 'WarrantyNoCarepaq' for host PC.",
                                        DebugLog.IndentType.None);
                                }
                            }
                            return false;
                        }
                    }
                }

                try {
                    // With WSD set, CED unset and WED 60 days away, WED minus 45 days is 15 days
                    // away, so today is earlier and the result is true; with WED 30 days away the
                    // threshold has passed and the result is false. An unset WED is
                    // DateTime.MinValue, whose AddDays(-45) throws; the inner catch turns that
                    // into false.
                    if (_warranty.WSD != DateTime.MinValue && _warranty.CED == DateTime.MinValue) {
                        if (DateTime.Today < _warranty.WED.AddDays(-45)) {
                            return true;
                        }
                    }
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Today is greater than 180 days after WSDor no care pack exists or WED not exists. ", DebugLog.IndentType.None);
                    }
                }
                catch (Exception) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Today is greater than 180 days after WSDor no care pack exists or WED not exists. ", DebugLog.IndentType.None);
                    }
                }
                return false;
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in IsConditionMeetForIWKey:" + e.Message, DebugLog.IndentType.None);
                }
                return false;
            }
        }

        /// <summary>
        /// Applies the same message-code filter as the IW check, then returns true when the
        /// original end date (OED) passed within the last year and end of service is more than a
        /// year away. It has no catch, so an exception reaches the caller.
        /// </summary>
        private static bool IsConditionMeetForPwKey(UserDevice userDevice = null)
        {
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;

            if (!string.IsNullOrEmpty(_warranty.MsgCodes)) {
                string[] contractCodes = _warranty.MsgCodes.Split(',');
                for (int j = 0; j < contractCodes.Length; j++) {
                    if (MsgCodes.Contains(contractCodes[j])) {
                        if (DebugLog.IsDebug) {
                            if (userDevice != null) {
                                DebugLog.LogDebugMessage(
                                    "Invalid msgCode: " + contractCodes[j] + ". Failed to create 'ExtendWarrantyPw' for device [" + userDevice.SerialNumber + "].",
                                    DebugLog.IndentType.None);
                            }
                            else {
                                DebugLog.LogDebugMessage(
                                    "Invalid msgCode: " + contractCodes[j] + ". Failed to create 'ExtendWarrantyPw' for host PC.",
                                    DebugLog.IndentType.None);
                            }
                        }
                        return false;
                    }
                }
            }

            // All three dates must be set and OED already past. With OED three months ago and EOS
            // two years away, OED plus a year is nine months ahead and EOS minus a year is a year
            // ahead, both still in the future, so the result is true.
            if (_warranty.WSD != DateTime.MinValue && _warranty.OED != DateTime.MinValue
                && _warranty.EOS != DateTime.MinValue && _warranty.OED < DateTime.Today) {
                if (DateTime.Today < _warranty.OED.AddYears(1)) {
                    if (DateTime.Today < _warranty.EOS.AddYears(-1)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True once end of service has arrived (EOS on or before today) and OED has passed; WSD
        /// only has to be set.
        /// </summary>
        private static bool IsConditionMeetForEOLKey(UserDevice userDevice = null)
        {
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;

            if (_warranty.WSD != DateTime.MinValue && _warranty.EOS != DateTime.MinValue
                && _warranty.OED != DateTime.MinValue
                && _warranty.EOS <= DateTime.Today && _warranty.OED < DateTime.Today) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks three dates in order and returns at the first that still covers today: the care
        /// pack end (CED), the warranty end (WED), then 180 days after warranty start (WSD). With
        /// no CED or WED and WSD 100 days ago, WSD plus 180 days is still 80 days ahead, so the
        /// result is true.
        /// </summary>
        private static bool IsDeviceUnderWarranty(UserDevice userDevice = null)
        {
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;

            DateTime cedDate = _warranty.CED;
            if (cedDate != DateTime.MinValue && DateTime.Today <= cedDate) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("CED is after today.", DebugLog.IndentType.None);
                }
                return true;
            }

            DateTime wedDate = _warranty.WED;
            if (wedDate != DateTime.MinValue && DateTime.Today <= wedDate) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("WED is after today.", DebugLog.IndentType.None);
                }
                return true;
            }

            DateTime wsdDate = _warranty.WSD;
            if (wsdDate != DateTime.MinValue && DateTime.Today <= wsdDate.AddDays(180)) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("WSD is greater than 180 days after today.", DebugLog.IndentType.None);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requires WED to be set, then compares WSD plus 91 days with today. WSD 100 days ago
        /// gives a threshold 9 days ago, so true; WSD exactly 91 days ago gives today, which is not
        /// earlier, so false.
        /// </summary>
        private static bool IsDeviceAfter90days(UserDevice userDevice = null)
        {
            try {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                if (_warranty.WED != DateTime.MinValue) {
                    if (_warranty.WSD.AddDays(91) < DateTime.Today) {
                        return true;
                    }
                }
            }
            catch (Exception e1) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in DeviceAfter90days method:" + e1.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }

        /// <summary>
        /// True in the window that starts two years after WED and ends six months before EOS. WED
        /// 30 months ago with EOS a year away meets both limits; EOS only four months away fails
        /// the second.
        /// </summary>
        private static bool IsBeforeEOS(UserDevice userDevice = null)
        {
            try {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                if (_warranty.WED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue) {
                    if (DateTime.Today >= _warranty.WED.AddYears(2)) {
                        if (DateTime.Today < _warranty.EOS.AddMonths(-6)) {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in IsBeforeEOS method:" + e.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }

        /// <summary>
        /// Probes four fixed HKLM paths, two names each under the native and Wow6432Node views, and
        /// stops at the first that opens.
        /// </summary>
        private static bool EServiceIsAvailable()
        {
            bool isAvailable = false;
            RegistryKey tCoocareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\StarSoftComm\\CooCare3");
            if (tCoocareKey != null) {
                isAvailable = true;
            }
            else {
                tCoocareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\StarSoftComm\\CooCare3");
                if (tCoocareKey != null) {
                    isAvailable = true;
                }
                else {
                    tCoocareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\StarSoftComm\\CooCare4");
                    if (tCoocareKey != null) {
                        isAvailable = true;
                    }
                    else {
                        tCoocareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\StarSoftComm\\CooCare4");
                        if (tCoocareKey != null) {
                            isAvailable = true;
                        }
                    }
                }
            }
            return isAvailable;
        }

        /// <summary>
        /// Sets localUserGuide to "true" when any of three documentation checks succeeds and
        /// deletes it otherwise; non-qualifying machines and versions below 8 return without
        /// touching it, so a previous value then stays.
        /// </summary>
        private static void SetLocalUserGuide()
        {
            if (!Common.IsHPMachine) {
                return;
            }
            try {
                string keyName = "localUserGuide";

                RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);

                if (Common.GetHPSAMajorVersion >= 8) {
                    // The checks short-circuit in this order: the viewer file or its registry
                    // entry, the launch shortcut, then the index page.
                    if (ViewerIsExist() || launchdocIsAvailable() || IsIndexFileExist()) {
                        if (localDevicesKey == null) {
                            // The devices key is created only when a value has to be written; for
                            // a deletion an absent key means there is nothing to delete.
                            localDevicesKey = Registry.LocalMachine.CreateSubKey(ConstantPaths.Devices_HKLM);
                        }
                        localDevicesKey.SetValue(keyName, "true");
                    }
                    else if (localDevicesKey != null) {
                        localDevicesKey.DeleteValue(keyName, false);
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetLocalUserGuide:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Writes a boolean on the devices key: true only when the rpcnet service's ImagePath names
        /// an existing file, the host product type is NOTEBOOK and ProductAudience equals "cons"
        /// exactly, otherwise false.
        /// </summary>
        private static void SetLocalLoJackExists()
        {
            try {
                if (!Common.IsHPMachine) {
                    return;
                }
                //check whether the rpcnet service ImagePath exists

                string ImagePathKeyPath = @"SYSTEM\CurrentControlSet\Services\rpcnet";
                RegistryKey rpcNetKey = Registry.LocalMachine.OpenSubKey(ImagePathKeyPath);
                bool ImagePathExist = false;
                if (rpcNetKey != null) {
                    string ImagePath = (string)rpcNetKey.GetValue("ImagePath", "");
                    if (!string.IsNullOrEmpty(ImagePath) && File.Exists(ImagePath)) {
                        ImagePathExist = true;
                    }
                }
                //check the product type and the product audience

                string hpsaProductType = Common.GetProductTypeforHostPC().ToUpper();

                RegistryKey localHPSAKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM, true);

                // If the key at ConstantPaths.HPSA_HKLM is missing, this call throws and the catch
                // below ends the method before the devices key is written.
                string productAudiance = (string)localHPSAKey.GetValue("ProductAudience", "");

                //set [LoJackExists] in the devices key

                RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                //first reset the key
                localDevicesKey.SetValue("LoJackExists", false);
                // The value was reset to false just above, so a machine that no longer qualifies
                // does not keep a true value from an earlier run.
                if (ImagePathExist && hpsaProductType.ToUpper().Equals("NOTEBOOK") && productAudiance.Equals("cons")) {
                    localDevicesKey.SetValue("LoJackExists", true);
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetLocalLoJackExists:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Writes FusionCaps true only when the last OS version segment is at least 1709 and all
        /// three listed services are running.
        /// </summary>
        private static void SetFusionCapsKey()
        {
            try {
                if (!Common.IsHPMachine) {
                    return;
                }

                string osVersion = Common.GetOSVersion();
                // Takes the text after the last dot of the OS version; for "10.0.19045" that is
                // 19045, which passes. Non-numeric text makes Convert.ToInt32 throw into the
                // catch.
                string win10plat = osVersion.Substring(osVersion.LastIndexOf(".") + 1);
                if (Convert.ToInt32(win10plat) >= 1709) {
                    bool FusionInstalled = false;

                    // ServiceController.Status throws InvalidOperationException for a service that
                    // is not installed, so a missing service ends the method through the catch
                    // without writing.
                    ServiceController fusionAppH = new ServiceController("HPAppHelperCap");
                    ServiceController fusionNetwork = new ServiceController("HPNetworkCap");
                    ServiceController fusionSysInfo = new ServiceController("HPSysInfoCap");
                    if (fusionAppH.Status == ServiceControllerStatus.Running &&
                       fusionNetwork.Status == ServiceControllerStatus.Running &&
                       fusionSysInfo.Status == ServiceControllerStatus.Running) {
                        FusionInstalled = true;
                    }

                    RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                    if (localDevicesKey != null) {
                        if (FusionInstalled) {
                            localDevicesKey.SetValue("FusionCaps", true);
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetFusionCapsKey:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Copies each pair from Common.GetDiskStatus into the devices key as strings; nothing is
        /// deleted here, which is why ApplyRegistryChanges removes Disk1 and Disk2 first.
        /// </summary>
        private static void SetDiskStatusKeys()
        {
            try {
                if (!Common.IsHPMachine) {
                    return;
                }

                RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);

                if (localDevicesKey != null) {
                    IDictionary<string, string> DiskStatus = Common.GetDiskStatus();

                    foreach (KeyValuePair<string, string> diskItem in DiskStatus) {
                        localDevicesKey.SetValue(diskItem.Key, diskItem.Value);
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetDiskStatusKey:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// True when the documentation viewer exists at the fixed program-files path, or when the
        /// "Open" value of one of two documentation registry keys names an existing file.
        /// </summary>
        private static bool ViewerIsExist()
        {
            string programFilePath = Common.GetProgramFilesPath();
            if (File.Exists(programFilePath + "\\MellaDor\\Documentation\\HpDocViewer.exe")) {
                return true;
            }
            else {
                // str64RegPath is inserted after Software\ so the lookup uses the path segment
                // chosen by Common.Set64BitPath.
                string hkRegPath = @"Software\" + str64RegPath + @"MellaDor\HP Documentation";
                string hkRegPath2 = @"Software\" + str64RegPath + @"HP\HP Documentation";

                RegistryKey keyView = Registry.LocalMachine.OpenSubKey(hkRegPath);
                // The second key is consulted only when the first does not exist; a first key with
                // an empty or stale "Open" value does not fall through to the second.
                RegistryKey keyView1 = keyView != null ? keyView : Registry.LocalMachine.OpenSubKey(hkRegPath2);
                if (keyView1 != null) {
                    string valueView = (string)keyView1.GetValue("Open", "");
                    if (!string.IsNullOrEmpty(valueView) && File.Exists(valueView)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for the launch shortcut under swsetup, then under hp\documentation on the system
        /// drive root, and succeeds only when the shortcut's target file or folder exists.
        /// </summary>
        private static bool launchdocIsAvailable()
        {
            string shortcutPath = "";
            // Path.GetPathRoot of the system directory gives the drive root with its trailing
            // separator, such as "C:\", so the relative folders append directly.
            string systemPath = Path.GetPathRoot(Environment.SystemDirectory);
            shortcutPath = systemPath + @"swsetup\HP Documentation\launchdoc.lnk";

            if (!File.Exists(shortcutPath)) {
                shortcutPath = systemPath + @"hp\documentation\launchdoc.lnk";
            }

            if (!File.Exists(shortcutPath)) {
                return false;
            }

            string shortcutTarget = Common.GetShortcutTarget(shortcutPath);
            if (File.Exists(shortcutTarget) || Directory.Exists(shortcutTarget)) {
                return true;
            }
            else {
                return false;
            }
        }

        private static bool IsIndexFileExist()
        {
            try {
                if (Common.GetHPSAMajorVersion == 8) {
                    string hpsaLauncherPath = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
                    // FileVersionInfo.GetVersionInfo throws FileNotFoundException when the
                    // launcher is missing, and the catch below turns that into false.
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(hpsaLauncherPath);
                    string hpsaVersion = fileVersionInfo.ProductVersion;
                    Version curHPSAVersion = new Version(hpsaVersion);
                    Version refHPSAVersion = new Version(" 8.0.1.0 ");

                    if (curHPSAVersion.CompareTo(refHPSAVersion) < 0) {
                        return false;
                    }

                    string indexFilePath = "C:\\Program Files\\HP\\Documentation\\platform_guides\\languages\\Index.html";

                    return File.Exists(indexFilePath);
                }
                else if (Common.GetHPSAMajorVersion == 9) {
                    string indexFilePath = "C:\\Program Files\\HP\\Documentation\\platform_guides\\languages\\Index.html";

                    return File.Exists(indexFilePath);
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetLocalUserGuide:" + e.Message + " not exist.", DebugLog.IndentType.None);
                }
            }
            return false;
        }

        /// <summary>
        /// create HPSA UUID value if not exists
        /// </summary>
        private static void SetHPSAUUID()
        {
            try {
                // Major version 9 is skipped entirely; otherwise the UUID is generated once as an
                // upper-case GUID and kept across runs.
                if (Common.GetHPSAMajorVersion == 9) {
                    return;
                }

                string systemPropertyPath = ConstantPaths.HP_HKLM + "\\System Properties";

                // The System Properties key is opened writable but never created, so a missing key
                // only produces a log message.
                using (RegistryKey sysPropertyKey = Registry.LocalMachine.OpenSubKey(systemPropertyPath, true)) {
                    if (sysPropertyKey != null) {
                        string hpsaUUID = sysPropertyKey.GetValue("HPSAUUID", "").ToString();

                        if (string.IsNullOrEmpty(hpsaUUID)) {
                            hpsaUUID = Guid.NewGuid().ToString().ToUpper();

                            sysPropertyKey.SetValue("HPSAUUID", hpsaUUID);
                        }
                    }
                    else {
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("Can't find the path [" + systemPropertyPath + "] in registry." + "Please check.", DebugLog.IndentType.None);
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetHPSAUUID:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Stores the end-of-service date of the host PC (no device) or of a given device in its
        /// registry key as a short date string; a stored date is only ever replaced by a later
        /// computed one, never lowered.
        /// </summary>
        private static void SetEOSDate(UserDevice userDevice = null)
        {
            try {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                // The computed date is taken before the registry is read, so the comparison below
                // always uses a fresh value.
                DateTime newEOSDate = _warranty.GetDefaultEOS();
                DateTime oldEOSDate = DateTime.MinValue;

                string regPath = string.Empty;

                // An empty serial number marks the host PC, whose key is chosen by version and
                // opened here; a device arrives with DeviceKey already set by the caller.
                if (string.IsNullOrEmpty(_warranty.UserDevice.SerialNumber)) {
                    if (Common.IsHPSA8OrLater) {
                        regPath = ConstantPaths.Devices_HKLM;
                    }
                    else {
                        regPath = @"Software\" + str64RegPath + @"MellaDor\HPWarrantyChecker\";
                    }

                    _warranty.UserDevice.DeviceKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                }

                if (_warranty.UserDevice.DeviceKey != null) {
                    // For the host on a machine that Common.IsHPMachine rejects, any stored
                    // EOSDate is removed and nothing new is written.
                    if (!Common.IsHPMachine && string.IsNullOrEmpty(_warranty.UserDevice.SerialNumber)) {
                        _warranty.UserDevice.DeviceKey.DeleteValue("EOSDate", false);
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("Not set EOSDate for Non-HP machine.", DebugLog.IndentType.None);
                        }

                        return;
                    }

                    string regValue = (string)_warranty.UserDevice.DeviceKey.GetValue("EOSDate", "");
                    if (!string.IsNullOrEmpty(regValue)) {
                        // Convert.ToDateTime parses with the current culture, the same culture
                        // ToShortDateString writes with; unparseable text throws into the catch
                        // and leaves the stored value unchanged. A stored date one month before
                        // the computed one is overwritten; a stored date after it is kept.
                        oldEOSDate = Convert.ToDateTime(regValue);
                        if (oldEOSDate < newEOSDate) {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("Registry EOS date is earlier than calculated EOS date,override the 'EOSDate'.", DebugLog.IndentType.None);
                            }
                            _warranty.UserDevice.DeviceKey.SetValue("EOSDate", newEOSDate.ToShortDateString());
                        }
                    }
                    else if (newEOSDate > DateTime.MinValue) {
                        _warranty.UserDevice.DeviceKey.SetValue("EOSDate", newEOSDate.ToShortDateString());
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetEOSDate:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Keeps a device's ProductAudience in line with its product line code: removed when the
        /// line code is empty, computed from line code and product type when it is missing and the
        /// type is one of "1" to "5".
        /// </summary>
        private static void SetProductAudience(UserDevice device)
        {
            try {
                List<string> PrinterPT = new List<string>() { "1", "2", "3", "4", "5" };

                // device.ProductAudience still holds the value read before this deletion; with an
                // empty line code the write below is skipped anyway, so the value stays deleted.
                if (string.IsNullOrEmpty(device.ProductLineCode)) {
                    device.DeviceKey.DeleteValue("ProductAudience", false);
                }

                // An existing non-empty audience is never recomputed, so a stored value persists
                // for as long as the line code is non-empty.
                if (string.IsNullOrEmpty(device.ProductAudience) && PrinterPT.Contains(device.ProductType) && !string.IsNullOrEmpty(device.ProductLineCode)) {
                    string audience = Common.GetProductAudience(device.ProductLineCode, device.ProductType);
                    device.DeviceKey.SetValue("ProductAudience", audience);
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetProductAudience method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }
        /// <summary>
        /// Set keys for device
        /// </summary>
        private static void SetKeysforDevices()
        {
            // Recomputes the per-device values for every subkey under the HKLM and HKCU devices
            // paths; below version 8 it returns at once.
            try {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("begin set keys for device", DebugLog.IndentType.None);
                }

                if (!Common.IsHPSA8OrLater) {
                    return;
                }

                // The parent key is opened read-only while each device subkey is opened writable,
                // since only the subkeys are written.
                using (RegistryKey SessionKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM)) {
                    if (SessionKey != null) {
                        foreach (var deviceName in SessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = SessionKey.OpenSubKey(deviceName, true)) {
                                // ProductType defaults to "1", the type the code below treats as a
                                // printer, when the value is absent.
                                string nickName = (string)deviceKey.GetValue("NickName", "");
                                string nickProfile = (string)deviceKey.GetValue("NickProfile", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                string productLine = (string)deviceKey.GetValue("ProductLineCode", "");
                                string productAudience = (string)deviceKey.GetValue("ProductAudience", "");
                                bool useFullSerialNumber = false;
                                string fullSerialNumber = deviceName;
                                // When UseFullSerial is "TRUE" in any letter case,
                                // FullSerialNumber, falling back to the subkey name, becomes the
                                // full serial; otherwise the subkey name is used.
                                if (deviceKey.GetValue("UseFullSerial") != null && deviceKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE") {
                                    useFullSerialNumber = true;
                                }
                                if (useFullSerialNumber) {
                                    fullSerialNumber = (string)deviceKey.GetValue("FullSerialNumber", deviceName);
                                }
                                // The UserDevice carries the subkey as DeviceKey, so every helper
                                // below writes straight into this device's key; IsRemote false
                                // sends the region lookup to the HKLM path.
                                UserDevice device = new UserDevice();
                                device.SerialNumber = deviceName;
                                device.FullSerialNumber = fullSerialNumber;
                                device.ProductAudience = productAudience;
                                device.ProductType = productType;
                                device.ProductLineCode = productLine;
                                device.IsRemote = false;
                                device.DeviceKey = deviceKey;

                                // IW, PW and AfterEOS are evaluated only for devices with a
                                // nickname or nickname profile; every device still gets the EOS
                                // date, audience and warranty flags below.
                                if (!string.IsNullOrEmpty(nickName) || !string.IsNullOrEmpty(nickProfile)) {
                                    bool regionFlag = CheckRegionInfo(device);
                                    if (regionFlag) {
                                        if (IsConditionMeetForIWKey(device)) {
                                            deviceKey.SetValue("WarrantyNoCarepaq", "True");
                                            deviceKey.SetValue("CarepackExists", "False");
                                        }
                                        if (IsConditionMeetForPwKey(device)) {
                                            deviceKey.SetValue("ExtendWarrantyPw", "True");
                                            deviceKey.SetValue("CarepackExists", "False");
                                        }
                                    }

                                    if (IsConditionMeetForEOLKey(device)) {
                                        deviceKey.SetValue("AfterEOS", "True");
                                    }
                                }

                                // Each helper from here on reloads _warranty for this same device
                                // before it reads dates.
                                SetEOSDate(device);

                                SetProductAudience(device);

                                SetCarepackExistsKey(device);

                                SetRetailerWarranty(device);

                                SetMobilePrintingKey(device);

                                if (IsDeviceUnderWarranty(device)) {
                                    deviceKey.SetValue("DeviceUnderWarranty", "True");
                                }

                                if (IsDeviceAfter90days(device)) {
                                    deviceKey.SetValue("DeviceAfter90days", "True");
                                }

                                if (IsBeforeEOS(device)) {
                                    deviceKey.SetValue("BeforeEOS", "True");
                                }

                                //only set 'pCount' & 'ink_'+ color for printer
                                if (productType == "1") {
                                    // Ink levels and paper count are read only for product type
                                    // "1".
                                    ProductUsage.SetInkLevel(deviceName, deviceKey);
                                    ProductUsage.SetPaperCount(deviceName, deviceKey);
                                }

                                // Built last so the Dynamic value includes every value written
                                // above for this device; DeleteRegKeyForDevice removed the old
                                // Dynamic at startup, so pairs are not appended twice.
                                SetDynamicKey(device);
                            }
                        }
                    }
                }

                // Remote devices live under HKCU; unlike the HKLM loop, this loop builds no
                // Dynamic value.
                using (RegistryKey HKCUSessionKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU)) {
                    if (HKCUSessionKey != null) {
                        foreach (var deviceName in HKCUSessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = HKCUSessionKey.OpenSubKey(deviceName, true)) {
                                string nickName = (string)deviceKey.GetValue("NickName", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                string productLine = (string)deviceKey.GetValue("ProductLineCode", "");
                                string productAudience = (string)deviceKey.GetValue("ProductAudience", "");
                                bool useFullSerialNumber = false;
                                string fullSerialNumber = deviceName;
                                if (deviceKey.GetValue("UseFullSerial") != null && deviceKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE") {
                                    useFullSerialNumber = true;
                                }
                                if (useFullSerialNumber) {
                                    fullSerialNumber = (string)deviceKey.GetValue("FullSerialNumber", deviceName);
                                }
                                UserDevice device = new UserDevice();
                                device.SerialNumber = deviceName;
                                device.FullSerialNumber = fullSerialNumber;
                                device.ProductAudience = productAudience;
                                device.ProductType = productType;
                                device.ProductLineCode = productLine;
                                // IsRemote true makes GetRegionInfoForIwPw read the product number
                                // from the HKCU devices path.
                                device.IsRemote = true;
                                device.DeviceKey = deviceKey;

                                _warranty.CleanData();
                                _warranty.UserDevice = device;

                                SetEOSDate(device);

                                SetProductAudience(device);

                                SetCarepackExistsKey(device);

                                SetRetailerWarranty(device);

                                SetMobilePrintingKey(device);
                                if (IsDeviceUnderWarranty(device)) {
                                    deviceKey.SetValue("DeviceUnderWarranty", "True");
                                }

                                if (IsDeviceAfter90days(device)) {
                                    deviceKey.SetValue("DeviceAfter90days", "True");
                                }

                                if (IsBeforeEOS(device)) {
                                    deviceKey.SetValue("BeforeEOS", "True");
                                }

                                // Startup deletion does not cover WarrantyNoCarepaq,
                                // ExtendWarrantyPw and AfterEOS for HKCU devices, so they are
                                // removed and recomputed here, but only when WSD, WED and EOS are
                                // all known; otherwise the stored values stay. The dates come from
                                // _warranty as last loaded by IsBeforeEOS for this device.
                                if (_warranty.WSD != DateTime.MinValue && _warranty.WED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue) {
                                    deviceKey.DeleteValue("WarrantyNoCarepaq", false);
                                    deviceKey.DeleteValue("ExtendWarrantyPw", false);
                                    deviceKey.DeleteValue("AfterEOS", false);
                                    // Remote devices qualify with a nickname only; no nickname
                                    // profile is read for them.
                                    if (!string.IsNullOrEmpty(nickName)) {
                                        bool regionFlag = CheckRegionInfo(device);
                                        if (regionFlag) {
                                            if (IsConditionMeetForIWKey(device)) {
                                                deviceKey.SetValue("WarrantyNoCarepaq", "True");
                                                deviceKey.SetValue("CarepackExists", "False");
                                            }
                                            if (IsConditionMeetForPwKey(device)) {
                                                deviceKey.SetValue("ExtendWarrantyPw", "True");
                                                deviceKey.SetValue("CarepackExists", "False");
                                            }
                                        }
                                        if (IsConditionMeetForEOLKey(device)) {
                                            deviceKey.SetValue("AfterEOS", "True");
                                        }
                                    }
                                }
                                
                                //only set 'pCount' & 'ink_'+ color for printer
                                if (productType == "1") {
                                    ProductUsage.SetInkLevel(deviceName, deviceKey);
                                    ProductUsage.SetPaperCount(deviceName, deviceKey);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetKeysforDevices method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Returns true when the product and the user's country fall in the same region, which must
        /// be NA, EMEA or APJ; only notebooks and tablets are checked, and every other product type
        /// passes.
        /// </summary>
        private static bool CheckRegionInfo(UserDevice userDevice, bool isHostPc = false)
        {
            bool retFlag = false;

            string serialNumber = "";
            bool isRemote = false;
            string productType = "";

            if (!isHostPc) {
                serialNumber = userDevice.SerialNumber;
                isRemote = userDevice.IsRemote;
                // The stored ProductType must be an integer; it is mapped to a
                // Common.ProductTypeEnum name, and a non-numeric value makes int.Parse throw to
                // the caller.
                productType = Enum.ToObject(typeof(Common.ProductTypeEnum), int.Parse(userDevice.ProductType)).ToString().ToUpper();
            }
            else {
                // Get the product type for the host PC.
                productType = Common.GetProductTypeforHostPC().ToUpper();
            }

            // Only check notebooks and tablets, all other types always match			
            if (productType == "NOTEBOOK" || productType == "TABLET") {
                // Get region code in product number
                string[] regionCodeInfo_IwPw = GetRegionInfoForIwPw(isHostPc, serialNumber, isRemote);

                // The four slots hold the product's region code, the region of the user's country,
                // that country's region code list, and the region whose list contains the product
                // code; a failed lookup leaves them empty.
                string regionCodeInProduct = regionCodeInfo_IwPw[0].ToUpper();
                string regionNameForCountry = regionCodeInfo_IwPw[1].ToUpper();
                string regionCodesList = regionCodeInfo_IwPw[2].ToUpper();
                string regionNameForProduct = regionCodeInfo_IwPw[3].ToUpper();

                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("RegionCodeInProduct:" + regionCodeInProduct + "; RegionNameForCountry:" + regionNameForCountry + "; RegionCodesList:" + regionCodesList + "; regionNameForProduct:" + regionNameForProduct, DebugLog.IndentType.None);
                }
                // Country region EMEA with product region EMEA gives true; EMEA against NA, or any
                // empty slot, gives false.
                if ((regionNameForCountry == "NA" || regionNameForCountry == "EMEA" || regionNameForCountry == "APJ") && (regionNameForCountry == regionNameForProduct)) {
                    retFlag = true;
                }
            }
            else {
                retFlag = true;
            }
            return retFlag;
        }

        /// <summary>
        /// Probes three fixed recovery manager locations under the program-files path and returns
        /// true at the first that exists.
        /// </summary>
        private static bool CheckRecovery()
        {
            string programFilesPath = Common.GetProgramFilesPath();
            string recoveryMgrExePath1 = programFilesPath + @"\HP\HP Recovery Manager\rebecca.exe"; // Supports Win7
            string recoveryMgrExePath2 = programFilesPath + @"\MellaDor\HP Recovery Manager\rebecca.exe"; // Supports Win8
            string recoveryMgrExePath3 = programFilesPath + @"\MellaDor\Recovery\RecoveryMgr.exe"; // Supports Win10

            if (File.Exists(recoveryMgrExePath1)) {
                return true;
            }
            if (File.Exists(recoveryMgrExePath2)) {
                return true;
            }
            if (File.Exists(recoveryMgrExePath3)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes an explicit true or false, so the targeting value is present after every run in
        /// which the targeting key exists.
        /// </summary>
        private static void SetShowHPRecoveryKey()
        {
            try {
                using (RegistryKey targetingKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true)) {
                    if (targetingKey != null) {
                        // Check whether HP Recovery Manager exists.
                        if (CheckRecovery()) {
                            targetingKey.SetValue("ShowHPRecovery", true);
                        }
                        else {
                            targetingKey.SetValue("ShowHPRecovery", false);
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetShowHPRecoveryKey:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        //method to get countryCode in productNumber
        private static string[] GetRegionInfoForIwPw(bool ishostPC, string serialNumber = "", bool isRemote = false)
        {
            // The array always has four entries, empty by default, so callers can index it without
            // checks even when the lookup fails.
            string[] RegionInfo_IwPw = new string[4] { "", "", "", "" };
            try {
                string productRegion = string.Empty;
                string productNumber = string.Empty;

                //get productNumber
                if (ishostPC) {
                    // The host uses Common.GetProductNumber; a device reads ProductNumber from its
                    // subkey, under HKCU for remote devices and HKLM otherwise.
                    productNumber = Common.GetProductNumber();
                }
                else if (!string.IsNullOrEmpty(serialNumber)) {
                    RegistryKey deviceKey;
                    if (isRemote) {
                        deviceKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU + "\\" + serialNumber);
                    }
                    else {
                        deviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM + "\\" + serialNumber);
                    }

                    // Common.GetDeviceRegValue receives the key even when the subkey did not open;
                    // the key is closed afterwards only if it exists.
                    productNumber = Common.GetDeviceRegValue(deviceKey, "ProductNumber");
                    if (deviceKey != null) {
                        deviceKey.Close();
                    }
                }

                //get the RegionCode.
                if (!string.IsNullOrEmpty(productNumber)) {
                    // The region code is everything after the first "#", upper-cased:
                    // "1AB23CD#xyz" gives "XYZ". A product number without "#" leaves the region
                    // empty.
                    int loc = productNumber.IndexOf("#");
                    if (loc != -1) {
                        productRegion = productNumber.Substring(loc + 1, productNumber.Length - loc - 1).ToUpper();
                    }
                    else {
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("Error in " + "Method " + "GetRegionInfoForIwPw" + ":Can't get region code.", DebugLog.IndentType.None);
                        }
                    }
                }

                // In order to check the RegionCode for IW and PW.
                // If Regioncode is found
                if (string.IsNullOrEmpty(productRegion)) {
                    // Without a region code the country lookup is skipped and all four slots stay
                    // empty, so CheckRegionInfo fails for that notebook or tablet.
                    return RegionInfo_IwPw;
                }
                RegionInfo_IwPw[0] = productRegion;

                string productCountry = UserLocation.GetLocation();
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Country Code from GetLocation method:" + productCountry, DebugLog.IndentType.None);
                }

                XmlDocument regionXmlDoc = new XmlDocument();
                // The mapping comes from an embedded resource with one Country element per
                // country, each with Code, Region and RegionCodes children.
                regionXmlDoc.LoadXml(ProductConfig.Properties.Resources.RegionCodeMappings);

                // Load the mapping file to check the region name.
                XmlNodeList _infList = regionXmlDoc.SelectNodes("/RegionCodeMappings/Country");
                foreach (XmlNode item in _infList) {
                    // Slots 1 and 2 come from the element whose Code equals the user's country
                    // exactly; if several match, the last one wins.
                    if (item["Code"].InnerText == productCountry) {
                        RegionInfo_IwPw[1] = item["Region"].InnerText;
                        RegionInfo_IwPw[2] = item["RegionCodes"].InnerText;
                    }
                    // Slot 3 is the Region of an element whose RegionCodes text contains the
                    // product region as a substring; the last such element wins.
                    if (item["RegionCodes"].InnerText.Contains(productRegion)) {
                        RegionInfo_IwPw[3] = item["Region"].InnerText;
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in GetCountryCode:" + e.Message, DebugLog.IndentType.None);
                }
            }
            return RegionInfo_IwPw;
        }

        /// <summary>
        /// True when any argument is exactly "/firstboot" or "/noreport"; the comparison is
        /// case-sensitive, and null or empty arguments give false.
        /// </summary>
        private static bool CheckFirstBootORNoReport(string[] args)
        {
            bool firstBoot_NoReport = false;
            if (args != null && args.Length != 0) {
                foreach (var item in args) {
                    if (item == "/firstboot" || item == "/noreport") {
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("ProductConfig first Boot or called as instance task, not sending IIS report!", DebugLog.IndentType.None);
                        }
                        firstBoot_NoReport = true;
                        break;
                    }
                }
            }
            return firstBoot_NoReport;
        }

        private static bool UpdateLocation()
        {
            bool result = false;
            try {
                // Scan type "M" gives the device scan a timeout of 10; every other scan type gives
                // 120, which is set as the detection object's MaximumTimeOut.
                if (Common.GetScantype() == "M") {
                    result = PerformDeviceScanIfNeeded(10);
                }
                else {
                    result = PerformDeviceScanIfNeeded(120);
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in UpdateLocation method:" + e.Message, DebugLog.IndentType.None);
                }
            }

            return result;
        }

        /// <summary>
        /// Version 8 only: collects printer consumable data and then sets LEDMCompliant; every
        /// other major version does nothing here.
        /// </summary>
        private static void PostScanRoutine()
        {
            try {
                if (Common.GetHPSAMajorVersion == 8) {
                    int timeout = 10;
                    // One shared budget for all worker threads in the older path below, not ten
                    // seconds per thread.
                    TimeSpan maxWaitTime = TimeSpan.FromSeconds(timeout);

                    List<UserDevice> validDevices = GetValidPrinterInfo();
                    if (validDevices == null || validDevices.Count == 0) {
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("No valid printer found!", DebugLog.IndentType.None);
                        }

                        return;
                    }

                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("There is(are) " + validDevices.Count + " valid device(s).", DebugLog.IndentType.None);
                    }

                    Version idfVersion = new Version(FileVersionInfo.GetVersionInfo(ConstantPaths.Modules_Framework + "\\HP.SSF.Controllers.IdfClient.dll").ProductVersion);
                    if (idfVersion >= new Version("1.2.0.0")) {
                        foreach (UserDevice device in validDevices) {
                            ProcessLedmData(device);
                        }
                    }
                    else {
                        DateTime startTime = DateTime.UtcNow;
                        TimeSpan timeElapsed;

                        System.Threading.Thread[] pdThreads = new System.Threading.Thread[validDevices.Count];
                        int ij = 0;
                        foreach (UserDevice device in validDevices) {
                            // The file is saved in a folder named after the device's serial
                            // number; ProcessLedmData later reads the same device's file through
                            // ProductUsage.
                            var filePaths = new List<string> { ConstantPaths.Device_ProgramData + device.SerialNumber + "\\ConsumableConfigDyn.xml" };
                            // Each foreach iteration has its own device variable in current C#,
                            // and filePaths is declared inside the loop, so every thread captures
                            // its own printer and path list.
                            pdThreads[ij] = new System.Threading.Thread(() => RetrieveLEDMData(device, filePaths));
                            // Background threads do not keep the process alive, so a printer still
                            // being read when Main ends does not delay exit.
                            pdThreads[ij].IsBackground = true;
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("Starting thread " + ij.ToString() + " for printer :" + device.SerialNumber, DebugLog.IndentType.None);
                            }
                            pdThreads[ij].Start();
                            ij++;
                        }

                        for (int i = 0; i < ij; i++) {
                            // Spins, pumping window messages, until every thread has left the
                            // Unstarted state before the timed joins begin.
                            while ((pdThreads[i].ThreadState & System.Threading.ThreadState.Unstarted) == System.Threading.ThreadState.Unstarted) {
                                Application.DoEvents();
                            }
                        }

                        for (int i = 0; i < ij; i++) {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("State for thread b4 join " + i.ToString() + ": " + pdThreads[i].ThreadState.ToString(), DebugLog.IndentType.None);
                            }
                            // The remaining time shrinks with each join: if the first thread takes
                            // 7 seconds, the second gets 3, and once the budget is used up the
                            // remaining threads are not joined at all.
                            timeElapsed = DateTime.UtcNow - startTime;
                            TimeSpan remainingTime = maxWaitTime - timeElapsed;
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("Time remaining for thread " + i.ToString() + ": " + remainingTime.TotalSeconds.ToString(), DebugLog.IndentType.None);
                            }

                            if (remainingTime.TotalSeconds > 0) {
                                pdThreads[i].Join(remainingTime);
                            }
                        }
                    }
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Finish fuction SetMasl!", DebugLog.IndentType.None);
                    }
                    // LEDMCompliant is derived from the files the threads saved, so it runs after
                    // the joins; a thread still running can finish its file after this check.
                    SetLEDMCompliantKey();
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetMasl method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Copies the board ID into the ActiveCheck key under Common.GetCPSSPath, only for versions
        /// below 8.5 and only for a non-empty ID; the key is never created.
        /// </summary>
        private static void UpdateSysID(string sysID)
        {
            if (new Version(Common.GetHPSAVersion) >= new Version("8.5.0.0")) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("HPSA version is higher or equals to 8.5, won't update SysID under ActiveCheck", DebugLog.IndentType.None);
                }
                return;
            }
            if (string.IsNullOrEmpty(sysID)) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Error in UpdateSysID method: Can't get the correct SysID, won't update it under ActiveCheck", DebugLog.IndentType.None);
                }
                return;
            }

            string cpssPath = Common.GetCPSSPath();

            using (RegistryKey localActiveCheckKey = Registry.LocalMachine.OpenSubKey(cpssPath + "\\ActiveCheck", true)) {
                if (localActiveCheckKey != null) {
                    localActiveCheckKey.SetValue("SysID", sysID);
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Success to update SysID to " + sysID, DebugLog.IndentType.None);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Collects the printers eligible for consumable data: product line in validPLs, a
        /// non-empty Location not containing "USB" in any case, and a nickname or, for HKLM, a
        /// nickname profile. On an exception it returns the devices gathered so far.
        /// </summary>
        private static List<UserDevice> GetValidPrinterInfo()
        {
            List<UserDevice> validDevices = new List<UserDevice>();

            try {
                // Local printer
                using (RegistryKey localSessionKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM)) {
                    if (localSessionKey != null) {
                        foreach (var deviceName in localSessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = localSessionKey.OpenSubKey(deviceName)) {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string nickName = (string)deviceKey.GetValue("NickName", "");
                                string nickProfile = (string)deviceKey.GetValue("NickProfile", "");
                                string productLine = (string)deviceKey.GetValue("ProductLineCode", "");
                                string productNumber = (string)deviceKey.GetValue("ProductNumber", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");

                                bool validPrinter = false;

                                // productLine is upper-cased before the lookup, so stored codes
                                // match regardless of case.
                                if (validPLs.Contains(productLine.ToUpper()) && !string.IsNullOrEmpty(location) && !location.ToUpper().Contains("USB")) {
                                    if (!string.IsNullOrEmpty(nickName) || !string.IsNullOrEmpty(nickProfile)) {
                                        validPrinter = true;

                                        UserDevice device = new UserDevice();
                                        device.Location = location;
                                        device.ProductNumber = productNumber.ToUpper();
                                        device.ProductType = productType;
                                        device.IsRemote = false;
                                        device.SerialNumber = deviceName;

                                        validDevices.Add(device);
                                    }
                                }

                                if (DebugLog.IsDebug) {
                                    DebugLog.LogDebugMessage("Printer SerialNumber: " + deviceName + ";  Name: " + nickName + ";  Location: " + location + ";  PL:" + productLine + ";  ProductNumber:" + productNumber + ";  ProductType:" + productType + ";  IsQualified: " + validPrinter.ToString(), DebugLog.IndentType.None);
                                }
                            }
                        }
                    }
                }

                // Remote printer
                using (RegistryKey remoteSessionKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU)) {
                    if (remoteSessionKey != null) {
                        foreach (var deviceName in remoteSessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = remoteSessionKey.OpenSubKey(deviceName)) {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string nickName = (string)deviceKey.GetValue("NickName", "");
                                string productLine = (string)deviceKey.GetValue("ProductLineCode", "");
                                string productNumber = (string)deviceKey.GetValue("ProductNumber", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");

                                bool validPrinter = false;

                                // Remote devices qualify only with a nickname; no nickname profile
                                // is read for them.
                                if (validPLs.Contains(productLine.ToUpper()) && !string.IsNullOrEmpty(location) && !location.ToUpper().Contains("USB") && !string.IsNullOrEmpty(nickName)) {
                                    validPrinter = true;

                                    UserDevice device = new UserDevice();
                                    device.DeviceKey = deviceKey;
                                    device.Location = location;
                                    device.ProductNumber = productNumber.ToUpper();
                                    device.ProductType = productType;
                                    device.IsRemote = true;
                                    device.SerialNumber = deviceName;

                                    validDevices.Add(device);
                                }

                                if (DebugLog.IsDebug) {
                                    DebugLog.LogDebugMessage("Remote printer SerialNumber: " + deviceName + ";  Name: " + nickName + ";  Location: " + location + ";  PL:" + productLine + ";  ProductNumber:" + productNumber + ";  ProductType:" + productType + ";  IsQualified: " + validPrinter.ToString(), DebugLog.IndentType.None);
                                }
                            }
                        }
                    }
                }
                return validDevices;
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in GetValidPrinterInfo method:" + e.Message, DebugLog.IndentType.None);
                }
                return validDevices;
            }
        }

        /// <summary>
        /// Creates the LEDM source and I/O objects through DynamicInvoke for the device's Location,
        /// requests each file by name under /DevMgmt/, saves the returned XML at the given path and
        /// then reads the subscription flag from it; the elapsed time is logged whether or not this
        /// succeeds.
        /// </summary>
        private static void RetrieveLEDMData(UserDevice device, List<string> filePaths)
        {
            string dynamicAssemblyPath = ConstantPaths.Modules_Framework + "\\IdfSoftware.Harvesters.dll";
            string dynamicAssemblyPath2 = ConstantPaths.Modules_Framework + "\\IdfSoftware.Contracts.dll";
            string dynamicClassName = "IdfSoftware.Harvesters.UnifiedLedmIo";
            string dynamicClassName2 = "IdfSoftware.Contracts.UnifiedLedmSource";

            Stopwatch watch = new Stopwatch();
            watch.Start();

            try {
                object ledmSource = DynamicInvoke.Invoke(dynamicAssemblyPath2, dynamicClassName2, null, null, null, true, false);
                //Read all files and parse data from them.
                object[] parameters = new object[2] { ledmSource, device.Location };
                // The I/O object is constructed with the source object and the printer's Location
                // as arguments.
                object ledmio = DynamicInvoke.Invoke(dynamicAssemblyPath, dynamicClassName, null, parameters, null, false, false);

                if (filePaths.Count < 0) {
                    return;
                }

                foreach (var filePath in filePaths) {
                    //Delete existing files if any
                    if (Directory.Exists(filePath)) {
                        // A directory occupying the target file path is removed so the file can be
                        // written there.
                        Directory.Delete(filePath, true);
                    }

                    string FileName = Path.GetFileName(filePath);
                    // The request path is the file name under /DevMgmt/, so
                    // ConsumableConfigDyn.xml is requested as "/DevMgmt/ConsumableConfigDyn.xml";
                    // an empty reply leaves any earlier file in place and moves on.
                    string strData = (string)DynamicInvoke.Invoke(dynamicAssemblyPath, dynamicClassName, "GetLedmData", new string[] { "/DevMgmt/" + FileName }, ledmio, true, false);

                    if (string.IsNullOrEmpty(strData)) {
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("LEDM data -" + FileName + " not present for device " + device.SerialNumber, DebugLog.IndentType.None);
                        }
                        continue;
                    }

                    XmlDocument xdoc = new XmlDocument();
                    // Setting XmlResolver to null keeps LoadXml from fetching external resources
                    // named in the printer's reply.
                    xdoc.XmlResolver = null;
                    xdoc.LoadXml(strData);

                    //Create a directory for each printer
                    string TargetFolder = Path.GetDirectoryName(filePath);
                    if (!Directory.Exists(TargetFolder)) {
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("Create the destination folder:" + TargetFolder, DebugLog.IndentType.None);
                        }
                        Directory.CreateDirectory(TargetFolder);
                    }
                    // Saving re-serializes the parsed document, so only well-formed replies reach
                    // disk.
                    xdoc.Save(filePath);
                }

                // Processing and cleanup run only when nothing in the loop threw.
                ProcessLedmData(device);
                DynamicInvoke.Cleanup(dynamicAssemblyPath, dynamicClassName);
                DynamicInvoke.Cleanup(dynamicAssemblyPath2, dynamicClassName2);
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in RetrieveLEDMData for printer " + device.SerialNumber + "( " + device.Location + "):" + e.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug) {
                DebugLog.LogDebugMessage("Time taken for printer " + device.SerialNumber + "(" + device.Location + "): " + watch.Elapsed.TotalSeconds.ToString() + " seconds", DebugLog.IndentType.None);
            }
            watch.Stop();
        }

        /// <summary>
        /// Reads the device's saved dynamic consumable file and writes "Masl": "1" if any ink
        /// consumable reports IsSubscription "TRUE" in any case, otherwise "0", but only when at
        /// least one ink consumable carries the IsSubscription element at all.
        /// </summary>
        private static void ProcessLedmData(UserDevice device)
        {
            try {
                XmlNamespaceManager nm = null;
                XmlNodeList nodeList = ProductUsage.GetNodeListFromDynFile(device.SerialNumber, ref nm);

                if (nodeList != null) {
                    bool tempMasl = false;
                    string maslFlag = "0";
                    foreach (XmlNode node in nodeList) {
                        //check for Ink only 
                        if (node.SelectSingleNode("dd:ConsumableTypeEnum", nm).InnerText.ToLower().StartsWith("ink")) {
                            // Only consumables whose type text starts with "ink" count; a node
                            // without ConsumableTypeEnum throws into the catch and no value is
                            // written.
                            var maslVal = node.SelectSingleNode("dd:ConsumableLifeState/dd:IsSubscription", nm);
                            if (maslVal != null) {
                                tempMasl = true;
                                if (maslVal.InnerText.ToUpper() == "TRUE") {
                                    maslFlag = "1";
                                    // The loop stops at the first subscribed ink consumable
                                    // because the result can no longer change.
                                    break;
                                }
                            }
                        }
                    }
                    if (tempMasl) {
                        // IsRemote is passed so the value lands under HKCU or HKLM, matching where
                        // the device was found.
                        Common.OperateKeyForDevice(device.SerialNumber, "Masl", maslFlag, device.IsRemote, true);
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("masl flag for printer " + device.SerialNumber + "(" + device.Location + "): " + maslFlag, DebugLog.IndentType.None);
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in ProcessLedmData method for printer " + device.SerialNumber + "(" + device.Location + "): " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Scans only for versions from 8.0 up to but not including 8.3, and only when some HKLM
        /// device with a name of at most ten characters lacks a Location; returns true when at
        /// least one empty Location was filled in.
        /// </summary>
        private static bool PerformDeviceScanIfNeeded(int timeout)
        {
            bool isLocationUpdated = false;
            bool locationMissing = false;

            Version HPSAVersion = new Version(Common.GetHPSAVersion);
            if (HPSAVersion >= new Version("8.3") || HPSAVersion < new Version("8.0")) {
                return false;
            }

            RegistryKey LocalSessionKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM);
            try {
                if (LocalSessionKey != null) {
                    foreach (var deviceName in LocalSessionKey.GetSubKeyNames()) {
                        // Longer subkey names are ignored by this check, though detection below
                        // can still update them when a detected serial matches.
                        if (deviceName.Length > 10) {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("The SerialNumber for printer[" + deviceName + "] is more than 10 digit,ignore it.", DebugLog.IndentType.None);
                            }
                            continue;
                        }
                        using (RegistryKey deviceKey = LocalSessionKey.OpenSubKey(deviceName)) {
                            string location = (string)deviceKey.GetValue("Location", "");
                            if (string.IsNullOrEmpty(location)) {
                                locationMissing = true;
                                // One missing Location is enough to trigger the scan, so the loop
                                // stops there.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e1) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in checking for locationMissing:" + e1.Message, DebugLog.IndentType.None);
                }
            }

            if (locationMissing) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Location info missing, start devices scan!", DebugLog.IndentType.None);
                }

                string assemblyPath = ConstantPaths.Modules_Framework + "\\DetectionInterop.dll";
                string className = "DetectionInterop.DeviceDetectionClass";
                string className2 = "DetectionInterop.DeviceCollectionClass";
                string className3 = "DetectionInterop.DeviceClass";

                object ddc = null;
                object dcoll = null;

                try {
                    ddc = DynamicInvoke.Invoke(assemblyPath, className, null, null, null, false, false);

                    if (ddc != null) {
                        // SystemBios is turned off and printer enumeration, USB, SNMP, SLP, WSD
                        // and HTTP discovery are turned on before the synchronous detect, which is
                        // bounded by the timeout argument.
                        DynamicInvoke.Invoke(assemblyPath, className, "SystemBios", false, ddc, true, false);
                        DynamicInvoke.Invoke(assemblyPath, className, "EnumPrinter", true, ddc, true, false);
                        DynamicInvoke.Invoke(assemblyPath, className, "USB", true, ddc, true, false);
                        DynamicInvoke.Invoke(assemblyPath, className, "SNMP", true, ddc, true, false);
                        DynamicInvoke.Invoke(assemblyPath, className, "SLP", true, ddc, true, false);
                        DynamicInvoke.Invoke(assemblyPath, className, "WSD", true, ddc, true, false);
                        DynamicInvoke.Invoke(assemblyPath, className, "HTTP", true, ddc, true, false);
                        DynamicInvoke.Invoke(assemblyPath, className, "MaximumTimeOut", timeout, ddc, true, false);
                        dcoll = DynamicInvoke.Invoke(assemblyPath, className, "DetectSync", null, ddc, true, false);

                        // The collection is 1-based, so items are read from 1 to Count inclusive.
                        int total = (int)DynamicInvoke.Invoke(assemblyPath, className2, "Count", null, dcoll, true, false);
                        for (int i = 1; i <= total; i++) {
                            object device = DynamicInvoke.Invoke(assemblyPath, className2, "get_Item", i, dcoll, true, false);

                            if (device != null) {
                                string SerialNumber = (string)DynamicInvoke.Invoke(assemblyPath, className3, "SerialNumber", null, device, true, false);
                                string locationInfo = (string)DynamicInvoke.Invoke(assemblyPath, className3, "IpAddress", null, device, true, false);
                                try {
                                    // Only devices that already have an HKLM subkey are updated;
                                    // unknown serials are released and skipped.
                                    using (RegistryKey deviceKey = LocalSessionKey.OpenSubKey(SerialNumber, true)) {
                                        if (deviceKey == null) {
                                            DynamicInvoke.Cleanup(assemblyPath, className3);
                                            System.Runtime.InteropServices.Marshal.ReleaseComObject(device);
                                            continue;
                                        }
                                        string locationInfoFromReg = (string)deviceKey.GetValue("Location", "");
                                        // The detected address overwrites any stored Location;
                                        // isLocationUpdated becomes true only when the stored
                                        // value was empty.
                                        deviceKey.SetValue("Location", locationInfo);
                                        if (string.IsNullOrEmpty(locationInfoFromReg)) {
                                            isLocationUpdated = true;
                                        }
                                        if (DebugLog.IsDebug) {
                                            DebugLog.LogDebugMessage("Printer [" + SerialNumber + "]: Update location from " + locationInfoFromReg + "to:" + locationInfo, DebugLog.IndentType.None);
                                        }
                                    }
                                }
                                catch (Exception e1) {
                                    if (DebugLog.IsDebug) {
                                        DebugLog.LogDebugMessage("Exception when trying to set the location info:" + e1.Message, DebugLog.IndentType.None);
                                    }
                                }
                                DynamicInvoke.Cleanup(assemblyPath, className3);
                                // Each device object is released right after use so COM references
                                // do not pile up across the loop.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(device);
                            }
                        }
                    }
                }
                catch (Exception e) {
                    // Any failure during the scan reports false, even if some locations were
                    // already written.
                    isLocationUpdated = false;
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Exceptionin PerformDeviceScanIfNeeded method:" + e.Message, DebugLog.IndentType.None);
                    }
                }
                finally {
                    // The finally block releases the collection and detection objects whether the
                    // scan succeeded or not.
                    DynamicInvoke.Cleanup(assemblyPath, className2);
                    DynamicInvoke.Cleanup(assemblyPath, className);

                    if (dcoll != null) {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(dcoll);
                    }

                    if (ddc != null) {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(ddc);
                    }
                }
            }
            // Closed on every path, including when no scan was needed.
            if (LocalSessionKey != null) {
                LocalSessionKey.Close();
            }
            return isLocationUpdated;
        }

        /// <summary>
        /// Applies one SKU node to every device subkey under HKLM and then HKCU: keyName is deleted
        /// first and rewritten with keyValue only when the device's identifier equals one of the
        /// node's Id values.
        /// </summary>
        private static void SetSKUKeysForDevices(string IdType, XmlNode skuNode, string keyName, string keyValue)
        {
            try {
                try {
                    using (RegistryKey HKLMSessionKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM)) {
                        if (HKLMSessionKey != null) {
                            foreach (var deviceName in HKLMSessionKey.GetSubKeyNames()) {
                                // Deleting before the match means a device that no longer matches,
                                // or that the checks below skip, ends up without the value.
                                using (RegistryKey deviceKey = HKLMSessionKey.OpenSubKey(deviceName, true)) {
                                    // Firstly delete the keys
                                    deviceKey.DeleteValue(keyName, false);
                                    string sysIDorSKUFromSettings = "";

                                    // Currently there are only support SKU key in device key. 
                                    // So sOID/PTSOID/Other ...
                                    switch (IdType) {
                                        // sOID matches against ProductSeriesOid; a device without
                                        // one is skipped after losing the value.
                                        case "sOID":
                                            sysIDorSKUFromSettings = (string)deviceKey.GetValue("ProductSeriesOid", "");

                                            if (string.IsNullOrEmpty(sysIDorSKUFromSettings)) {
                                                if (DebugLog.IsDebug) {
                                                    DebugLog.LogDebugMessage("Device[" + deviceName + "] : Can't find reg key ProductSeriesOid, or its value is empty.", DebugLog.IndentType.None);
                                                }
                                                continue;
                                            }
                                            break;
                                        case "PTSOID":
                                            if (Common.GetHPSAMajorVersion <= 8) {
                                                string launcherFilePath = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
                                                Version hpsaVersion = new Version(FileVersionInfo.GetVersionInfo(launcherFilePath).ProductVersion);
                                                if (hpsaVersion < new Version("8.0.2.0")) {
                                                    if (DebugLog.IsDebug) {
                                                        DebugLog.LogDebugMessage("The version of HPSALauncher is lower than 8.0.2.0. Not create troubleshooter key.", DebugLog.IndentType.None);
                                                    }
                                                    continue;
                                                }
                                            }

                                            sysIDorSKUFromSettings = (string)deviceKey.GetValue("ProductSeriesOid", "");
                                            string productType = (string)deviceKey.GetValue("ProductType", "1");
                                            // PTSOID applies only to printers, product type "1",
                                            // that have a ProductSeriesOid.
                                            if (string.IsNullOrEmpty(sysIDorSKUFromSettings) || productType != "1") {
                                                if (DebugLog.IsDebug) {
                                                    DebugLog.LogDebugMessage("Device[" + deviceName + "] : Can't find reg key ProductSeriesOid, or its value is empty, or not printer.", DebugLog.IndentType.None);
                                                }
                                                continue;
                                            }
                                            break;
                                        default:
                                            // Any other IdType names a value on the device subkey
                                            // itself, whose text is the identifier to match.
                                            sysIDorSKUFromSettings = (string)deviceKey.GetValue(IdType, "");
                                            if (string.IsNullOrEmpty(sysIDorSKUFromSettings)) {
                                                if (DebugLog.IsDebug) {
                                                    DebugLog.LogDebugMessage("Device[" + deviceName + "] : Can't find reg key " + IdType + ", or its value is empty, or not printer.", DebugLog.IndentType.None);
                                                }
                                                continue;
                                            }
                                            break;
                                    }

                                    // The identifier is matched exactly against the node's Id
                                    // texts through an XPath predicate.
                                    XmlNode keyNode = skuNode.SelectSingleNode("Id[.='" + sysIDorSKUFromSettings + "']");
                                    if (keyNode != null) {
                                        deviceKey.SetValue(keyName, keyValue);
                                        if (DebugLog.IsDebug) {
                                            DebugLog.LogDebugMessage("Device[" + deviceName + "] : Successfully create SKU key - " + keyName + " = " + keyValue, DebugLog.IndentType.None);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The HKCU pass repeats the HKLM logic inside the same inner try, so an
                    // exception during the HKLM pass skips it.
                    using (RegistryKey HKCUSessionKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU)) {
                        if (HKCUSessionKey != null) {
                            foreach (var deviceName in HKCUSessionKey.GetSubKeyNames()) {
                                using (RegistryKey deviceKey = HKCUSessionKey.OpenSubKey(deviceName, true)) {
                                    // Firstly delete the keys
                                    deviceKey.DeleteValue(keyName, false);
                                    string sysIDorSKUFromSettings = "";

                                    // Currently there are only support SKU key in device key. 
                                    // So sOID/PTSOID/Other ...
                                    switch (IdType) {
                                        case "sOID":
                                            sysIDorSKUFromSettings = (string)deviceKey.GetValue("ProductSeriesOid", "");

                                            if (string.IsNullOrEmpty(sysIDorSKUFromSettings)) {
                                                if (DebugLog.IsDebug) {
                                                    DebugLog.LogDebugMessage("Device[" + deviceName + "] : Can't find reg key ProductSeriesOid, or its value is empty.", DebugLog.IndentType.None);
                                                }
                                                continue;
                                            }
                                            break;
                                        case "PTSOID":
                                            if (Common.GetHPSAMajorVersion <= 8) {
                                                string launcherFilePath = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
                                                Version hpsaVersion = new Version(FileVersionInfo.GetVersionInfo(launcherFilePath).ProductVersion);
                                                if (hpsaVersion < new Version("8.0.2.0")) {
                                                    if (DebugLog.IsDebug) {
                                                        DebugLog.LogDebugMessage("The version of HPSALauncher is lower than 8.0.2.0. Not create troubleshooter key.", DebugLog.IndentType.None);
                                                    }
                                                    continue;
                                                }
                                            }

                                            sysIDorSKUFromSettings = (string)deviceKey.GetValue("ProductSeriesOid", "");
                                            string productType = (string)deviceKey.GetValue("ProductType", "1");
                                            if (string.IsNullOrEmpty(sysIDorSKUFromSettings) || productType != "1") {
                                                if (DebugLog.IsDebug) {
                                                    DebugLog.LogDebugMessage("Device[" + deviceName + "] : Can't find reg key ProductSeriesOid, or its value is empty, or not printer.", DebugLog.IndentType.None);
                                                }
                                                continue;
                                            }
                                            break;
                                        default:
                                            sysIDorSKUFromSettings = (string)deviceKey.GetValue(IdType, "");
                                            if (string.IsNullOrEmpty(sysIDorSKUFromSettings)) {
                                                if (DebugLog.IsDebug) {
                                                    DebugLog.LogDebugMessage("Device[" + deviceName + "] : Can't find reg key " + IdType + ", or its value is empty, or not printer.", DebugLog.IndentType.None);
                                                }
                                                continue;
                                            }
                                            break;
                                    }

                                    XmlNode keyNode = skuNode.SelectSingleNode("Id[.='" + sysIDorSKUFromSettings + "']");
                                    if (keyNode != null) {
                                        deviceKey.SetValue(keyName, keyValue);
                                        if (DebugLog.IsDebug) {
                                            DebugLog.LogDebugMessage("Device[" + deviceName + "] : Successfully create SKU key - " + keyName + " = " + keyValue, DebugLog.IndentType.None);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Exception when create SKU key:" + e.Message, DebugLog.IndentType.None);
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetSKUKeysForDevices:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Deletes HPSureHeal and sets it to "True" only when the product number is in
        /// ValidPNForHPSureHeal, the location is "US", the UI language is "en-US" and a fixed
        /// executable path does not exist.
        /// </summary>
        private static void SetHPSureHeal(RegistryKey targetingKey)
        {
            try {
                if (targetingKey != null) {
                    targetingKey.DeleteValue("HPSureHeal", false);
                    // The product number is upper-cased before the exact lookup.
                    if (ValidPNForHPSureHeal.Contains(Common.GetProductNumber().ToUpper()) &&
                       UserLocation.GetLocation() == "US" &&
                       Common.UILanguage == "en-US"
                       && !File.Exists("C:\\Program Files\\HP\\Proactive Intelligence\\capp.exe")) {
                        targetingKey.SetValue("HPSureHeal", "True");
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetHPSureHeal method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Applies from version 8.5 on machines that Common.IsHPMachine accepts: when the
        /// ObjectState key holds either of the two marker values, NoAV is set true and the
        /// antivirus flag false; otherwise the antivirus product is queried instead.
        /// </summary>
        private static void SetNoAVKey(RegistryKey targetingKey, RegistryKey devicesKey)
        {
            try {
                if (!Common.IsHPMachine || new Version(Common.GetHPSAVersion) < new Version("8.5.0.0")) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("HPSA version is lower than 8.5 or not HP machine, not create NoAV key.", DebugLog.IndentType.None);
                    }
                    return;
                }

                string hpsfRegPath = ConstantPaths.HPSF_HKLM + "\\ObjectState";
                RegistryKey mcAfeeNoAVKey = Registry.LocalMachine.OpenSubKey(hpsfRegPath);

                // A missing ObjectState key is treated like one holding neither marker.
                if (mcAfeeNoAVKey == null) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("ObjectState reg key not exists, no create NoAV key.", DebugLog.IndentType.None);
                    }
                    SetMcAfeeKeys(devicesKey);
                }
                else if (mcAfeeNoAVKey.GetValue("McAfeeNoAV_A") != null || mcAfeeNoAVKey.GetValue("McAfeeNoAV_B") != null) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("NoAV key created.", DebugLog.IndentType.None);
                    }
                    devicesKey.SetValue("NoAV", true);
                    devicesKey.SetValue("McAfee", false);
                }
                else {
                    SetMcAfeeKeys(devicesKey);
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetNoAVKey method: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Finds the first installed antivirus product whose name contains the searched text and
        /// records on the devices key whether it is active, plus a subscription date as yyyyMMdd;
        /// other products are only logged.
        /// </summary>
        private static void SetMcAfeeKeys(RegistryKey devicesKey)
        {
            try {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Begin SetMcAfeeKey", DebugLog.IndentType.None);
                }
                McAfeeAPI api = new McAfeeAPI();
                McAfeeAPI.AVProduct[] avProducts = api.GetAVProducts();
                if (avProducts != null) {
                    foreach (McAfeeAPI.AVProduct av in avProducts) {
                        if (av.Name.Contains("McAfee")) {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("one of the antivirus Product is McAfee", DebugLog.IndentType.None);
                            }

                            McAfeeAPI.McAfeeStatusInfo status = av.McAfeeStatus;
                            // A matching product without status information stops the search
                            // without writing anything.
                            if (status == null) {
                                break;
                            }

                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("McAfee status：" + status.IsActive.ToString() + "," + status.DaysLeft.ToString() + "," + status.DaysSinceExpiry.ToString(), DebugLog.IndentType.None);
                            }

                            if (status.IsActive) {
                                devicesKey.SetValue("McAfee", true);
                                int daysLeft = status.DaysLeft;
                                string dayValue = "";
                                // For an active product a negative DaysLeft writes the active flag
                                // but no date; DaysLeft 30 writes today plus 30 days.
                                if (daysLeft < 0) {
                                    break;
                                }

                                DateTime dtValue = DateTime.Today;
                                dtValue = dtValue.AddDays(daysLeft);
                                // Formatting with the en-US culture keeps the date in Gregorian
                                // digits whatever the user's culture.
                                dayValue = dtValue.ToString("yyyyMMdd", new CultureInfo("en-US"));
                                devicesKey.SetValue("McAfeeSub", dayValue);
                            }
                            else {
                                devicesKey.SetValue("McAfee", false);
                                int daysLeft = status.DaysLeft;
                                string dayValue = "";
                                // For an inactive product a date is written only when DaysLeft is
                                // exactly 0, and it is today minus DaysSinceExpiry: 10 days since
                                // expiry gives the date 10 days ago.
                                if (daysLeft != 0) {
                                    break;
                                }

                                int expireDays = status.DaysSinceExpiry;
                                DateTime dtValue = DateTime.Today;
                                dtValue = dtValue.AddDays(-expireDays);
                                dayValue = dtValue.ToString("yyyyMMdd", new CultureInfo("en-US"));
                                devicesKey.SetValue("McAfeeSub", dayValue);
                            }
                            // Only the first matching product is used.
                            break;
                        }
                        else {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("no antivirus Product is McAfee", DebugLog.IndentType.None);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetMcAfeeKeys method" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// From version 8, writes CarepackExists "True" to the device's key when the care pack end
        /// date is today or later; it never writes "False".
        /// </summary>
        private static void SetCarepackExistsKey(UserDevice device)
        {
            try {
                if (!Common.IsHPSA8OrLater) {
                    return;
                }

                _warranty.CleanData();
                _warranty.UserDevice = device;

                if (_warranty.CED != DateTime.MinValue && DateTime.Today <= _warranty.CED) {
                    if (_warranty.UserDevice.DeviceKey != null) {
                        _warranty.UserDevice.DeviceKey.SetValue("CarepackExists", "True");
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetCarepackExistsKey method" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Sets RetailerWarranty "True" when any of the device's comma-separated message codes
        /// appears in MsgCodes_RetailerWarranty; the first match ends the loop.
        /// </summary>
        private static void SetRetailerWarranty(UserDevice device)
        {
            try {
                _warranty.UserDevice = device;

                if (!string.IsNullOrEmpty(_warranty.MsgCodes)) {
                    string[] warrantyStaticCodes = _warranty.MsgCodes.Split(',');
                    for (int j = 0; j < warrantyStaticCodes.Length; j++) {
                        if (MsgCodes_RetailerWarranty.Contains(warrantyStaticCodes[j])) {
                            _warranty.UserDevice.DeviceKey.SetValue("RetailerWarranty", "True");
                            break;
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetRetailerWarranty method: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        private static void SetIE10AndHigherShowCtsSCKey()
        {
            try {
                if (Common.GetHPSAMajorVersion < 8) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Not set IE10AndHigher key when HPSA version lower than 8 .", DebugLog.IndentType.None);
                    }
                    return;
                }

                using (RegistryKey targetingKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true)) {
                    string ieVersion = Common.GetIEVersion();
                    // Common.GetIEVersion must return a parseable version string; otherwise the
                    // Version constructor throws into the catch and neither value is written.
                    if (new Version(ieVersion) >= new Version("10.0.0.0")) {
                        targetingKey.SetValue("IE10AndHigher", true);
                    }

                    if (new Version(Common.GetHPSAVersion) >= new Version("8.3.0.0")) {
                        targetingKey.SetValue("ShowCtsSC", true);
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetIE10AndHigherShowCtsSCKey method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Only ever writes true; the targeting key was cleared earlier in ApplyRegistryChanges, so
        /// absence means the tool was not found.
        /// </summary>
        private static void SetHpHwDiagKey(RegistryKey targetingKey)
        {
            try {
                if (IsExistHDWindiags()) {
                    targetingKey.SetValue("HpHwDiag", true);
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetHpHwDiagKey method:" + e.Message + e.StackTrace, DebugLog.IndentType.None);
                }
            }
        }

        private static bool IsExistHDWindiags()
        {
            if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0") || !Common.IsHPMachine || Common.GetOSMajorVersion() != "10") {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("INFO:HPSA version is lower than 8.4 or non-HP PC or OS is not Windows 10, not create HpHwDiag key.", DebugLog.IndentType.None);
                }
                return false;
            }

            bool backUpBoolValueForExistUwp = false;

            string launcherFilePath = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
            Version hpsaLauncherVersion = new Version(FileVersionInfo.GetVersionInfo(launcherFilePath).ProductVersion);
            // PingHP.GetConfigVersion must return a parseable version; otherwise the constructor
            // throws to the caller.
            Version configVersion = new Version(PingHP.GetConfigVersion());
            Version hpsaVersion = new Version(Common.GetHPSAVersion);

            //detect store app version

            if (hpsaLauncherVersion >= new Version("8.3.6.0") && hpsaVersion >= new Version("8.7.0.0") && configVersion >= new Version("8.0.8465.0")) {
                string subKeyPath = "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages";

                RegistryKey packagesKey = Registry.ClassesRoot.OpenSubKey(subKeyPath, true);
                if (packagesKey != null) {
                    // Package subkey names use underscores to separate name, version and further
                    // parts; only the first name with the searched prefix is examined, because
                    // every branch of the body ends the loop.
                    foreach (var packageName in packagesKey.GetSubKeyNames()) {
                        if (packageName.StartsWith("AD2F1837.HPPCHardwareDiagnosticsWindows")) {
                            string subKeyTmp = packageName.Substring(packageName.IndexOf("_") + 1);
                            Version appVersion = new Version(subKeyTmp.Substring(0, subKeyTmp.IndexOf("_")));

                            if (appVersion < new Version("1.5.6.0")) {
                                break;
                            }

                            string keyTmp = packageName + "\\HPPCHardwareDiagnosticsWindows" + "\\Capabilities\\URLAssociations";

                            // The URL association subkey must exist and hold a non-empty value
                            // under the name read below for the package to count.
                            RegistryKey subKeyTmp2 = packagesKey.OpenSubKey(keyTmp);
                            if (subKeyTmp2 == null) {
                                break;
                            }

                            string diagKeyTmp = (string)subKeyTmp2.GetValue("hpdiags", "");

                            if (string.IsNullOrEmpty(diagKeyTmp)) {
                                break;
                            }
                            backUpBoolValueForExistUwp = true;
                            break;
                        }
                    }
                }
            }

            // The shortcut check is evaluated whatever the package result was.
            return IsExistHDWExe() || backUpBoolValueForExistUwp;
        }

        /// <summary>
        /// Checks for the start-menu shortcut under Common.ProgramDataPath; the battery and disk
        /// test resolves the same shortcut's target to run the executable.
        /// </summary>
        private static bool IsExistHDWExe()
        {
            string subKeyPath = Common.ProgramDataPath() + "\\Microsoft\\Windows\\Start Menu\\Programs\\HP Help and Support\\HP PC Hardware Diagnostics Windows.lnk";
            return File.Exists(subKeyPath);
        }

        /// <summary>
        /// Sets LEDMCompliant true for each printer (type "1") with a Location whose device folder
        /// under Device_ProgramData holds at least one XML file other than a lone file whose name
        /// starts with "Specification"; it never writes false.
        /// </summary>
        private static void SetLEDMCompliantKey()
        {
            try {
                //check for LEDM files in the folder of each device - if yes, set value as true

                string ledmPath = ConstantPaths.Device_ProgramData;

                using (RegistryKey HKLMSessionKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM)) {
                    if (HKLMSessionKey != null) {
                        foreach (var deviceName in HKLMSessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = HKLMSessionKey.OpenSubKey(deviceName, true)) {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                if (productType == "1" && !string.IsNullOrEmpty(location)) {
                                    // The folder is ledmPath plus the subkey name with no
                                    // separator added, the same way PostScanRoutine builds the
                                    // path where files are saved.
                                    DirectoryInfo di = new DirectoryInfo(ledmPath + deviceName);
                                    if (di.Exists) {
                                        FileInfo[] fi = di.GetFiles("*.xml");
                                        // A folder with no XML file, or with a single XML file
                                        // named Specification..., does not count; two or more XML
                                        // files always count.
                                        if (fi.Length == 0) {
                                            continue;
                                        }
                                        else if (fi.Length == 1 && fi[0].Name.StartsWith("Specification")) {
                                            continue;
                                        }
                                        deviceKey.SetValue("LEDMCompliant", true);
                                    }
                                }
                            }
                        }
                    }
                }

                using (RegistryKey HKCUSessionKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU)) {
                    if (HKCUSessionKey != null) {
                        foreach (var deviceName in HKCUSessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = HKCUSessionKey.OpenSubKey(deviceName, true)) {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                if (productType == "1" && !string.IsNullOrEmpty(location)) {
                                    DirectoryInfo di = new DirectoryInfo(ledmPath + deviceName);
                                    if (di.Exists) {
                                        FileInfo[] fi = di.GetFiles("*.xml");
                                        if (fi.Length == 0) {
                                            continue;
                                        }
                                        else if (fi.Length == 1 && fi[0].Name.StartsWith("Specification")) {
                                            continue;
                                        }
                                        deviceKey.SetValue("LEDMCompliant", true);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetLEDMCompliantKey method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Sets MobilePrinting "True" for a printer whose product line is in
        /// Common.ValidPNForMobilePrinting and whose warranty started at most eight years ago.
        /// </summary>
        private static void SetMobilePrintingKey(UserDevice device)
        {
            try {
                _warranty.CleanData();
                _warranty.UserDevice = device;

                if (device.ProductType == "1" && _warranty.WSD != DateTime.MinValue) {
                    // WSD seven years ago puts WSD plus eight years one year ahead, so the value
                    // is set; WSD nine years ago does not.
                    if (DateTime.Today <= _warranty.WSD.AddYears(8)) {
                        if (Common.ValidPNForMobilePrinting.Contains(device.ProductLineCode)) {
                            device.DeviceKey.SetValue("MobilePrinting", "True");
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetMobilePrintingKey method: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Appends "field=value" pairs for every non-empty listed value to the key's existing
        /// Dynamic text, joined by commas. With no device it works on the host's devices key using
        /// the common and host lists and closes that key at the end; a device's key stays open for
        /// the caller to dispose.
        /// </summary>
        private static void SetDynamicKey(UserDevice device = null)
        {
            if (device == null) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Begin Set Dynamic Key for Host PC", DebugLog.IndentType.None);
                }
            }

            try {
                List<string> dynamicFields = DynamicFields_Common;

                if (device == null) {
                    device = new UserDevice();
                    device.DeviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                    // Union keeps the common fields first and drops duplicates, so the order of
                    // pairs stays the same between runs.
                    dynamicFields = dynamicFields.Union(DynamicFields_HostPC).ToList();
                }
                else {
                    dynamicFields = dynamicFields.Union(DynamicFields_Devices).ToList();
                }

                // Existing Dynamic text is kept and extended; the value was deleted earlier in the
                // run, by ApplyRegistryChanges for the host and by DeleteRegKeyForDevice for
                // devices.
                string dynamicValue = device.DeviceKey.GetValue("Dynamic", "").ToString();
                if (!string.IsNullOrEmpty(dynamicValue)) {
                    dynamicValue += ",";
                }

                foreach (string field in dynamicFields) {
                    string fieldValue = device.DeviceKey.GetValue(field, "").ToString();
                    if (!string.IsNullOrEmpty(fieldValue)) {
                        // BeforeEOS "True" and Bc1 "80" with no earlier text give
                        // "BeforeEOS=True,Bc1=80,", and the trailing comma is trimmed below.
                        dynamicValue += field + "=" + fieldValue + ",";
                    }
                }

                if (!string.IsNullOrEmpty(dynamicValue)) {
                    // When there is no earlier text and no listed value is set, Dynamic is not
                    // written.
                    if (dynamicValue.EndsWith(",")) {
                        dynamicValue = dynamicValue.Remove(dynamicValue.Length - 1, 1);
                    }
                    device.DeviceKey.SetValue("Dynamic", dynamicValue);
                }

                // Only the host's key was opened in this method, recognized by its empty serial
                // number.
                if (string.IsNullOrEmpty(device.SerialNumber)) {
                    if (device.DeviceKey != null) {
                        device.DeviceKey.Close();
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SetDynamicKey method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Replaces the host's battery values: deletes Bc1, Bc2, their dates and serials, then
        /// writes one numbered set per dictionary entry starting at 1, so two batteries give Bc1,
        /// Bc1Date, Battery1Sn and Bc2, Bc2Date, Battery2Sn.
        /// </summary>
        private static void SaveBatteryCheckValue(Dictionary<string, CapacityInfo> capacities)
        {
            try {
                if (capacities == null) {
                    return;
                }

                int n = 1;
                using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true)) {
                    if (deviceKey == null) {
                        return;
                    }

                    deviceKey.DeleteValue("Bc1", false);
                    deviceKey.DeleteValue("Bc1Date", false);
                    deviceKey.DeleteValue("Bc2", false);
                    deviceKey.DeleteValue("Bc2Date", false);
                    deviceKey.DeleteValue("Battery1Sn", false);
                    deviceKey.DeleteValue("Battery2Sn", false);

                    foreach (KeyValuePair<string, CapacityInfo> capacityItem in capacities) {
                        deviceKey.SetValue("Bc" + n, capacityItem.Value.Capacity);
                        // The date is today in yyyyMMdd form, formatted with the en-US culture.
                        deviceKey.SetValue("Bc" + n + "Date", DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US")));
                        deviceKey.SetValue("Battery" + n + "Sn", capacityItem.Value.SerialNumber);
                        n++;
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in SaveBatteryCheckValue method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Loads the battery helper library from one of two shared folders, queries batteries 0 and
        /// 1, and returns a dictionary keyed by CTLabel holding capacity percent and serial;
        /// returns null when the library is missing or an exception escapes.
        /// </summary>
        private static Dictionary<string, CapacityInfo> GetBatteryCapacity()
        {
            try {
                bool isBatteryDllExist = true;

                string programFilesPath = Common.GetProgramFilesPath();
                string net45Path = "";
                // The Net4.5 subfolder is used under Common.IsHPSA8OrLater.
                if (Common.IsHPSA8OrLater) {
                    net45Path = @"\Net4.5";
                }


                if (File.Exists(programFilesPath + "\\HP\\Shared" + net45Path + "\\Interop.hputilsLib.dll")) {
                    programFilesPath = programFilesPath + "\\HP\\Shared" + net45Path + "\\Interop.hputilsLib.dll";
                }
                else if (File.Exists(programFilesPath + "\\MellaDor\\Shared" + net45Path + "\\Interop.hputilsLib.dll")) {
                    programFilesPath = programFilesPath + "\\MellaDor\\Shared" + net45Path + "\\Interop.hputilsLib.dll";
                }
                else {
                    isBatteryDllExist = false;
                }

                if (isBatteryDllExist) {
                    Dictionary<string, CapacityInfo> batteryDeviceDic = new Dictionary<string, CapacityInfo>();

                    // Exactly two battery slots, indices 0 and 1, are queried.
                    for (byte i = 0; i < 2; i++) {
                        object obj = DynamicInvoke.Invoke(programFilesPath, "hputilsLib.CaslCommandClass", "Execute", new object[] { "Battery.Info", i, new object() }, null, true, false);

                        bool IsParse = false;
                        XmlDocument xmlObj = new XmlDocument();

                        try {
                            // The XML reply is read from the third element of the second entry in
                            // DynamicInvoke.LastParameterSet after the Execute call; text that
                            // does not start with an XML declaration is logged and that slot is
                            // skipped.
                            object obj1 = ((object[])DynamicInvoke.LastParameterSet[1])[2];

                            //attention: return unknown info when execute command with null battery.
                            if (!obj1.ToString().StartsWith("<?xml")) {
                                DebugLog.LogDebugMessage("Error: Battery " + (i + 1) + " no data.", DebugLog.IndentType.None);
                                continue;
                            }

                            xmlObj.LoadXml(obj1.ToString());
                            IsParse = true;
                        }
                        catch (Exception e2) {
                            DebugLog.LogDebugMessage("Exception:" + e2.Message, DebugLog.IndentType.None);
                        }

                        if (IsParse) {
                            string DesignCapacity = xmlObj.GetElementsByTagName("DesignCapacity")[0].InnerText;
                            string LastFullChargeCapacity = xmlObj.GetElementsByTagName("LastFullChargeCapacity")[0].InnerText;
                            string ctlabel = xmlObj.GetElementsByTagName("CTLabel")[0].InnerText;
                            // Capacity percent is last full charge times 100 divided by design
                            // capacity with integer division, so 4150 and 5000 give 83. A value
                            // above 32767 overflows Convert.ToInt16 and a design capacity of 0
                            // divides by zero; both throw to the outer catch and the method
                            // returns null.
                            int intCapacity = Convert.ToInt16(LastFullChargeCapacity) * 100 / Convert.ToInt16(DesignCapacity);
                            string serialnumber = xmlObj.GetElementsByTagName("SerialNumber")[0].InnerText;
                            DebugLog.LogDebugMessage("Battery" + (i + 1) + " : " + ctlabel + "," + intCapacity + "%," + serialnumber, DebugLog.IndentType.None);

                            // Dictionary.Add throws on a repeated CTLabel, which also reaches the
                            // outer catch and yields null.
                            batteryDeviceDic.Add(ctlabel, new CapacityInfo() { Capacity = intCapacity.ToString(), SerialNumber = serialnumber });
                        }
                    }

                    return batteryDeviceDic;
                }
                else {
                    DebugLog.LogDebugMessage("Related dll file not exists!", DebugLog.IndentType.None);
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in GetBatteryCapacity method: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs only under "/noreport", with a signed-in user profile and a scan type other than
        /// "M"; it then runs the battery check and, when the diagnostics tool exists, the short
        /// disk test, waits up to ten minutes for each, and parses the results.
        /// </summary>
        private static void RunBatteryAndHDDTestSilently(string[] args, bool isNeedRunBatteryTest)
        {
            try {
                bool isCalledByConfigTask = false;
                // A null args array makes this foreach throw; the catch logs it and no test runs.
                foreach (var item in args) {
                    if (item == "/noreport") {
                        isCalledByConfigTask = true;
                    }
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("arg::" + item, DebugLog.IndentType.None);
                    }
                }

                //Check whether the called is called by ConfigTask
                if (!isCalledByConfigTask) {
                    return;
                }

                //user sign in check
                if (!IsUserSignIn()) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("user is not signed in so not run battery and hdd test", DebugLog.IndentType.None);
                    }
                    return;
                }

                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Begin Run Battery and Hdd Test", DebugLog.IndentType.None);
                }

                string scanType = Common.GetScantype();

                // Evaluated before the scan-type check, so the package lookup runs even when scan
                // type "M" returns next.
                bool isExistHDWindiags = IsExistHDWindiags();

                if (scanType == "M") {
                    return;
                }
                else {
                    DateTime time = System.DateTime.Now.ToUniversalTime();
                    // The start time is formatted in UTC with a nine-digit zero fraction and a Z
                    // suffix, the form the event-log query compares TimeCreated/@SystemTime
                    // against, so only records created after the tests began are read.
                    string dateTime = string.Format("{0}-{1}-{2}T{3}:{4}:{5}.000000000Z", time.Year, time.Month.ToString("D2"), time.Day.ToString("D2"), time.Hour.ToString("D2"), time.Minute.ToString("D2"), time.Second.ToString("D2"));

                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("the running test time is:" + dateTime, DebugLog.IndentType.None);
                    }

                    if (isExistHDWindiags) {
                        if (IsExistHDWExe()) {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("begin run windiags exe version", DebugLog.IndentType.None);
                            }

                            string appPath = Common.ProgramDataPath() + @"\Microsoft\Windows\Start Menu\Programs\HP Help and Support\HP PC Hardware Diagnostics Windows.lnk";
                            string fileName = Common.GetShortcutTarget(appPath);

                            Version curWindiagVersion = new Version(Common.GetWindiagVersion(false));

                            if (curWindiagVersion >= new Version("1.5.6.0")) {
                                // 600000 milliseconds is ten minutes; Wait returns false at the
                                // timeout without stopping the started process, and the disk test
                                // and parsing are then skipped.
                                int timeWaitToExecute = 600000;

                                bool batteryTestFlag = Task.Run(() => {
                                    if (isNeedRunBatteryTest) {
                                        string batteryCheckExeFile = Common.GetProgramFilesPath() + @"\MellaDor\HP Support Framework\Resources\HPBatteryCheck\HPBC.exe";

                                        if (File.Exists(batteryCheckExeFile)) {
                                            RunTestWithArguments("/s", batteryCheckExeFile);
                                        }
                                    }
                                }).Wait(timeWaitToExecute);

                                if (batteryTestFlag) {
                                    if (DebugLog.IsDebug) {
                                        DebugLog.LogDebugMessage("run battery check::BatteryTest is finished", DebugLog.IndentType.None);
                                    }

                                    // A two-second pause separates the end of the battery check
                                    // from the start of the disk test.
                                    System.Threading.Thread.Sleep(2000);

                                    bool hddTestFlag = Task.Run(() => {
                                        RunTestWithArguments("-shortdst", fileName);
                                    }).Wait(timeWaitToExecute);

                                    if (hddTestFlag) {
                                        if (DebugLog.IsDebug) {
                                            DebugLog.LogDebugMessage("run windiags exe version::HDDTest is finished", DebugLog.IndentType.None);
                                        }
                                        // The true argument tells the parser that new disk results
                                        // exist for the merge.
                                        ParseCeementLogForTest(dateTime, true);
                                    }
                                }
                            }
                        }
                        else {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("begin run windiags uwp version", DebugLog.IndentType.None);
                            }
                            int timeWaitToExecute = 600000;
                            bool batteryTestFlag = Task.Run(() => {
                                if (isNeedRunBatteryTest) {
                                    string batteryCheckExeFile = Common.GetProgramFilesPath() + @"\MellaDor\HP Support Framework\Resources\HPBatteryCheck\HPBC.exe";

                                    if (File.Exists(batteryCheckExeFile)) {
                                        RunTestWithArguments("/s", batteryCheckExeFile);
                                    }
                                }
                            }).Wait(timeWaitToExecute);

                            if (batteryTestFlag) {
                                if (DebugLog.IsDebug) {
                                    DebugLog.LogDebugMessage("run windiags uwp version::BatteryTest is finished", DebugLog.IndentType.None);
                                }

                                System.Threading.Thread.Sleep(2000);

                                bool hddTestFlag = Task.Run(() => {
                                    // For the installed app package the disk test is started by
                                    // launching its URI through the shell, with no arguments.
                                    RunTestWithArguments("", "hpdiags://shortdst", true);
                                }).Wait(timeWaitToExecute);

                                if (hddTestFlag) {
                                    if (DebugLog.IsDebug) {
                                        DebugLog.LogDebugMessage("run windiags uwp version::HDDTest is finished", DebugLog.IndentType.None);
                                    }
                                    ParseCeementLogForTest(dateTime, true);
                                }
                            }
                        }

                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("End Run Battery and Hdd Test", DebugLog.IndentType.None);
                        }
                    }
                    else {
                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage("only run HPBC without windiag installed", DebugLog.IndentType.None);
                        }

                        // Without the diagnostics tool only the battery check runs; parsing with
                        // false carries the stored storage events over unchanged.
                        int timeWaitToExecute = 600000;
                        bool batteryTestFlag = Task.Run(() => {
                            if (isNeedRunBatteryTest) {
                                string batteryCheckExeFile = Common.GetProgramFilesPath() + @"\MellaDor\HP Support Framework\Resources\HPBatteryCheck\HPBC.exe";

                                if (File.Exists(batteryCheckExeFile)) {
                                    RunTestWithArguments("/s", batteryCheckExeFile);
                                }
                            }

                        }).Wait(timeWaitToExecute);

                        if (batteryTestFlag) {
                            ParseCeementLogForTest(dateTime, false);
                        }
                    }
                }
            }

            catch (Exception e1) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in RunBatteryAndHDDTestSilently:" + e1.Message + e1.StackTrace + e1.Source, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Starts the program or URI hidden and blocks until it exits; the caller's Task.Wait
        /// timeout bounds only how long the caller waits, not the process.
        /// </summary>
        private static void RunTestWithArguments(string argu, string fileName, bool isUWP = false)
        {

            Process progress = new Process();
            progress.StartInfo.FileName = fileName;
            if (isUWP) {
                // UseShellExecute lets the shell resolve a URI such as the one passed for the disk
                // test; arguments are not set in that mode.
                progress.StartInfo.UseShellExecute = true;
            }
            else {
                progress.StartInfo.Arguments = argu;
            }
            progress.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            progress.Start();
            progress.WaitForExit();
            progress.Close();
        }

        /// <summary>
        /// Treats the user as signed in when Profile.json exists in the app's profile folder under
        /// the running user's local application data.
        /// </summary>
        private static bool IsUserSignIn()
        {
            bool isUserSignIn = false;
            string appDataLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\MellaDor\HP Support Framework\Profile\";
            if (Directory.Exists(appDataLocalPath)) {
                string appProfilePath = appDataLocalPath + @"Profile.json";
                if (File.Exists(appProfilePath)) {
                    isUserSignIn = true;
                }
            }
            return isUserSignIn;
        }

        /// <summary>
        /// Merges fresh battery and disk results with the events stored in the devices key's
        /// "Events" value and writes the combined list back as JSON; battery results come from the
        /// battery check's XML log, disk results from event-log records created after dateTime.
        /// </summary>
        private static void ParseCeementLogForTest(string dateTime, bool isWindiagInstalled)
        {
            try {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Enter the ParseCeementLog method", DebugLog.IndentType.None);
                }

                IList<Event> Events = new List<Event>();
                string eventlogDomain = "HP Diagnostics";
                //get the ceementLog Which event id is 134 and time is after the running test
                string QueryCondition = "*[System/Provider/@Name=\"CEEment\"] and *[System/EventID=\"134\"] and *[System/TimeCreated/@SystemTime >='" + dateTime + "']";
                // Selects records from the named provider with event ID 134 whose creation time is
                // at or after the test start.
                var ceementRecords = EventRecords.GetEventRecords(eventlogDomain, QueryCondition);

                int ceementLogCount = ceementRecords.Count();
                if (ceementLogCount >= 0) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage($"the event records count is {ceementLogCount}", DebugLog.IndentType.None);
                    }

                    int HDDCount = 0;

                    IList<Dictionary<string, string>> BatteryAttributesList = new List<Dictionary<string, string>>();

                    IList<Dictionary<string, string>> HddAttributesList = new List<Dictionary<string, string>>();

                    //collect the disk results from the event records
                    foreach (EventRecord record in ceementRecords) {
                        Dictionary<string, string> recordAttributes = EventRecords.GetCEEmentAttributes(record);
                        // Only records carrying a "d5" attribute count as disk results.
                        if (recordAttributes.Keys.Contains("d5")) {
                            HDDCount++;
                            HddAttributesList.Add(recordAttributes);
                            // A disk record with d5 equal to "52" ends parsing immediately, before
                            // anything is written, so the stored Events value stays as it was.
                            if (recordAttributes["d5"] == "52") {
                                if (DebugLog.IsDebug) {
                                    DebugLog.LogDebugMessage("hdd test cancel not run test", DebugLog.IndentType.None);
                                }
                                return;
                            }
                        }
                    }

                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage($"diskCount is:{HDDCount}", DebugLog.IndentType.None);
                    }

                    //query the battery check log
                    string bcrLogPath = Common.ProgramDataPath() + @"\MellaDor\HP Support Framework\Logs\Application\BatteryCheck\BCROut.xml";
                    BatteryAttributesList = EventRecords.GetBCROutAttributes(bcrLogPath);

                    RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);

                    if (localDevicesKey != null) {
                        // SimulateEvent "True" replaces both result lists with simulated
                        // attributes, so the merge can be exercised without running the tools.
                        String simulateFlag = (String)localDevicesKey.GetValue("SimulateEvent", "");
                        //used to simulate the event test;
                        if (simulateFlag == "True") {
                            HddAttributesList = EventRecords.GetSimulateCEEmentAttributes(false);
                            BatteryAttributesList = EventRecords.GetSimulateCEEmentAttributes(true);
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage($"enter into the simulate mode,hddcount is:{HddAttributesList.Count},batterycount is:{BatteryAttributesList.Count}", DebugLog.IndentType.None);
                            }
                        }

                        //first get all previously stored events
                        string previousEvents = (String)localDevicesKey.GetValue("Events", "");
                        // Previously stored events are the baseline; most branches below carry
                        // them forward when the current run has no fresher result for that slot.
                        IList<Event> previousAllEventsList = GetPreviousEvents(previousEvents);
                        bool batteryHealthError = false;
                        // Counts batteries whose FailureID is not "OK"; when it is 2, both slots
                        // have new failing results and no previous entries are carried forward.
                        int failureBatteryCount = BatteryAttributesList.Where(attribute => attribute["FailureID"] != "OK").Count();
                        foreach (var batteryAttributes in BatteryAttributesList) {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("begin parse the batteryAttributes", DebugLog.IndentType.None);
                            }
                            String category = "Battery.Health";
                            DateTime batteryTime = DateTime.Now.ToUniversalTime();
                            String eventDate = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", batteryTime.Year, batteryTime.Month.ToString("D2"), batteryTime.Day.ToString("D2"), batteryTime.Hour.ToString("D2"), batteryTime.Minute.ToString("D2"), batteryTime.Second.ToString("D2"));
                            String failureId = batteryAttributes["FailureID"];
                            // ResultCode is hexadecimal with an "h" suffix, so "41h" becomes 65.
                            int resultCode = Convert.ToInt32(batteryAttributes["ResultCode"].Replace("h", ""), 16);
                            bool hasBatteryHealthLogCreatedByHPPC = previousAllEventsList.Where(e => e.Category == "Battery.Health").Count() > 0;

                            //filter those events which ResultCode is 0~4
                            if (!(resultCode >= 0 && resultCode <= 4)) {
                                // Codes 0 through 4 produce no event here; any other code marks a
                                // battery error for this run.
                                batteryHealthError = true;
                                string errorId = null;
                                string instanceStr = batteryAttributes["instance"];
                                // ErrorId is null for codes 32 to 36 and 48 to 52, "601" for slot
                                // 0 or "602" for slot 1 when the code lies in 64 to 66, 68 to 73
                                // or 112 to 116, and null for every other code; code 65 in slot 0
                                // gives "601".
                                if (resultCode >= 32 && resultCode <= 36
                                   || resultCode >= 48 && resultCode <= 52) {
                                    errorId = null;
                                }
                                else if (resultCode >= 64 && resultCode <= 66
                                   || resultCode >= 68 && resultCode <= 73
                                   || resultCode >= 112 && resultCode <= 116) {
                                    errorId = instanceStr == "0" ? "601" : "602";
                                }
                                if (instanceStr == "0") {
                                    String value = Convert.ToInt32(batteryAttributes["ResultCode"].Replace("h", ""), 16).ToString();
                                    String componentSerialNumber = batteryAttributes["SerialNumber"];
                                    String index = "0";
                                    Events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = errorId, FailureId = failureId, ComponentSN = componentSerialNumber, Index = index });
                                    // When slot 0 failed and the two slots did not both fail,
                                    // stored slot-1 events are carried over; their error and
                                    // failure IDs become "0" if the current run shows slot 1 as
                                    // OK, and keep their stored values otherwise.
                                    if (hasBatteryHealthLogCreatedByHPPC  && (failureBatteryCount != 2)) {
                                        IList<Event> needSearchBatteryList = previousAllEventsList.Where(e => e.Category == "Battery.Health").ToList();
                                        foreach (var item in needSearchBatteryList) {
                                            string Index = item.Index;
                                            if (Index.Contains("1")) {
                                                //search the validate record.
                                                var haveValidRecord = BatteryAttributesList.Where(b => b["instance"] == "1" && b["FailureID"].Contains("OK")).Count() != 0;
                                                string errorIdB0 = "0";
                                                string failureIdB0 = "0";
                                                if (!haveValidRecord) {
                                                    errorIdB0 = item.ErrorId;
                                                    failureIdB0 = item.FailureId;
                                                }
                                                string categoryB0 = item.Category;
                                                string valueB0 = item.Value;
                                                string eventDateB0 = item.EventDate;
                                                string componentSerialNumberB0 = item.ComponentSN;
                                                Events.Add(new Event { Category = categoryB0, Value = valueB0, EventDate = eventDateB0, ErrorId = errorIdB0, FailureId = failureIdB0, ComponentSN = componentSerialNumberB0, Index = Index });
                                            }
                                        }
                                    }
                                }
                                else if (instanceStr == "1") {

                                    // Mirror of the slot-0 case: stored slot-0 events are carried
                                    // over first, then the failing slot-1 event is added.
                                    if (hasBatteryHealthLogCreatedByHPPC && (failureBatteryCount != 2)) {
                                        IList<Event> needSearchBatteryList = previousAllEventsList.Where(e => e.Category == "Battery.Health").ToList();
                                        foreach (var item in needSearchBatteryList) {
                                            string Index = item.Index;
                                            if (Index.Contains("0")) {
                                                var haveValidRecord = BatteryAttributesList.Where(b => b["instance"] == "0" && b["FailureID"].Contains("OK")).Count() != 0;
                                                string errorIdB0 = "0";
                                                string failureIdB0 = "0";
                                                if (!haveValidRecord) {
                                                    errorIdB0 = item.ErrorId;
                                                    failureIdB0 = item.FailureId;
                                                }
                                                string categoryB0 = item.Category;
                                                string valueB0 = item.Value;
                                                string eventDateB0 = item.EventDate;
                                                string componentSerialNumberB0 = item.ComponentSN;

                                                Events.Add(new Event { Category = categoryB0, Value = valueB0, EventDate = eventDateB0, ErrorId = errorIdB0, FailureId = failureIdB0, ComponentSN = componentSerialNumberB0, Index = Index });
                                            }
                                        }
                                    }

                                    String battery1Index = "1";
                                    String battery1Value = Convert.ToInt32(batteryAttributes["ResultCode"].Replace("h", ""), 16).ToString();
                                    String battery1Serial = batteryAttributes["SerialNumber"];
                                    Events.Add(new Event { Category = category, Value = battery1Value, EventDate = eventDate, ErrorId = errorId, FailureId = failureId, ComponentSN = battery1Serial, Index = battery1Index });
                                }
                            }
                        }
                        // With no battery error, each stored battery event is refreshed with the
                        // current serial, value and FailureID of the same slot and gets ErrorId
                        // "0"; when no battery events were stored, none are added.
                        if (!batteryHealthError) {
                            //if there is no battery error, refresh all previous battery events with the latest results
                            IList<Event> batteryList = previousAllEventsList.Where(e => e.Category == "Battery.Health").ToList();
                            int batteryCount = batteryList.Count();
                            string category = "Battery.Health";
                            DateTime batteryTime = DateTime.Now.ToUniversalTime();
                            string eventDate = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", batteryTime.Year, batteryTime.Month.ToString("D2"), batteryTime.Day.ToString("D2"), batteryTime.Hour.ToString("D2"), batteryTime.Minute.ToString("D2"), batteryTime.Second.ToString("D2"));
                            foreach (var item in batteryList) {
                                string value = item.Value;
                                string componentSerialNumber = item.ComponentSN;
                                string Index = item.Index;
                                string failureCode = string.Empty;
                                if (Index.Contains("0")) {
                                    var batteryAttributes = BatteryAttributesList.FirstOrDefault(b => b.Keys.Contains("instance") && b["instance"] == "0");
                                    if (batteryAttributes != null) {
                                        componentSerialNumber = batteryAttributes["SerialNumber"];
                                        int resultCode1 = Convert.ToInt32(batteryAttributes["ResultCode"].Replace("h", ""), 16);
                                        value = resultCode1.ToString();
                                        failureCode = batteryAttributes["FailureID"];
                                    }
                                }
                                else {
                                    var batteryAttributes = BatteryAttributesList.FirstOrDefault(b => b.Keys.Contains("instance") && b["instance"] == "1");
                                    if (batteryAttributes != null) {
                                        componentSerialNumber = batteryAttributes["SerialNumber"];
                                        int resultCode1 = Convert.ToInt32(batteryAttributes["ResultCode"].Replace("h", ""), 16);
                                        value = resultCode1.ToString();
                                        failureCode = batteryAttributes["FailureID"];
                                    }
                                }
                                Events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = "0", FailureId = failureCode, ComponentSN = componentSerialNumber, Index = Index });
                            }
                        }

                        // Without the diagnostics tool the stored storage events are appended
                        // unchanged, since this run produced no disk results to merge.
                        if (!isWindiagInstalled) {
                            IList<Event> tempStorageList = previousAllEventsList.Where(e => e.Category == "Storage.Health").ToList();
                            if (tempStorageList.Count != 0) {
                                //keep the previous storage events
                                List<Event> combineList = Events.ToList();
                                combineList.AddRange(tempStorageList);
                                Events = combineList;
                            }
                        }
                        else {
                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage("begin parse the hddAttributes", DebugLog.IndentType.None);
                            }

                            bool hasStorageHealthLogCreatedByHPPC = previousAllEventsList.Where(e => e.Category == "Storage.Health").Count() != 0;
                            bool isHDDErrorExist = false;
                            // A disk record counts as bad when it has a "z0" attribute; two bad
                            // disks mean both slots have fresh results and nothing is carried
                            // over.
                            int badHDDCount = HddAttributesList.Where(attribute => attribute.Keys.Contains("z0")).Count();

                            if (DebugLog.IsDebug) {
                                DebugLog.LogDebugMessage($"the bad hdd count is {badHDDCount}", DebugLog.IndentType.None);
                            }

                            foreach (var hddAttributes in HddAttributesList) {
                                String category = "Storage.Health";
                                // z0 supplies the failure code and e0 the error ID; z32 becomes
                                // the component serial, z31 the disk slot and z38 the value, each
                                // defaulting to "0" when its key is absent.
                                String failureCode = hddAttributes.Keys.Contains("z0") ? hddAttributes["z0"] : "0";
                                String errorId = hddAttributes.Keys.Contains("e0") ? hddAttributes["e0"] : "0";
                                DateTime hddTime = DateTime.Now.ToUniversalTime();
                                String eventDate = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", hddTime.Year, hddTime.Month.ToString("D2"), hddTime.Day.ToString("D2"), hddTime.Hour.ToString("D2"), hddTime.Minute.ToString("D2"), hddTime.Second.ToString("D2"));
                                String index = hddAttributes.Keys.Contains("z0") ? hddAttributes["z32"] : "0";
                                string curHddIndex = hddAttributes.Keys.Contains("z31") ? hddAttributes["z31"] : "0";

                                if (failureCode != "0") {
                                    if (DebugLog.IsDebug) {
                                        DebugLog.LogDebugMessage($"bad hdd is:{index}", DebugLog.IndentType.None);
                                    }

                                    isHDDErrorExist = true;

                                    // A failing disk in slot 0 is added first, and stored events
                                    // for slot 1 are then carried over.
                                    if (curHddIndex == "0") {
                                        string value = hddAttributes.Keys.Contains("z0") ? hddAttributes["z38"] : "0";
                                        Events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = errorId, FailureId = failureCode, ComponentSN = index, Index = curHddIndex });
                                        if (hasStorageHealthLogCreatedByHPPC
                                           && (badHDDCount != 2)
                                           ) {
                                            IList<Event> hddStorageList = previousAllEventsList.Where(e => e.Category == "Storage.Health").ToList();
                                            foreach (var item in hddStorageList) {
                                                string curIndex = item.Index;
                                                if (curIndex.Contains("1")) {
                                                    //search the validate record.
                                                    var haveValidHDDRecord = HddAttributesList.Where(
                                                        h => h.Keys.Contains("z31") && h["z31"] == "1").Count() == 0;
                                                    // A carried slot-1 event keeps its stored value,
                                                    // error and failure IDs when the current run has a
                                                    // slot-1 record, and gets "0" for all three when it
                                                    // has none.
                                                    string errorIdH0 = "0";
                                                    string failureIdH0 = "0";
                                                    string valueH0 = "0";
                                                    if (!haveValidHDDRecord) {
                                                        valueH0 = item.Value;
                                                        errorIdH0 = item.ErrorId;
                                                        failureIdH0 = item.FailureId;
                                                    }
                                                    string categoryH0 = item.Category;

                                                    string eventDateH0 = item.EventDate;
                                                    string componentSerialNumberH0 = item.ComponentSN;

                                                    Events.Add(new Event { Category = categoryH0, Value = valueH0, EventDate = eventDateH0, ErrorId = errorIdH0, FailureId = failureIdH0, ComponentSN = componentSerialNumberH0, Index = curIndex });
                                                }
                                            }
                                        }
                                    }
                                    else if (curHddIndex == "1") {

                                        // For a failing slot-1 disk, stored slot-0 events are
                                        // carried over first and the new slot-1 event is added
                                        // after them.
                                        if (hasStorageHealthLogCreatedByHPPC
                                           && (badHDDCount != 2)
                                           ) {
                                            IList<Event> hddStorageList = previousAllEventsList.Where(e => e.Category == "Storage.Health").ToList();
                                            foreach (var item in hddStorageList) {
                                                string curIndex = item.Index;
                                                if (curIndex.Contains("0")) {
                                                    //search the validate record.
                                                    var haveValidHDDRecord = HddAttributesList.Where(
                                                        h => h.Keys.Contains("z31") && h["z31"] == "0").Count() == 0;
                                                    string errorIdH0 = "0";
                                                    string failureIdH0 = "0";
                                                    string valueH0 = "0";
                                                    if (!haveValidHDDRecord) {
                                                        valueH0 = item.Value;
                                                        errorIdH0 = item.ErrorId;
                                                        failureIdH0 = item.FailureId;
                                                    }
                                                    string categoryH0 = item.Category;

                                                    string eventDateH0 = item.EventDate;
                                                    string componentSerialNumberH0 = item.ComponentSN;

                                                    Events.Add(new Event { Category = categoryH0, Value = valueH0, EventDate = eventDateH0, ErrorId = errorIdH0, FailureId = failureIdH0, ComponentSN = componentSerialNumberH0, Index = curIndex });
                                                }
                                            }
                                        }

                                        //add the bad hdd
                                        string value = hddAttributes.Keys.Contains("z0") ? hddAttributes["z38"] : "0";
                                        Events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = errorId, FailureId = failureCode, ComponentSN = index, Index = curHddIndex });
                                    }
                                }
                            }

                            //check whether exist HDD disk error
                            if (!isHDDErrorExist) {
                                // With no failing disk, each stored storage event is re-emitted
                                // with zero value, error and failure IDs, its stored date, and the
                                // serial number of the disk whose WMI Index equals the stored
                                // slot.
                                if (DebugLog.IsDebug) {
                                    DebugLog.LogDebugMessage("no error existed for hdd", DebugLog.IndentType.None);
                                }
                                string category = "Storage.Health";
                                string errorIdH0 = "0";
                                string failureIdH0 = "0";

                                IList<Event> hddStorageList = previousAllEventsList.Where(e => e.Category == "Storage.Health").ToList();
                                int hddCount = hddStorageList.Count();
                                string valueH0 = "0";
                                if (DebugLog.IsDebug) {
                                    DebugLog.LogDebugMessage("no error existed for hdd", DebugLog.IndentType.None);
                                }

                                try {
                                    foreach (var item in hddStorageList) {
                                        string componentSerialNumberH0 = string.Empty;
                                        string Index = item.Index;
                                        //search the WMI;
                                        System.Management.ManagementObjectSearcher wmiSearcher = new System.Management.ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_DiskDrive");
                                        // Win32_DiskDrive is queried once per stored event; a slot
                                        // with no matching Index yields an empty serial.
                                        System.Management.ManagementObjectCollection collection = wmiSearcher.Get();

                                        if (collection == null && DebugLog.IsDebug) {
                                            DebugLog.LogDebugMessage($"WMI objectCollection is null", DebugLog.IndentType.None);
                                        }

                                        foreach (var wmiItemObj in collection) {
                                            string curIndex = wmiItemObj["Index"].ToString().Trim();

                                            if (DebugLog.IsDebug) {
                                                DebugLog.LogDebugMessage($"WMI query Index:{curIndex}", DebugLog.IndentType.None);
                                            }

                                            if (curIndex == Index) {
                                                componentSerialNumberH0 = wmiItemObj["SerialNumber"].ToString().Trim();

                                                if (DebugLog.IsDebug) {
                                                    DebugLog.LogDebugMessage($"WMI query SN:{componentSerialNumberH0}", DebugLog.IndentType.None);
                                                }

                                                break;
                                            }
                                        }
                                        collection.Dispose();
                                        wmiSearcher.Dispose();

                                        //Add disk event
                                        string eventDateH0 = item.EventDate;

                                        Events.Add(new Event { Category = category, Value = valueH0, EventDate = eventDateH0, ErrorId = errorIdH0, FailureId = failureIdH0, ComponentSN = componentSerialNumberH0, Index = Index });
                                    }
                                }
                                catch (Exception e1) {
                                    if (DebugLog.IsDebug) {
                                        DebugLog.LogDebugMessage($"Exception in query wmi for storage:" + e1.Message + e1.StackTrace, DebugLog.IndentType.None);
                                    }
                                }
                            }

                        }


                        var finalEventsForReg = new BatteryHDDEvents();
                        finalEventsForReg.Events = Events;
                        // The whole list is serialized as one JSON document wrapped in
                        // BatteryHDDEvents.
                        string finalJsonEvents = SerializeUtil.Serialize(finalEventsForReg);

                        if (DebugLog.IsDebug) {
                            DebugLog.LogDebugMessage($"final event data is:{finalJsonEvents}", DebugLog.IndentType.None);
                        }
                        //only write the Events key when there are events.
                        if (Events.Count() != 0) {
                            // With no events the old value is left in place rather than
                            // overwritten. Commas are replaced by "^" because SetDynamicKey copies
                            // Events into the comma-separated Dynamic list; GetPreviousEvents
                            // reverses the replacement when reading.
                            finalJsonEvents = finalJsonEvents.Replace(",", "^");
                            localDevicesKey.SetValue("Events", finalJsonEvents);
                        }
                        localDevicesKey.Close();
                    }
                }

            }
            catch (Exception e1) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in ParseCeementLogForTest:" + e1.Message + e1.StackTrace, DebugLog.IndentType.None);
                }
            }

        }

        /// <summary>
        /// Reverses the "^" substitution made when Events was written and deserializes the JSON; an
        /// empty or missing value yields an empty list.
        /// </summary>
        private static IList<Event> GetPreviousEvents(string previousEvents)
        {
            IList<Event> eventsParse = new List<Event>();
            if (!string.IsNullOrEmpty(previousEvents)) {
                previousEvents = previousEvents.Replace("^", ",");
                BatteryHDDEvents previousBatteryAndHddEvents = SerializeUtil.Deserialize<BatteryHDDEvents>(previousEvents);
                eventsParse = previousBatteryAndHddEvents.Events;
            }
            return eventsParse;
        }

        /// <summary>
        /// Maintains BatteryHistory.json in the device data folder with one entry per CTLabel
        /// holding one capacity point per day: a later day appends a point, the same day overwrites
        /// the last point if the capacity changed, and an unseen label gets a new entry.
        /// </summary>
        private static void BuildBatteryHistory(Dictionary<string, CapacityInfo> batterycapacity)
        {
            try {
                string devicesPath = ConstantPaths.Device_ProgramData;
                string batteryHistoryPath = "BatteryHistory.json";
                BatteryHistory batteryHistoryData = new BatteryHistory();
                batteryHistoryData.Batteries = new List<BatteryInfo>();

                // Null capacities leave the history file untouched.
                if (batterycapacity == null) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("No battery data.", DebugLog.IndentType.None);
                    }
                    return;
                }

                if (!Directory.Exists(devicesPath)) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Devices folder no exist, create it.", DebugLog.IndentType.None);
                    }
                    Directory.CreateDirectory(devicesPath);
                }

                if (File.Exists(devicesPath + "\\" + batteryHistoryPath)) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Start to update the battery history.", DebugLog.IndentType.None);
                    }

                    string historyJson = File.ReadAllText(devicesPath + "\\" + batteryHistoryPath);

                    batteryHistoryData = SerializeUtil.Deserialize<BatteryHistory>(historyJson);
                    foreach (KeyValuePair<string, CapacityInfo> capacityItem in batterycapacity) {
                        int sameBatterycount = 0;
                        foreach (var battery in batteryHistoryData.Batteries) {
                            if (capacityItem.Key == battery.CTLabel) {
                                var lastCapacity = battery.ChargeCapacity.Last();
                                // Dates are stored as yyyyMMdd, so comparing them as integers
                                // follows calendar order; an entry with an empty ChargeCapacity
                                // list makes Last throw, and nothing is saved for this run.
                                int lastDate = Convert.ToInt32(lastCapacity.D);
                                int today = Convert.ToInt32(DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US")));

                                if (today > lastDate) {
                                    if (DebugLog.IsDebug) {
                                        DebugLog.LogDebugMessage("Add new history.", DebugLog.IndentType.None);
                                    }
                                    battery.ChargeCapacity.Add(new Capacity() { D = today.ToString(), C = capacityItem.Value.Capacity });
                                }
                                else if (today == lastDate) {
                                    if (capacityItem.Value.Capacity != lastCapacity.C) {
                                        if (DebugLog.IsDebug) {
                                            DebugLog.LogDebugMessage("Update the latest history with the new capacity.", DebugLog.IndentType.None);
                                        }
                                        lastCapacity.C = capacityItem.Value.Capacity;
                                    }
                                }
                            }
                            else {
                                sameBatterycount++;
                            }

                        }
                        // sameBatterycount counts history entries with a different label; when it
                        // reaches the entry count no entry matched, and a new one is created.
                        if (sameBatterycount >= batteryHistoryData.Batteries.Count) {
                            var batteryInfo = CreatNewBattery(capacityItem);
                            if (batteryInfo != null) {
                                batteryHistoryData.Batteries.Add(batteryInfo);
                            }
                        }
                    }
                }
                else {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Start to create new battery history.", DebugLog.IndentType.None);
                    }

                    foreach (KeyValuePair<string, CapacityInfo> capacityItem in batterycapacity) {
                        var batteryInfo = CreatNewBattery(capacityItem);
                        if (batteryInfo != null) {
                            batteryHistoryData.Batteries.Add(batteryInfo);
                        }
                    }
                }

                string jsonTextRet = SerializeUtil.Serialize(batteryHistoryData);
                // The whole file is rewritten on every successful run.
                File.WriteAllText(devicesPath + "\\" + batteryHistoryPath, jsonTextRet);
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in BuildBatteryHistory method: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Creates a history entry holding one capacity point dated today; returns null only if
        /// construction throws.
        /// </summary>
        private static BatteryInfo CreatNewBattery(KeyValuePair<string, CapacityInfo> capacityItem)
        {
            try {
                BatteryInfo newBattery = new BatteryInfo();
                Capacity batteryCapacity = new Capacity();

                batteryCapacity.D = DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US"));
                batteryCapacity.C = capacityItem.Value.Capacity;

                newBattery.ChargeCapacity = new List<Capacity>();
                newBattery.ChargeCapacity.Add(batteryCapacity);
                newBattery.CTLabel = capacityItem.Key;

                return newBattery;
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in CreatNewBattery method: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return null;
        }

        /// <summary>
        /// From version 8, clears previously computed values from every device subkey before they
        /// are recomputed. Printer subkeys (type "1") also lose usage and LEDM values; HKLM devices
        /// lose WarrantyNoCarepaq, ExtendWarrantyPw and AfterEOS too, while HKCU devices keep them
        /// until SetKeysforDevices decides.
        /// </summary>
        private static void DeleteRegKeyForDevice()
        {
            try {
                if (!Common.IsHPSA8OrLater) {
                    return;
                }

                using (RegistryKey HKLMSessionKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM)) {
                    if (HKLMSessionKey != null) {
                        foreach (var deviceName in HKLMSessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = HKLMSessionKey.OpenSubKey(deviceName, true)) {
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                if (productType == "1") {
                                    foreach (string key in KeysToDel_Printer) {
                                        deviceKey.DeleteValue(key, false);
                                    }
                                }
                                // KeysToDel_CommonLocal is added only for HKLM devices.
                                List<string> keysToDel = KeysToDel_Common.Union(KeysToDel_CommonLocal).ToList();
                                foreach (string key in keysToDel) {
                                    deviceKey.DeleteValue(key, false);
                                }
                            }
                        }
                    }
                }

                using (RegistryKey HKCUSessionKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU)) {
                    if (HKCUSessionKey != null) {
                        foreach (var deviceName in HKCUSessionKey.GetSubKeyNames()) {
                            using (RegistryKey deviceKey = HKCUSessionKey.OpenSubKey(deviceName, true)) {
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                if (productType == "1") {
                                    foreach (string key in KeysToDel_Printer) {
                                        deviceKey.DeleteValue(key, false);
                                    }
                                }
                                foreach (string key in KeysToDel_Common) {
                                    deviceKey.DeleteValue(key, false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in DeleteRegKeyForDevice method:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        //create Task to call ProductConfig
        public static void CreateTaskToCallProductConfig()
        {
            // Ensures the "Product Configurator" scheduled task exists and runs this program from
            // Resources_MainApp; a task whose ExePath matches is kept, one with a different path
            // is deleted and recreated.
            try {
                string taskName = "Product Configurator";
                string exePath = ConstantPaths.Resources_MainApp + "\\ProductConfig.exe";
                string taskDesc = "Sets targeting variables based on products configurations";

                Tasks tasks = new Tasks();
                if (tasks.DoesHPSATaskExist(taskName)) {
                    if (DebugLog.IsDebug) {
                        DebugLog.LogDebugMessage("Product Configurator task already exists.", DebugLog.IndentType.None);
                    }
                    if (tasks.ExePath == exePath) {
                        return;
                    }
                    else {
                        tasks.DeleteTask(taskName);
                    }
                }

                // "/noreport" is the argument every scheduled run receives, which makes those runs
                // execute the silent tests and skip the ping.
                tasks.CreateInstantTask(true, exePath, taskName, taskDesc, "/noreport");
            }
            catch (Exception e) {
                if (DebugLog.IsDebug) {
                    DebugLog.LogDebugMessage("Exception in CreateTaskToCallProductConfig:" + e.Message, DebugLog.IndentType.None);
                }
            }
        }
        #endregion main

        #region objects

        /// <summary>
        /// Passed by reference to PingHP.Ping and checked in Main before the service interface is
        /// closed.
        /// </summary>
        private static bool isChannelClosed = false;

        /// <summary>
        /// Computed once during type initialization; inserted after Software\ in the viewer and
        /// warranty-checker registry paths.
        /// </summary>
        private static string str64RegPath = Common.Set64BitPath();
        /// <summary>
        /// Shared by every warranty helper; each call resets it and assigns its device before
        /// reading dates, so only one device's data is loaded at a time.
        /// </summary>
        private static Warranty _warranty = new Warranty();

        //Valid product lines for printer data collection
        private static List<string> validPLs = new List<string>() {
            "2B","2N","2Q","3Y","4H","4L","4M",
            "5M","6J","6V","7S","7T","83","8A",
            "C2","DL","DU","K5","KV","LY","MA",
            "PQ","SB","T2"
        };

        /// <summary>
        /// Product numbers matched exactly after upper-casing in SetHPSureHeal.
        /// </summary>
        private static List<string> ValidPNForHPSureHeal = new List<string>(){"N5Y05UA#ABA","P1A95UA#ABA","L0T33UA#ABA","W2M88UA#ABA","N5Y90UA#ABA","K3Y84UA#ABA",
             "L0T32UA#ABA","K3Y85UA#ABA","N5Y09UA#ABA","J8X12UA#ABA","N5Y24UA#ABA","M1V66UA#ABA","K7W77UA#ABA","K3N16UA#ABA","M9Z89AA#ABA","D1E80UA#ABA",
                "J8A22UA#ABA","J9M35UA#ABA","G4B06AA#ABA","N5Y04UA#ABA","T6C50UA#ABA","M9Z92AA#ABA"};

        /// <summary>
        /// Message codes that block the IW and PW values, compared as exact strings.
        /// </summary>
        private static List<string> MsgCodes = new List<string>(){
            "-1", "1", "200", "201", "301", "302", "305", "319",
            "401", "403", "404", "405",
            "452", "453", "454", "455", "457", "458", "459",
            "500", "501", "503", "504", "505",
            "620", "621", "622", "623", "624", "625",
            "630", "631", "632", "633", "634", "635",
            "640", "641", "642", "643", "644", "645",
            "650", "651", "652", "653", "654", "655",
            "660", "661", "662", "663", "664", "665", "666",
            "670", "671", "672", "673",
            "682", "683",
        };

        /// <summary>
        /// Message codes that make SetRetailerWarranty write RetailerWarranty.
        /// </summary>
        private static List<string> MsgCodes_RetailerWarranty = new List<string>(){
            "452", "453", "454", "455", "457", "458", "459", "503"
        };
        /// <summary>
        /// Fields copied into Dynamic for both the host and devices, placed first in the list.
        /// </summary>
        private static List<string> DynamicFields_Common = new List<string>() {
            "BeforeEOS", "CarepackExists", "DeviceAfter90days", "DeviceUnderWarranty",
            "ProductAudience", "RetailerWarranty"
        };
        /// <summary>
        /// Host-only Dynamic fields, including the battery values and the Events JSON written by
        /// the test task.
        /// </summary>
        private static List<string> DynamicFields_HostPC = new List<string>() {
            "Bc1", "Bc2", "localUserGuide", "ShowEService", "Windows",
            "LoJackExists", "FusionCaps", "Disk1", "Disk2", "McAfee", "McAfeeSub", "Events"
        };
        /// <summary>
        /// Device-only Dynamic fields, mostly printer usage values.
        /// </summary>
        private static List<string> DynamicFields_Devices = new List<string>() {
            "LEDMCompliant", "MobilePrinting", "pCount", "ink_C", "ink_CMY", "ink_K",
            "ink_M", "ink_pK", "ink_Y", "toner_C", "toner_CMY", "toner_K", "toner_M", "toner_pK", "toner_Y"
        };

        /// <summary>
        /// Removed from every device subkey at startup.
        /// </summary>
        private static List<string> KeysToDel_Common = new List<string>() {
            "CarepackExists", "DeviceUnderWarranty", "DeviceAfter90days", "BeforeEOS", "RetailerWarranty",
            "Dynamic"
        };
        /// <summary>
        /// Removed only from HKLM device subkeys, since SetKeysforDevices handles these three
        /// itself for HKCU devices.
        /// </summary>
        private static List<string> KeysToDel_CommonLocal = new List<string>() {
            "WarrantyNoCarepaq", "ExtendWarrantyPw", "AfterEOS"
        };
        /// <summary>
        /// Removed only from printer subkeys, product type "1".
        /// </summary>
        private static List<string> KeysToDel_Printer = new List<string>() {
            "ACREnabled", "Masl", "LEDMCompliant", "MobilePrinting", "pCount", "ink_C", "ink_CMY", "ink_K",
            "ink_M", "ink_pK", "ink_Y", "toner_C", "toner_CMY", "toner_K", "toner_M", "toner_pK", "toner_Y"
        };

        #endregion objects
    } // end of internal static class Program
} // end of namespace ProdConfig
