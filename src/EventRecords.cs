/*
 * Reads Windows event log records and turns their XML payloads into name/value dictionaries.
 * GetEventRecords streams records lazily, and the public GetCEEmentAttributes takes a record's
 * second property as XML text and collects its "attribute" name/value pairs through the private
 * string overload. GetSimulateCEEmentAttributes builds the same dictionaries from XML files in
 * ConstantPaths.Device_ProgramData. For battery it uses GetBCROutAttributes, which makes one
 * dictionary per Result element of a BatteryTest document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using System.IO;

namespace ProductConfig
{
    public class EventRecords
    {
        /// <summary>
        /// Get the eventlog records for a particular logname
        /// </summary>
        /// <param name="logName"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static IEnumerable<EventRecord> GetEventRecords(string logName, string query)
        {
            // PathType.LogName makes logName a channel name rather than a file path.
            var eventLogQuery = new EventLogQuery(logName, PathType.LogName, query);
            // As an iterator, no reading happens until enumeration starts, and the reader is
            // disposed when enumeration ends or the enumerator is disposed.
            using (var eventLogReader = new EventLogReader(eventLogQuery))
            {
                EventRecord eventInstance = eventLogReader.ReadEvent();
                // ReadEvent returns null once no more matching records remain.
                while (eventInstance != null)
                {
                    yield return eventInstance;
                    eventInstance = eventLogReader.ReadEvent();
                }
            }
        }

        /// <summary>
        /// Get the particular event record, returns an empty dictionary for no attributes 
        /// </summary>
        /// <param name="eventRecord"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetCEEmentAttributes(EventRecord eventRecord)
        {
            // The payload sits at property index 1, so records with fewer than two properties
            // yield an empty dictionary.
            if (eventRecord == null || eventRecord.Properties.Count < 2)
            {
                return new Dictionary<string, string>();
            }

            // A non-string property becomes null here, and the string overload maps null to an
            // empty dictionary.
            string value = eventRecord.Properties[1].Value as string;

             return GetCEEmentAttributes(value);
     
        }

        /// <summary>
        /// returns the simulated event attributes for testing purpose
        /// </summary>
        /// <param name="isBattery"></param>
        /// <returns></returns>
        public static IList<Dictionary<string, string>> GetSimulateCEEmentAttributes(bool isBattery)
        {
            // Paths are built by plain concatenation, so the constant must end with a directory
            // separator.
            string earlierStoragePath = ConstantPaths.Device_ProgramData;
            string bcrXmlName = "BCROut.xml";
            string hddSimulateFile = "HDDSimulateEvent.xml";
            string hddSimulate1File = "HDDSimulateEvent1.xml";
            IList<Dictionary<string, string>> simulateValues = new List<Dictionary<string, string>>();

            if (isBattery)
            {
                string bcrOutFilePath = earlierStoragePath + bcrXmlName;
                if (File.Exists(bcrOutFilePath))
                {
                    XDocument.Load(bcrOutFilePath);
                    // GetBCROutAttributes checks existence and loads the file again on its own.
                    simulateValues = GetBCROutAttributes(bcrOutFilePath);
                }
            }
            else
            {
                string filePath = earlierStoragePath + hddSimulateFile;
                if (File.Exists(filePath))
                {
                    var newhddevent = XDocument.Load(filePath);
                    // XDocument.ToString reserializes the document so the string overload can
                    // parse it.
                    Dictionary<string, string> simulateEvents = GetCEEmentAttributes(newhddevent.ToString());
                    simulateValues.Add(simulateEvents);
                }

                // The two HDD files are read independently, so the list holds zero, one or two
                // dictionaries in file order.
                string file1Path = earlierStoragePath + hddSimulate1File;
                if (File.Exists(file1Path))
                {
                    var simulateFile1XmlData = XDocument.Load(file1Path);
                    Dictionary<string, string> attributes1 = GetCEEmentAttributes(simulateFile1XmlData.ToString());
                    simulateValues.Add(attributes1);
                }
            }
            return simulateValues;
        }

        private static Dictionary<string, string> GetCEEmentAttributes(string xml)
        {
            Dictionary<string, string> hddAttributes = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(xml))
            {
                return hddAttributes;
            }
            // Malformed XML throws here and is not caught in this method; Descendants matches
            // "attribute" elements at any depth.
            XDocument leventData = XDocument.Parse(xml);
            foreach (XElement attributes in leventData.Root.Descendants("attribute"))
            {
                // An element lacking a name or value attribute makes Attribute return null, and
                // reading Value then throws.
                string lattribute = attributes.Attribute("name").Value;
                string lattribValue = attributes.Attribute("value").Value;
                // The first occurrence wins: name="Status" with values "A" then "B" keeps "A".
                if (!hddAttributes.ContainsKey(lattribute))
                {
                    hddAttributes.Add(lattribute, lattribValue);
                }
            }
            return hddAttributes;
        }

        /// <summary>
        /// Get the parsed xml details
        /// </summary>
        /// <param name="bcrOutXml"></param>
        /// <returns></returns>
        public static IList<Dictionary<string, string>> GetBCROutAttributes(string bcrOutXml)
        {
            IList<Dictionary<string, string>> bcrOut = new List<Dictionary<string, string>>();
            try
            {
                // A missing file gives an empty list, and the message is logged only in debug
                // mode.
                if (!File.Exists(bcrOutXml))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("no bcroutxml generated", DebugLog.IndentType.None);
                    }
                    return bcrOut;
                }
                
                XDocument bcrOutXMLDoc = XDocument.Load(bcrOutXml);
                // If the root is not BatteryTest, Element returns null and the Descendants call
                // throws, which the catch below turns into an empty result.
                XElement bcrOutXMLnode = bcrOutXMLDoc.Element("BatteryTest");
                foreach (XElement bcrOutXMLTestNode in bcrOutXMLnode.Descendants("Result"))
                {
                    Dictionary<string, string> hashBCROut = new Dictionary<string, string>();
                    // The instance attribute is required; without it an exception stops the loop,
                    // but dictionaries already added are still returned.
                    string instace = bcrOutXMLTestNode.Attribute("instance").Value;
                    hashBCROut.Add("instance", instace);
                    // Child elements are optional, so a Result with instance="1" and only
                    // ResultCode "0" yields {instance: "1", ResultCode: "0"}.
                    if (bcrOutXMLTestNode.Element("ResultCode") != null)
                    {
                        hashBCROut.Add("ResultCode", bcrOutXMLTestNode.Element("ResultCode").Value);
                    }
                    if (bcrOutXMLTestNode.Element("SerialNumber") != null)
                    {
                        hashBCROut.Add("SerialNumber", bcrOutXMLTestNode.Element("SerialNumber").Value);
                    }
                    if (bcrOutXMLTestNode.Element("FailureID") != null)
                    {
                        hashBCROut.Add("FailureID", bcrOutXMLTestNode.Element("FailureID").Value);
                    }
                    bcrOut.Add(hashBCROut);
                }
            }
            catch (Exception e)
            {
                // Exceptions are swallowed, so callers cannot tell a failed parse from a file with
                // no results.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("exception inGetBCROutAttributes"+e.Message, DebugLog.IndentType.None);
                }
            }
            return bcrOut;
        }
      }
}
