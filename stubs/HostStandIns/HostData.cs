// Stand-in support: the host data file that the WMI, service controller and event log
// stand-ins answer from. Its path is the environment variable PRODUCTCONFIG_HOST_DATA:
// <host>
//   <instance class="Win32_ComputerSystem" [namespace="root\wmi"]><Manufacturer>...</Manufacturer></instance>
//   <service name="HPAppHelperCap" status="Running" />
//   <event log="HP Diagnostics" provider="CEEment" id="134" time="2026-12-10T08:00:00Z"><data>...</data></event>
// </host>
using System;
using System.IO;
using System.Xml.Linq;

namespace HostStandIns
{
    internal static class HostData
    {
        internal const string Setting = "PRODUCTCONFIG_HOST_DATA";

        /// <summary>
        /// The host data as the file holds it now; no file stands for an empty host
        /// </summary>
        internal static XElement Load()
        {
            string path = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new XElement("host");
            }
            return XDocument.Load(path).Root;
        }
    }
}
