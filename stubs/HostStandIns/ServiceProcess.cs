// Stand-in for the service controller (System.ServiceProcess), which throws
// NotImplementedException under Mono on Linux. It answers from the <service name status>
// elements of the host data file (HostData.cs).
using System.Linq;
using System.Xml.Linq;
using HostStandIns;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        /// <summary>
        /// The service's status; a service the host lacks throws InvalidOperationException
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                XElement service = HostData.Load().Elements("service")
                    .FirstOrDefault(s => string.Equals((string)s.Attribute("name"), serviceName, StringComparison.OrdinalIgnoreCase));
                if (service == null)
                {
                    throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)service.Attribute("status"), true);
            }
        }
    }
}
