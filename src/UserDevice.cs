using Microsoft.Win32;

namespace ProductConfig
{
    /// <summary>
    /// This class is used for storing the details of local
    /// or remote devices available. It contains some general
    /// property as well as the Device Registry Key Value object.
    /// </summary>
    public class UserDevice
    {
        public Microsoft.Win32.RegistryKey DeviceKey
        {
            get;
            set;
        }

        public string FullSerialNumber
        {
            get;
            set;
        }

        public bool IsRemote
        {
            get;
            set;
        }

        public string Location
        {
            get;
            set;
        }

        public string ProductAudience
        {
            get;
            set;
        }

        public string ProductLineCode
        {
            get;
            set;
        }

        public string ProductNumber
        {
            get;
            set;
        }

        public string ProductType
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }
    }
}
