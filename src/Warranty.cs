using System;
using System.Globalization;
using Microsoft.Win32;

namespace ProductConfig
{
    /// <summary>
    /// Warranty data of the host PC or of one device, read from the HPSF Warranty registry key
    /// (the key itself for the host PC, its subkey named by serial number for a device).
    /// Dates are stored as yyyyMMdd; a missing date reads as DateTime.MinValue.
    /// </summary>
    public class Warranty
    {
        private UserDevice m_UserDevice = new UserDevice();
        private bool m_IsLoaded = false;
        private string m_MsgCodes = string.Empty;
        private DateTime m_WSD = DateTime.MinValue;
        private DateTime m_WED = DateTime.MinValue;
        private DateTime m_CED = DateTime.MinValue;
        private DateTime m_OED = DateTime.MinValue;
        private DateTime m_EOS = DateTime.MinValue;

        /// <summary>
        /// The device whose warranty is read; null stands for the host PC
        /// </summary>
        public UserDevice UserDevice
        {
            get { return m_UserDevice; }
            set { m_UserDevice = value ?? new UserDevice(); }
        }

        public string MsgCodes
        {
            get { Load(); return m_MsgCodes; }
        }

        public DateTime WSD
        {
            get { Load(); return m_WSD; }
        }

        public DateTime WED
        {
            get { Load(); return m_WED; }
        }

        public DateTime CED
        {
            get { Load(); return m_CED; }
        }

        public DateTime OED
        {
            get { Load(); return m_OED; }
        }

        public DateTime EOS
        {
            get { Load(); return m_EOS; }
        }

        /// <summary>
        /// drops the data read for the previous device
        /// </summary>
        public void CleanData()
        {
            m_IsLoaded = false;
            m_MsgCodes = string.Empty;
            m_WSD = m_WED = m_CED = m_OED = m_EOS = DateTime.MinValue;
        }

        /// <summary>
        /// method returns the end of service date of the warranty data
        /// </summary>
        /// <returns></returns>
        public DateTime GetDefaultEOS()
        {
            return EOS;
        }

        private void Load()
        {
            if (m_IsLoaded)
            {
                return;
            }
            m_IsLoaded = true;

            string serialNumber = string.IsNullOrEmpty(m_UserDevice.FullSerialNumber) ? m_UserDevice.SerialNumber : m_UserDevice.FullSerialNumber;
            try
            {
                using (RegistryKey warrantyKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM + serialNumber))
                {
                    if (warrantyKey == null)
                    {
                        return;
                    }
                    m_MsgCodes = Common.GetDeviceRegValue(warrantyKey, "MsgCodes");
                    m_WSD = GetDate(warrantyKey, "WSD");
                    m_WED = GetDate(warrantyKey, "WED");
                    m_CED = GetDate(warrantyKey, "CED");
                    m_OED = GetDate(warrantyKey, "OED");
                    m_EOS = GetDate(warrantyKey, "EOS");
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in Warranty.Load for [" + serialNumber + "]: " + exc.Message, DebugLog.IndentType.None); }
            }
        }

        private static DateTime GetDate(RegistryKey warrantyKey, string regName)
        {
            DateTime date;
            string regValue = Common.GetDeviceRegValue(warrantyKey, regName);
            if (DateTime.TryParseExact(regValue, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return DateTime.MinValue;
        }
    }
}
