/*
 * Works per printer serial number: reads consumable and page-count data from XML files under a
 * shared data folder, stores current readings as values on the printer's registry key, and appends
 * dated snapshots to a UsageHistory.json file beside them. SetInkLevel goes through
 * GetCartridgesWithStatus, which uses GetNodeListFromDynFile to load the consumables file and its
 * namespace table, then writes registry values and calls BuildInkLevelHistory. SetPaperCount
 * parses its own file and calls BuildPaperCountsHistory. Both history builders read, change and
 * rewrite the same JSON file, each touching only its own list, while GetInkLevel reads back the
 * registry values SetInkLevel wrote. Every method catches its own exceptions and logs them only in
 * debug mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Xml;

namespace ProductConfig
{
    class ProductUsage
    {
        /// <summary>
        /// Every file path is this prefix joined directly to the serial number, with no separator
        /// inserted between them.
        /// </summary>
        private static string mainFolder = ConstantPaths.Device_ProgramData;

        public static void SetInkLevel(string serialNumber, RegistryKey deviceKey)
        {
            try
            {
                // Ink
                List<InkToner> cartridgesDetail = GetCartridgesWithStatus(serialNumber);
                if (cartridgesDetail.Count > 0)
                {
                    List<Cartridge> InkCartridges = new List<Cartridge>();
                    foreach (InkToner inkToner in cartridgesDetail)
                    {
                        // Only the type "toner" changes the prefix; "ink" and "inkcartridge" are
                        // both stored under "ink".
                        string prefix = "ink";
                        if (inkToner.Type == "toner")
                            prefix = "toner";
                        // The value name is prefix_label and the data is state:level; for example,
                        // label K, state ok and level 45 are stored as ink_K = "ok:45". Values for
                        // cartridges missing from this reading are left as they were.
                        deviceKey.SetValue(prefix + "_" + inkToner.Cartridge.N, inkToner.Cartridge.S + ":" + inkToner.Cartridge.L);
                        InkCartridges.Add(inkToner.Cartridge);
                    }

                    // The history receives the same Cartridge objects just written to the
                    // registry; it is skipped entirely when no cartridge was found.
                    BuildInkLevelHistory(serialNumber, InkCartridges);
                }
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetInkLevel method:" + exp.Message);
            }
        }

        /// <summary>
        /// Builds a query-string style list from a fixed set of twelve value names; labels outside
        /// this set are not read back, though SetInkLevel may write them.
        /// </summary>
        public static string GetInkLevel(RegistryKey deviceKey)
        {
            string inkLevelString = "";
            try
            {
                // Ink and toner
                List<string> keyEntries = new List<string>() { "ink_C", "ink_CMY", "ink_K", "ink_M", "ink_pK", "ink_Y", "toner_C", "toner_CMY", "toner_K", "toner_M", "toner_pK", "toner_Y" };
                foreach (string keyEntry in keyEntries)
                {
                    // An absent value defaults to "" and is skipped.
                    string subStr = deviceKey.GetValue(keyEntry, "").ToString();
                    if (!String.IsNullOrEmpty(subStr))
                    {
                        int indexoffirsdelimeter = keyEntry.IndexOf("_");
                        // Everything after the first ':' is the level. Example: "ok:45" has ':' at
                        // 2, so Substring(3, 2) gives "45", and key ink_K adds "ink_k=45". With no
                        // ':', IndexOf gives -1 and the whole text is used.
                        int indexoflastdelimeter = subStr.IndexOf(":");
                        string colorName = keyEntry.Substring(indexoffirsdelimeter + 1, keyEntry.Length - indexoffirsdelimeter - 1);
                        string value = subStr.Substring(indexoflastdelimeter + 1, subStr.Length - indexoflastdelimeter - 1);
                        // Toner entries are also written with the ink_ prefix, so ink_K and
                        // toner_K both produce ink_k; every pair after the first is joined with
                        // '&'.
                        inkLevelString += (inkLevelString != string.Empty ? "&" : string.Empty) + "ink_" + colorName.ToLower() + "=" + value;
                    }
                }

            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetInkLevel method: " + exp.Message);
            }
            return inkLevelString;
        }

        /// <summary>
        /// Returns one InkToner per ConsumableInfo node that has a percentage-remaining child and
        /// an accepted type. The list is empty if the file is missing or unreadable; if an
        /// exception is thrown midway, the entries gathered so far are returned.
        /// </summary>
        public static List<InkToner> GetCartridgesWithStatus(string serialNumber)
        {
            List<InkToner> retval = new List<InkToner>() { };
            try
            {
                XmlNamespaceManager nsmgr = null;

                // Fills nsmgr from the file's root attributes; nsmgr stays null when the file is
                // missing, but then consumables is null too and the loop is skipped.
                XmlNodeList consumables = GetNodeListFromDynFile(serialNumber, ref nsmgr);
                if (consumables != null)
                {
                    foreach (XmlNode consumable in consumables)
                    {
                        XmlNode lifeRemaining = consumable.SelectSingleNode("dd:ConsumablePercentageLevelRemaining", nsmgr);
                        // Nodes without a remaining-percentage level are ignored, whatever their
                        // type.
                        if (lifeRemaining != null)
                        {
                            // Lower-cased so the type checks below ignore case; a missing type
                            // gives "", which is rejected.
                            string consumableType =
                                consumable.SelectSingleNode("dd:ConsumableTypeEnum", nsmgr) != null
                                    ? consumable.SelectSingleNode("dd:ConsumableTypeEnum", nsmgr).InnerText.ToLower()
                                    : "";
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Type of Consumable is " + consumableType);
                            // accept "ink", "inkCartridge" to be compatible with old HPIA
                            // add "toner" for toner.
                            if (consumableType == "ink" || consumableType == "inkcartridge" || consumableType == "toner")
                            {
                                InkToner InkToner_Obj = new InkToner();
                                InkToner_Obj.Type = consumableType;
                                InkToner_Obj.Cartridge = new Cartridge();
                                InkToner_Obj.Cartridge.L = lifeRemaining.InnerText.ToLower();

                                InkToner_Obj.Cartridge.N = consumable.SelectSingleNode("dd:ConsumableLabelCode", nsmgr) != null
                                                               ? consumable.SelectSingleNode("dd:ConsumableLabelCode", nsmgr).InnerText
                                                               : "";

                                // State comes from a nested path; a missing label or state becomes
                                // "" rather than null.
                                InkToner_Obj.Cartridge.S = (consumable.SelectSingleNode("dd:ConsumableLifeState/dd:ConsumableState", nsmgr) != null)
                                                               ? consumable.SelectSingleNode("dd:ConsumableLifeState/dd:ConsumableState", nsmgr).InnerText
                                                               : "";
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage(
                                        String.Format("the Consumable is ink/toner : N = {0}, L = {1}, S = {2}",
                                                      InkToner_Obj.Cartridge.N, InkToner_Obj.Cartridge.L,
                                                      InkToner_Obj.Cartridge.S));

                                retval.Add(InkToner_Obj);
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetInksWithStatus method: " + exp.Message);
            }
            return retval;
        }


        /// <summary>
        /// Appends an ink snapshot to UsageHistory.json, creating the file if absent. The snapshot
        /// date is the short en-US date (month/day/year, no time) of the consumables file's last
        /// write. An entry is added only when that date is strictly later than the last entry's
        /// date, so at most one ink entry per calendar day is kept and a later reading on the same
        /// day is dropped. The object is serialized and written back even when nothing was added.
        /// </summary>
        public static void BuildInkLevelHistory(string serialNumber, List<Cartridge> cartridges)
        {
            try
            {
                string usageHistoryFilename = mainFolder + serialNumber + "\\UsageHistory.json";
                UsageInfoHistory usageInfoHistoryObj;
                string fileDateTime = File.GetLastWriteTime(mainFolder + serialNumber + "\\ConsumableConfigDyn.xml").ToString("d", new CultureInfo("en-US"));
                if (File.Exists(usageHistoryFilename))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Start to update the ink usage history.");

                    string fileContent = File.ReadAllText(usageHistoryFilename);
                    // If the stored JSON has no UsageHistory object, the next line throws and the
                    // method ends without writing.
                    usageInfoHistoryObj = SerializeUtil.Deserialize<UsageInfoHistory>(fileContent);

                    // The file may already exist from BuildPaperCountsHistory with only paper
                    // counts, so the ink list is created on demand.
                    if (usageInfoHistoryObj.UsageHistory.InkLevels == null)
                        usageInfoHistoryObj.UsageHistory.InkLevels = new List<InkLevelsHistory>();

                    if (usageInfoHistoryObj.UsageHistory.InkLevels.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Add the new InkLevels node and history.");

                        usageInfoHistoryObj.UsageHistory.InkLevels.Add(new InkLevelsHistory() { D = fileDateTime, C = cartridges });
                    }
                    else
                    {
                        // Only the last entry is compared, so entries are taken to be in ascending
                        // date order; both dates are parsed as en-US to match how they were
                        // written.
                        InkLevelsHistory lastUsage = usageInfoHistoryObj.UsageHistory.InkLevels.Last();
                        DateTime lastDateTime = Convert.ToDateTime(lastUsage.D, new CultureInfo("en-US"));
                        if (Convert.ToDateTime(fileDateTime, new CultureInfo("en-US")) > lastDateTime)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Add the new ink level history.");

                            usageInfoHistoryObj.UsageHistory.InkLevels.Add(new InkLevelsHistory() { D = fileDateTime, C = cartridges });
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Create UsageHistory.json file and add ink level history.");

                    // A new file starts with only the ink list; PaperCounts is left for
                    // BuildPaperCountsHistory to add the first time it runs.
                    usageInfoHistoryObj = new UsageInfoHistory();
                    usageInfoHistoryObj.UsageHistory = new UsageInfo();
                    usageInfoHistoryObj.UsageHistory.InkLevels = new List<InkLevelsHistory>();

                    usageInfoHistoryObj.UsageHistory.PrinterSerial = serialNumber;
                    usageInfoHistoryObj.UsageHistory.InkLevels.Add(new InkLevelsHistory() { D = fileDateTime, C = cartridges });
                }

                string jsonStr = SerializeUtil.Serialize<UsageInfoHistory>(usageInfoHistoryObj);
                File.WriteAllText(usageHistoryFilename, jsonStr);
            }
            catch (Exception exp)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in BuildInkLevelHistory method: " + exp.Message);
            }

        }

        /// <summary>
        /// Reads the first TotalImpressions value from ProductUsageDyn.xml, stores it as registry
        /// value pCount and records it in the history. If the file or node is missing, nothing is
        /// written, and pagecount's default "0" is never stored.
        /// </summary>
        public static void SetPaperCount(string serialNumber, RegistryKey deviceKey)
        {
            string pagecount = "0";
            try
            {
                string consumableconfigfile = mainFolder + serialNumber + "\\ProductUsageDyn.xml";
                if (File.Exists(consumableconfigfile))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(consumableconfigfile);
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
                    // Each root attribute becomes a namespace mapping: "xmlns:pudyn" splits on ':'
                    // to give prefix "pudyn". A name with no ':', such as the default "xmlns", has
                    // no second part, so the indexing throws and the prefix stays "ccdyn".
                    foreach (XmlAttribute xa in xml.DocumentElement.Attributes)
                    {
                        string prefix = "ccdyn";
                        try
                        {
                            prefix = xa.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for printer " + serialNumber + " : " + ex.Message);
                        }
                        nsmgr.AddNamespace(prefix, xa.Value);
                    }

                    // The path needs prefixes pudyn and dd declared on the root; an undeclared
                    // prefix makes SelectNodes throw, and the outer catch logs it.
                    XmlNodeList totalimpressions = xml.SelectNodes("pudyn:ProductUsageDyn/pudyn:PrinterSubunit/dd:TotalImpressions", nsmgr);
                    if (totalimpressions != null && totalimpressions.Count > 0)
                    {
                        XmlNode node = totalimpressions[0];
                        pagecount = node.InnerText;
                        deviceKey.SetValue("pCount", pagecount);

                        // The text is passed on as it is, without checking that it is numeric.
                        BuildPaperCountsHistory(serialNumber, pagecount);
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Printer [" + serialNumber + "] : No ProductUsageDyn.xml file.");
                }
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetPaperCount method:" + exp.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as BuildInkLevelHistory, but for PaperCounts, dated by the last
        /// write of ProductUsageDyn.xml. A count read again on the same date as the last entry is
        /// not added, even if it changed.
        /// </summary>
        private static void BuildPaperCountsHistory(string serialNumber, string paperCount)
        {
            try
            {
                string usageHistoryFilename = mainFolder + serialNumber + "\\UsageHistory.json";
                UsageInfoHistory usageInfoHistoryObj;

                string fileDateTime = File.GetLastWriteTime(mainFolder + serialNumber + "\\ProductUsageDyn.xml").ToString("d", new CultureInfo("en-US"));
                if (File.Exists(usageHistoryFilename))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Start to update the  paper usage history.");

                    string fileContent = File.ReadAllText(usageHistoryFilename);
                    usageInfoHistoryObj = SerializeUtil.Deserialize<UsageInfoHistory>(fileContent);

                    // Covers a file first created by the ink path, which has no PaperCounts list.
                    if (usageInfoHistoryObj.UsageHistory.PaperCounts == null)
                        usageInfoHistoryObj.UsageHistory.PaperCounts = new List<Capacity>();


                    if (usageInfoHistoryObj.UsageHistory.PaperCounts.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Add the new PaperCounts node and history.");

                        usageInfoHistoryObj.UsageHistory.PaperCounts.Add(new Capacity() { D = fileDateTime, C = paperCount });
                    }
                    else
                    {
                        Capacity lastUsage = usageInfoHistoryObj.UsageHistory.PaperCounts.Last();
                        DateTime lastDateTime = Convert.ToDateTime(lastUsage.D, new CultureInfo("en-US"));
                        if (Convert.ToDateTime(fileDateTime, new CultureInfo("en-US")) > lastDateTime)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Add the new papercounts history.");

                            usageInfoHistoryObj.UsageHistory.PaperCounts.Add(new Capacity() { D = fileDateTime, C = paperCount });
                        }
                    }

                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Create UsageHistory.json file and add paper count history");

                    // A new file starts with only the paper-count list.
                    usageInfoHistoryObj = new UsageInfoHistory();
                    usageInfoHistoryObj.UsageHistory = new UsageInfo();
                    usageInfoHistoryObj.UsageHistory.PaperCounts = new List<Capacity>();
                    usageInfoHistoryObj.UsageHistory.PrinterSerial = serialNumber;
                    usageInfoHistoryObj.UsageHistory.PaperCounts.Add(new Capacity() { D = fileDateTime, C = paperCount });
                }

                string usageHistory = SerializeUtil.Serialize<UsageInfoHistory>(usageInfoHistoryObj);
                File.WriteAllText(usageHistoryFilename, usageHistory);

            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in BuildPaperCountsHistory method: " + exp.Message);
            }
        }

        /// <summary>
        /// Loads ConsumableConfigDyn.xml, returns the ConsumableInfo children of its root, and
        /// hands back through nsmgr the table built from the root's attributes; callers need that
        /// table for their own queries on the returned nodes. Returns null when the file is missing
        /// or cannot be loaded.
        /// </summary>
        public static XmlNodeList GetNodeListFromDynFile(string serialNumber, ref XmlNamespaceManager nsmgr)
        {
            XmlNodeList nodeList = null;
            try
            {
                string consumableconfigfile = mainFolder + serialNumber + "\\ConsumableConfigDyn.xml";
                if (!File.Exists(consumableconfigfile))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("ConsumableConfigDyn.xml file not exist for " + serialNumber);
                    return nodeList;
                }
                XmlDocument xml = new XmlDocument();
                xml.Load(consumableconfigfile);
                nsmgr = new XmlNamespaceManager(xml.NameTable);
                foreach (XmlAttribute xa in xml.DocumentElement.Attributes)
                {
                    // Uses the same prefix rule as SetPaperCount: attributes with no ':' in their
                    // name map to "ccdyn", so the root's default namespace is reached as ccdyn.
                    string prefix = "ccdyn";
                    try
                    {
                        prefix = xa.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for " + serialNumber + ": " + ex.Message);
                    }
                    nsmgr.AddNamespace(prefix, xa.Value);
                }

                // The query is relative to the root element, so only its direct children named
                // ConsumableInfo are returned.
                nodeList = xml.DocumentElement.SelectNodes("ccdyn:ConsumableInfo", nsmgr);
                return nodeList;
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetNodeListFromDynFile method: " + exp.Message);
            }
            return nodeList;
        }


    }
}
