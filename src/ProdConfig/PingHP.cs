/*
 * Builds query strings describing this PC and its registered devices and sends them to a report
 * server, either through a helper executable's SendReport method or as a plain HTTP GET. Ping is
 * the entry point: it applies a once-a-day gate, picks the config page or the detect page, tags
 * the run with a new session id, builds the host URL in GetURL and sends it through PingWebServer,
 * then sends one URL per active device. Static fields collect status and error codes from the
 * public Set* and ReportUpdateInfo methods. In detect mode SaveReportFields merges those codes and
 * writes them to the Targeting registry key, and a later config-mode run reads them back in
 * AppendGhostReport. Detect mode also checks and repairs the machine UUID stored in the registry,
 * and may start a signed helper process.
 */
namespace ProdConfig
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Management;
	using System.Net;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Text;
	using System.Xml;
	using System.Web;
	using Microsoft.Win32;
	using ProductConfig;

	/// <summary>
	/// Every member is static, so the fields below keep their values for the life of the process
	/// and are shared by every call. Nothing here synchronises access to them.
	/// </summary>
	class PingHP
	{
		/// <summary>
		/// Ping sets this to false when today's report has already gone out, and nothing shown sets
		/// it back. From then on PingWebServer returns before sending for the rest of the process,
		/// even though URLs are still built and registry values are still written.
		/// </summary>
		static bool needSendReport = true;
		/// <summary>
		/// Computed once, by the static initializer, on first use of the class, so later registry
		/// changes to the opt-in value are not seen. Its value "1" also decides whether device
		/// serial numbers go into GetDeviceInfoURL.
		/// </summary>
		static string optinStr = CheckWarrantyOpt();
		/// <summary>
		/// Comma-separated status codes added by SetCeementStatus. SaveReportFields appends them to
		/// m_error with a ';'.
		/// </summary>
		static string m_ceementStatus;
		/// <summary>
		/// Semicolon-separated error codes. Detect mode sends this as the error parameter, and
		/// SaveReportFields stores it as Report_error.
		/// </summary>
		static string m_error;
		/// <summary>
		/// Set only by ReportUpdateInfo. It is saved as Report_updtry but is not added to any URL
		/// built here.
		/// </summary>
		static string m_updTry;
		/// <summary>
		/// Set by ReportUpdateInfo. It is appended directly to the host URL and also saved as
		/// Report_UpdErr for config-mode runs.
		/// </summary>
		static string m_updErr;
		/// <summary>
		/// IsValidUUId checks these entries for an exact, case-sensitive match before it normalises
		/// the input, so a value only matches in uppercase with hyphens in place.
		/// </summary>
		static List<string> invalidUUIdList = new string[] { "03000200-0400-0500-0006-000700080009",
		"A6A75089-7EFB-4B19-9F7D-1BF3FC5115A9",
		"34444335-3331-3134-4233-4A1121213785",
		"672774C8-485E-E311-921C-A01D4808C4EE",
		"34444335-3031-5433-3636-A01D48E7E84B",
		"36343531-3634-3634-3436-00296E416300",
		"1F1B4BA0-F2BD-E311-B737-A02BB83BF7B3",
		"34444335-3331-3933-3457-A02BB84B7087",
		"33444335-3534-3736-3639-134567890548",
		"33444335-3234-3132-5353-A0481C25A74E",
		"186360E7-705D-E311-8437-A01D4807FCD6",
		"454E4956-3159-4138-3031-A0481B547ED8",
		"34444335-3031-3133-4859-A01D48E78D94",
		"34444335-3031-5433-434D-A01D48E78E61",
		"802774C8-485E-E311-921C-A01D4808C507",
		"12828DFB-EB34-DE11-B27E-00235A9DD9D3",
		"34444335-3031-5433-3539-A01D48E7E800",
		"562774C8-485E-E311-921C-A01D4808C4DD",
		"34444335-3031-5433-3447-A01D48E6EEE4",
		"942774C8-485E-E311-921C-A01D4808C51B",
		"34444335-3031-3133-5954-A01D48E7E6BA",
		"34444335-3031-3133-4A31-A01D48E78DF6",
		"A918E3FB-1040-D4CE-3C9A-D92B0C6B6D10",
		"E063FEFA-5E94-E311-B737-A01D48136659",
		"0E40D5CF-705D-E311-8437-A01D4807FC8E",
		"34444335-3031-5433-3634-A01D48E7E814",
		"661B4BA0-F2BD-E311-B737-A02BB83BF7FA",
		"A8872B5C-9981-E311-B737-A01D480F1F8E",
		"662774C8-485E-E311-921C-A01D4808C4ED",
		"34444335-3131-4831-474D-A01D48E89485",
		"00000007-5222-8014-BF5A-7071BC6181E2",
		"06E7B77E-1615-DE8D-F724-32B58E82D88D",
		"982774C8-485E-E311-921C-A01D4808C51F",
		"34444335-3031-3133-444D-A01D48E78D01",
		"BF2774C8-485E-E311-921C-A01D4808C546",
		"383E7CD5-0B9E-E311-B737-A01D4815226D",
		"8A9063FF-4AED-11E3-B70E-5A349A27FCFF",
		"34444335-3031-3133-4B35-A01D48E78DCB",
		"C92774C8-485E-E311-921C-A01D4808C550",
		"34444335-3331-3134-384E-4216C67B8463",
		"34444335-3031-5433-3238-A01D48E8726F",
		"E563FEFA-5E94-E311-B737-A01D4813665E",
		"34444335-3330-4433-3939-A01D48D9CE54",
		"64E83662-9981-E311-B737-A01D480F21CA",
		"313E7CD5-0B9E-E311-B737-A01D48152266",
		"1A3E7CD5-0B9E-E311-B737-A01D4815224F",
		"34444335-3031-5433-3156-A01D48E8724B",
		"201B4BA0-F2BD-E311-B737-A02BB83BF7B4",
		"00000012-3355-8015-BF5A-888888888788",
		"B52774C8-485E-E311-921C-A01D4808C53C",
		"506360E7-705D-E311-8437-A01D4807FD0E",
		"6AB5B300-538D-1014-9FB5-B0684D007B53",
		"00000010-0834-8000-BF5A-888888888788",
		"34444335-3031-3133-594E-A01D48E7E6F4",
		"360AEE25-3245-E311-B737-A0481CD3012B",
		"241C4BA0-F2BD-E311-B737-A02BB83BF8B8",
		"5D3E7CD5-0B9E-E311-B737-A01D48152292",
		"7D2774C8-485E-E311-921C-A01D4808C504",
		"34444335-3031-3133-4B51-A01D48E78DC3",
		"34444335-3330-4433-3448-A01D48D9C115",
		"3963FEFA-5E94-E311-B737-A01D481365B2",
		"34444335-3031-3133-5853-A01D48E6EEF9",
		"BF8559E7-4942-4EF8-AC3B-087F0E029AA1",
		"0000000A-3414-8010-BF5A-7071BC35CE1B",
		"E23FD5CF-705D-E311-8437-A01D4807FC62",
		"CE863F31-227C-E311-9384-A01D480EA98F",
		"34444335-3031-3133-4A48-A01D48E78DA7",
		"B3863F31-227C-E311-9384-A01D480EA974",
		"34444335-3031-3133-464D-A01D48E78C5B",
		"34444335-3031-3133-4A31-A01D48EBFA89",
		"535965B6-AFEC-11E2-B963-5C8CB3000071",
		"2BCAAFF1-A029-11E2-8D03-04C65900807E",
		"34444335-3331-3134-4237-4A3113237A31",
		"34444335-3331-3933-3532-A02BB84B7067",
		"28893C15-C0BC-BEEC-F697-FF6271584B6F",
		"E465D6FF-FBD8-0800-FCBA-11D47A9D7EED",
		"391B4BA0-F2BD-E311-B737-A02BB83BF7CD",
		"F1291A2B-277C-E311-B737-A01D480EAEE4",
		"519A3759-F0D3-030B-41D7-78B3B11FE84F",
		"34444335-3031-3133-3451-A01D48E76DAC",
		"499D3282-3875-DFA9-AF66-6002921B7F37",
		"D8DE465D-79AE-23E7-229E-F5244BA2BEC7",
		"34444335-3031-5433-3258-A01D48E70936",
		"34444335-3331-3933-315A-A02BB84B7075",
		"E1D14D98-A709-0D0F-CB11-E1933B2D5F53",
		"384E17C2-9FF0-11E2-AB03-048657010067",
		"E163FEFA-5E94-E311-B737-A01D4813665A",
		"97986CB0-2243-1870-8898-694553A563AF",
		"34444335-3531-3030-5A37-A02BB84D7DD5",
		"04C11DC7-1296-A55D-E21B-A7829BE0B868",
		"13216011-CAB0-4324-BDD7-F9A2D74C0112",
		"1F1D0B14-A0CE-11E2-B301-02C3AB00001F",
		"6D9A2F56-9E64-97BA-12BB-09F175480DB2",
		"A339DB0F-1649-CED8-56B0-06C62385CE88",
		"133E893A-E372-D94D-3466-54BEF76A214C",
		"34444335-3131-5430-4A57-A01D48E853DC",
		"34444335-3031-3133-3933-A01D48E77189",
		"F086864A-6C09-E411-B2A0-645106B1D768",
		"34444335-3432-5730-4739-1EA36893AD12",
		"34444335-3131-4831-4833-A01D48E894B5",
		"8FBDD060-247C-E311-B737-A01D480EAE0E"}.ToList();

		/// <summary>
		/// locationUpdated adds a D1 error code, but only in config mode. flags is read only in
		/// detect mode. capacity adds bc1, bc2 and so on, but only for notebooks. isProductConfig
		/// selects config mode (true) or detect mode (false). Every exception is logged and
		/// swallowed, so callers never see a failure.
		/// </summary>
		public static void Ping(bool locationUpdated, ref bool isChannelClosed, Dictionary<string, bool> flags = null, Dictionary<string, CapacityInfo> capacity = null,bool isProductConfig = false)
		{
			try
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("begin Send IIS Report");
				}

				string baseUrl = string.Empty;
				string reportUrl = string.Empty;

				// The daily gate applies only when the scan type is "S". It does not return:
				// registry writes and URL building still happen, and only the sending is skipped
				// through needSendReport.
				if (Common.GetScantype() == "S" && !NeedReportToday()) 
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("Not send IIS report!");
					}
					needSendReport = false;
				}

				//Send IIS report to IXVEVO server
				//1: scan config
				if (isProductConfig)
				{
					// The "PC" marker is written before the parent-process check, so it stays set
					// even when this call returns early. StopReporting reads this marker, so after
					// a config run later detect-mode runs stop reporting.
					SetScanreport();
					// Config reports go out only when launched by, or alongside, one of the
					// expected processes. See ScanIsRunning for the order in which it decides.
					if (!ScanIsRunning())
					{
						return;
					}
					// baseUrl is the full page address and the query string from GetURL starts
					// with "?", so joining them gives the complete URL. reportUrl is the page name
					// alone, passed separately to the helper's SendReport.
					baseUrl = "https://reports.vendor.example/helpandsupport/ScanCfg.html";
					reportUrl = "ScanCfg.html";

				}
				else //2: scan detect
				{
					// Fields are saved before StopReporting is checked, so codes gathered in this
					// run reach the registry even when the detect report itself is suppressed. A
					// later config-mode run can then send them.
					SaveReportFields(flags);
					if (StopReporting())
					{
						return;
					}
					baseUrl = "https://reports.vendor.example/helpandsupport/ScanDtl.html";
					reportUrl = "ScanDtl.html";
				}

				//Get whether HPSA is installed 
				RegistryKey hkeyHPSA = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM);
				// A missing value reads as "", which is not "0", so reporting still goes ahead.
				// Only an explicit "0" turns it off.
				string hpsaInstall = (string)hkeyHPSA.GetValue("Install", "");
				hkeyHPSA.Close();

				//Send IIS report to IXVEVO Server when HPSA is installed
				if (hpsaInstall != "0")
				{
					// One uppercase GUID per Ping call. It is stored in the registry and placed in
					// the host URL and in every device URL so that the server can group them.
					string sessionId = Guid.NewGuid().ToString().ToUpper();
					SetSessionId(sessionId);
					string url = GetURL(locationUpdated, sessionId, isProductConfig, ref isChannelClosed, capacity);
					PingWebServer(baseUrl, url, reportUrl); //send host PC

					// All device sends share one try block, so an exception on one device skips
					// every device after it, both local and remote.
					if (Common.IsHPSA8OrLater)
					{
						//send active device
						try
						{
							string baseUrlDevice = "https://reports.vendor.example/helpandsupport/HpsaActiveDevices.html";
							//Local device
							using (RegistryKey activeDevicesHK = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
							{
								if (activeDevicesHK != null)
								{
									// Each subkey name is treated as the device serial number by
									// GetDeviceInfoURL.
									foreach (string subKeyName in activeDevicesHK.GetSubKeyNames())
									{
										// Opened writable because GetDeviceUuid may write UUID and
										// UUIDSource into this key.
										using (RegistryKey device = activeDevicesHK.OpenSubKey(subKeyName, true))
										{
											string nickName = (string)device.GetValue("NickName", "");
											// Local devices with an empty or missing NickName
											// count as inactive and are not reported.
											if (string.IsNullOrEmpty(nickName))
											{
												if (DebugLog.IsDebug)
												{
													DebugLog.LogDebugMessage("Local device [" + device + "] not active: No nick name or nick name empty.");
												}
												continue;
											}

											string activeDeviceUrl = GetDeviceInfoURL(sessionId, subKeyName, false, device);

											PingWebServer(baseUrlDevice, activeDeviceUrl, "HpsaActiveDevices.html");
										}
									}
								}
							}

							//Remote device
							using (RegistryKey remoteDeviceHK = Registry.CurrentUser.OpenSubKey(Common.GetValidHPRegPath(true) + "\\HPSF\\Devices"))
							{
								if (remoteDeviceHK != null)
								{

									foreach (string subKeyName in remoteDeviceHK.GetSubKeyNames())
									{
										using (RegistryKey device = remoteDeviceHK.OpenSubKey(subKeyName, true))
										{
											//check if has been removed
											string nickName = (string)device.GetValue("NickName", "");
											// A missing IsRemoved value defaults to "FALSE". The
											// comparison ignores case, so "true" also marks the
											// device as removed.
											string isRemoved = (string)device.GetValue("IsRemoved", "FALSE");
											if (string.IsNullOrEmpty(nickName) || isRemoved.ToUpper() == "TRUE")
											{
												if (DebugLog.IsDebug)
												{
													DebugLog.LogDebugMessage("Remote device [" + device + "] not active: No nick name or nick name empty or been removed.");
												}
												continue;
											}

											// Passing true adds IsRemote=1 to the device URL.
											string activeDeviceUrl = GetDeviceInfoURL(sessionId, subKeyName, true, device);

											PingWebServer(baseUrlDevice, activeDeviceUrl, "HpsaActiveDevices.html");
										}
									}
								}
							}
						}
						catch (Exception e)
						{
							if (DebugLog.IsDebug)
							{
								DebugLog.LogDebugMessage("Exception in Device Ping:" + e.Message);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in Ping:" + e.Message);
				}
			}
		}

		/// <summary>
		/// Send IIS report to IXVEVO online server.
		/// </summary>
		/// <param name="baseUrl">Domain</param>
		/// <param name="queryUrl">Rest of Url</param>
		private static void PingWebServer(string baseUrl, string queryUrl, string reportUrl)
		{
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("begin PingWebServer");
			}
			// Built before the try block so that the catch can still fall back to OnlineReport
			// with the full URL.
			string url = baseUrl + queryUrl;
			string HPSFReportPath = String.Empty;
			int hpsaMajorVersion = Common.GetHPSAMajorVersion;
			string commonAppdataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

			try
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("PostIISLog: " + url);
				}

				if (!needSendReport)
				{
					return;
				}

				// The helper's location depends on the major version (7, 8, or higher than 8). For
				// any other version the path stays empty.
				if (hpsaMajorVersion == 7)
				{
					HPSFReportPath = ConstantPaths.Resources_MainApp + "\\HPSFReport.exe";
				}
				else if (hpsaMajorVersion == 8)
				{
					HPSFReportPath = ConstantPaths.Modules_Framework + "\\HPSFReport.exe";
				}
                else if (hpsaMajorVersion > 8)
                {
                    HPSFReportPath = ConstantPaths.MainAppPath + "\\Modules\\HPSFReport.exe";
                }

				// A helper that fails the signature check is never loaded; the report is sent as a
				// direct HTTP request instead.
				if(!ProductConfig.Security.WinTrust.VerifyHPSignature(HPSFReportPath))
				{
					// The file is not signed by IXVEVO
					OnlineReport(url);
					return;
				}

				// The helper receives the page name and the query string separately. A null result
				// means the method could not be invoked, and the same fallback is used.
				if (DynamicInvoke.Invoke(HPSFReportPath, "HPSFReport.ReportEngine", "SendReport",
					new object[] { reportUrl, queryUrl }, null, false, false) == null)
				{
					//invoke failed(exe doesn't exit or HPSA version <= 2.5
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("HPSFReport.exe doesn't support offline engine.");
					}

					OnlineReport(url);
				}
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Error when dynamic invoke offlie line API in HPSFReport.exe: " + e.Message);
				}
				OnlineReport(url);
			}
			
		}

		/// <summary>
		/// Send report request to IXVEVO controlled web page.
		/// </summary>
		/// <param name="url"></param>
		private static void OnlineReport(string url)
		{
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("begin OnlineReport");
			}
			// Uses the system default proxy and a 10-second timeout. Only the response is needed;
			// its body is never read, and the response is closed in finally whether or not the
			// request succeeded.
			HttpWebRequest pingrequest = (HttpWebRequest)WebRequest.Create(url);
			WebResponse pingResponse = null;
			pingrequest.Proxy = WebRequest.DefaultWebProxy;
			pingrequest.Timeout = 10000; // Wait 10 seconds
			try
			{
				pingResponse = pingrequest.GetResponse();
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Error in OnlineReport: " + e.Message);
				}
			}
			finally
			{
				if (null != pingResponse)
					pingResponse.Close();
			}
		}

		/// <summary>
		/// Determine whether do IIS report today. IIS report just occur once a day.
		/// </summary>
		/// <returns>boolean value, tell true or false whether do IIS report.</returns>
		private static bool NeedReportToday()
		{
			try
			{
				using (RegistryKey hkeyHPSA = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM))
				{
					if (hkeyHPSA != null)
					{
						string lastRun = hkeyHPSA.GetValue("LastRun", "").ToString();
						if (!string.IsNullOrEmpty(lastRun))
						{
							// LastRun is read as month+day+year: the third part is the year, the
							// first the month and the second the day.
							string[] str = lastRun.Split('+');
							if (str.Length >= 3)
							{
								DateTime lastDt = new DateTime(Convert.ToInt32(str[2]), Convert.ToInt32(str[0]), Convert.ToInt32(str[1]));
								DateTimeFormatInfo dateTimeInfo = new System.Globalization.CultureInfo("en-US", true).DateTimeFormat;
								// DateTime.Today is already midnight, so this comparison is
								// between whole days.
								DateTime today = Convert.ToDateTime(DateTime.Today, dateTimeInfo);

								if (DebugLog.IsDebug)
								{
									DebugLog.LogDebugMessage("Last run date is:" + lastDt.ToShortDateString() + ", Current date is:" + today.ToShortDateString());
								}

								// A LastRun date later than today also suppresses the report.
								if (lastDt >= today)
								{
									return false;
								}
							}
						}
					}
				}
				return true;
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in DoesReportedToday method" + e.Message);
				}
				return true;
			}
		}

		/// <summary>
		/// Record the report origin from PC or others
		/// </summary>
		private static void SetScanreport()
		{
			RegistryKey hpsfKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM, true);
			if (hpsfKey != null)
			{
				string scanReport = (string)hpsfKey.GetValue("Scanreport", "");
				if (string.IsNullOrEmpty(scanReport))
				{
					hpsfKey.SetValue("Scanreport", "PC");
				}
			}
		}

		/// <summary>
		/// set session id in registry
		/// </summary>
		/// <param name="sessionId"></param>
		private static void SetSessionId(string sessionId)
		{
			try
			{
				using (RegistryKey identifierKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true))
				{
					if (identifierKey != null)
					{
						identifierKey.SetValue("SessionId", sessionId);
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage("Successfully save SessionID under targeting key.");
						}
					}
					else
					{
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage("No Targeting key, can't set session Id.");
						}
					}
				}
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in SetSessionId method:" + e.Message);
				}
			}
		}

		/// <summary>
		/// Looks up the ParentProcessId of the current process through a WMI query. WMI reports it
		/// as an unsigned 32-bit value, hence the uint cast. It returns null on any failure,
		/// including a parent that has already exited, which makes GetProcessById throw.
		/// </summary>
		private static Process GetParentProcess()
		{
			try
			{
				int id = Process.GetCurrentProcess().Id;
				string query = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", id);
				var search = new ManagementObjectSearcher("root\\CIMV2", query);
				var results = search.Get().GetEnumerator();
				results.MoveNext();
				var queryObj = results.Current;
				uint parentId = (uint)queryObj["ParentProcessId"];
				search.Dispose();
				var parent = Process.GetProcessById((int)parentId);
				return parent;
			}
			catch(Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetParentProcess" + e.Message);
				}
			}
			return null;
		}

		/// <summary>
		/// Determine whether do IIS report. If ScanSrv or HPSFUpdate task running IIS report was to send, Otherwise cancels the request. 
		/// </summary>
		/// <returns>true or false</returns>
		private static bool ScanIsRunning()
		{
			var parent = GetParentProcess();
			if (parent != null)
			{
				var name = parent.ProcessName;
				if (name == "HPResources")
				{
					// The path suffix check rejects a process with the same name running from
					// another folder.
					string mainModuleFileName = parent.MainModule.FileName;
					if (!string.IsNullOrEmpty(mainModuleFileName) && mainModuleFileName.EndsWith("\\Resources\\HPResources.exe"))
					{
						return true;
					}
					return false;
				}
				else if (name == "HPSSFUpdater")
				{
					return true;
				}
				return false;
			}

			// Only the first process with this name is examined. If any such process exists, its
			// path alone decides the result and the updater check below is never reached.
			var processHPResources = Process.GetProcessesByName("HPResources");
			if (processHPResources != null && processHPResources.Length > 0)
			{
				var process = processHPResources[0];
				string mainModuleFileName = process.MainModule.FileName;
				if (!string.IsNullOrEmpty(mainModuleFileName) && mainModuleFileName.EndsWith("\\Resources\\HPResources.exe"))
				{
					return true;
				}
				return false;
			}

			var processUpdater = Process.GetProcessesByName("HPSSFUpdater");
			if (processUpdater != null && processUpdater.Length > 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Get url address which contain some information.
		/// </summary>
		/// <returns></returns>
		private static string GetURL(bool locationUpdated, string sessionId, bool isProductConfig, ref bool isChannelClosed, Dictionary<string, CapacityInfo> capacity = null)
		{
			StringBuilder sHPSFURL = new StringBuilder();
			sHPSFURL.Append("?");
			var hpsaMajorVersion = Common.GetHPSAMajorVersion;
			// FormatURLParameter returns "" when the key or value is missing, so the parameter is
			// simply left out.
			sHPSFURL.Append(FormatURLParameter("hpsa", ConstantPaths.HPSA_HKLM, "Version"));

			string twoCodePdtLine = Common.GetTwoCodeProuctLineFromRegistry();
			if (!string.IsNullOrEmpty(twoCodePdtLine))
				sHPSFURL.Append("&productline=" + twoCodePdtLine);

			string osVerion = Common.GetOSVersion();

			if (!string.IsNullOrEmpty(osVerion))
				sHPSFURL.Append("&os=" + osVerion);

			sHPSFURL.Append(FormatURLParameter("&lng", ConstantPaths.HPHC_HKLM, "Lang"));

			string configFile = GetConfigVersion();
			if (!string.IsNullOrEmpty(configFile))
				sHPSFURL.Append("&configfile=" + configFile);
			sHPSFURL.Append(FormatURLParameter("&resource", ConstantPaths.HPSF_HKLM, "ResourceVersion"));

			string commonAppdataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			// This default updater path is used for versions other than 7 and 8. Version 7 swaps
			// in a different folder, and version 8 reads the install path and InstallSource from
			// the registry instead.
			string HPSFUpaterPath = commonAppdataPath + "\\MellaDor\\IXVEVO Support Framework\\Resources\\Updater\\HPSFUpdater.exe";

			string installSource = "1";

			if (hpsaMajorVersion == 7)
			{
				HPSFUpaterPath = commonAppdataPath + "\\MellaDor\\IXVEVO Support Framework\\Resources\\Updater7\\HPSFUpdater.exe";
			}
			else if (hpsaMajorVersion == 8)
			{
				using (RegistryKey hkReg = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + "\\HPSSF"))
				{
					if (hkReg != null)
					{
						HPSFUpaterPath = (string)hkReg.GetValue("Path", "");
						installSource = (string)hkReg.GetValue("InstallSource", "1");
						// The module-relative file name is appended only when Path is non-empty,
						// so an empty Path leaves an empty file path that fails the File.Exists
						// check below.
						if (!string.IsNullOrEmpty(HPSFUpaterPath))
							HPSFUpaterPath += "Modules\\HPSSFUpdater.exe";
					}
				}
			}

			// The updater parameter appears only when the file exists, and carries its
			// FileVersion.
			if (File.Exists(HPSFUpaterPath))
			{
				FileVersionInfo hpUpdaterInfo = FileVersionInfo.GetVersionInfo(HPSFUpaterPath);
				var updaterVersion = hpUpdaterInfo.FileVersion;
				sHPSFURL.Append("&updater=" + updaterVersion);
			}

			string objdataPath = Common.GetCPSSPath();

			// GetHPSAVersion must parse as a Version. If it does not, the exception leaves GetURL
			// and Ping's catch ends the report.
			if (new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
			{
				sHPSFURL.Append(FormatURLParameter("&objectversion", objdataPath + "\\ActiveCheck", "Object_Version"));
			}

			if (hpsaMajorVersion == 7)
			{
				sHPSFURL.Append(FormatURLParameter("&asset", objdataPath + "\\HPAsset", "Version"));
			}
			else if (hpsaMajorVersion == 8 && new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
			{
				string hpasset = ConstantPaths.Modules_Framework + "\\ActiveCheck\\HPAsset.exe";

				try
				{
					FileVersionInfo hpAssetInfo = FileVersionInfo.GetVersionInfo(hpasset);
					var build = hpAssetInfo.FileVersion;
					if (!string.IsNullOrEmpty(build))
						sHPSFURL.Append("&asset=" + build);
				}
				catch (Exception e)
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("Exception in GetURL-asset:" + e.Message + " doesn't exist.");
					}
				}
			}

			using (RegistryKey hKey = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + "\\SDPApp"))
			{
				if (hKey != null)
				{
					// CeePath names a file whose FileVersion becomes the ceement parameter. A
					// missing value or a missing file adds nothing.
					string ceesvcArg = (string)hKey.GetValue("CeePath");

					if (File.Exists(ceesvcArg))
					{
						FileVersionInfo ceementInfo = FileVersionInfo.GetVersionInfo(ceesvcArg);
						var ceementVersion = ceementInfo.FileVersion;
						sHPSFURL.Append("&ceement=" + ceementVersion);
					}
				}
			}
			
			string ceePath = Common.GetLoggedOnUserAppDataPath() + "\\MellaDor\\IXVEVO Support Framework\\cee";
			if (Directory.Exists(ceePath))
			{
				// Counts only *.cee files directly in the folder, not in subfolders. An empty
				// folder sends nbcee=0; a missing folder sends nothing.
				int numberOfCees = Directory.GetFiles(ceePath, "*.cee", SearchOption.TopDirectoryOnly).Count();
				sHPSFURL.Append("&nbcee=" + numberOfCees.ToString());
			}

			RegistryKey hkeySF2 = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM);
			string HPSFPath = (string)hkeySF2.GetValue("Path");

			// The report helper path is derived from the install Path: version 7 appends a
			// Resources folder, and version 8 drops the last 22 characters of Path and appends a
			// Modules folder path.
			if (hpsaMajorVersion == 7)
			{
				HPSFPath += "\\Resources";
			}
			else if (hpsaMajorVersion == 8)
			{
				HPSFPath = HPSFPath.Substring(0, HPSFPath.Length - 22);
				HPSFPath += "\\IXVEVO Support Solutions\\Modules";
			}

			string HPSFReportPath = HPSFPath + "\\HPSFReport.exe";

			// The hpsfreport parameter carries the helper's FileVersion and is added only when the
			// file exists.
			if (File.Exists(HPSFReportPath))
			{
				FileVersionInfo hpsfreportInfo = FileVersionInfo.GetVersionInfo(HPSFReportPath);
				string hpsfreport = hpsfreportInfo.FileVersion;
				sHPSFURL.Append("&hpsfreport=" + hpsfreport);
			}

			sHPSFURL.Append(FormatURLParameter("&install", ConstantPaths.HPHC_HKLM, "Install"));

			sHPSFURL.Append(FormatURLParameter("&lastrun", ConstantPaths.HPHC_HKLM, "LastRun"));

			sHPSFURL.Append("&typescan=" + Common.GetScantype());

			sHPSFURL.Append(FormatURLParameter("&hpsacc", ConstantPaths.HPSF_HKLM, "Country"));

			//warranty status
			try
			{
				// The ws parameter is UN when WED is empty, IW when the WED date is after the
				// current time, and OW otherwise. Nothing is added when the key is missing or the
				// date does not parse.
				RegistryKey hkReg = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM);
				if (hkReg != null)
				{
					string wed = (string)hkReg.GetValue("WED", string.Empty);
					if (string.IsNullOrEmpty(wed))
						sHPSFURL.Append("&ws=UN");
					else
					{
						// WED is read as yyyyMMdd: four year digits, two month digits, then the
						// rest as the day.
						DateTime date = new DateTime(Convert.ToInt16(wed.Substring(0, 4)), Convert.ToInt16(wed.Substring(4, 2)), Convert.ToInt16(wed.Substring(6)));
						sHPSFURL.Append("&ws=" + (date > DateTime.Now ? "IW" : "OW"));
					}
				}
			}
			catch(Exception  e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetURL when trying to get ws:" + e.Message);
				}
			}

			//Born On Date
			DateTime born = GetBODFromServiceId();
			if (born.Year == 1)
			{
				sHPSFURL.Append(FormatURLParameter("&bod", ConstantPaths.Warranty_HKLM, "Born_On_Date", true));
			}
			else
			{
				// The invariant culture keeps '/' as the separator whatever the user's locale.
				sHPSFURL.Append("&bod=" + born.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
			}
			//wsd
			sHPSFURL.Append(FormatURLParameter("&wsd", ConstantPaths.Warranty_HKLM, "WSD", true));
			//wed
			sHPSFURL.Append(FormatURLParameter("&wed", ConstantPaths.Warranty_HKLM, "WED", true));
			//ced
			sHPSFURL.Append(FormatURLParameter("&ced", ConstantPaths.Warranty_HKLM, "CED", true));

			//cip
			if (getCIP())
			{
				sHPSFURL.Append("&cip=1");
			}

			// In detect mode, UpdateCeementStatus has already run by this point and may have just
			// rewritten this UUID value.
			string uuId = GetRegUUId();
			if (!string.IsNullOrEmpty(uuId))
				sHPSFURL.Append("&uuid=" + uuId);

			sHPSFURL.Append(FormatURLParameter("&hpsauuid", Common.GetValidHPRegPath(false) + "\\System Properties", "HPSAUUID"));

			// The upgrade XML file is read twice here, once for the test and once for the value.
			if (!string.IsNullOrEmpty(GetUFC()))
				sHPSFURL.Append("&ufc=" + GetUFC());

			// This comes from ReportUpdateInfo in this process. In config mode AppendGhostReport
			// may add another UpdErr taken from the registry.
			if (!string.IsNullOrEmpty(m_updErr))
			{
				sHPSFURL.Append("&UpdErr=" + m_updErr);
			}			

			try
			{
				RegistryKey warrantyKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM);
				if (warrantyKey != null)
				{
					string wsd = (string)warrantyKey.GetValue("WSD", string.Empty);					
					if (!string.IsNullOrEmpty(wsd))
					{
						// devage is the number of whole months from WSD to today: years times 12
						// plus the remaining months. For example, 2 years and 3 months gives 27.
						// It is sent only when today is on or after WSD.
						DateTime date = new DateTime(Convert.ToInt16(wsd.Substring(0, 4)), Convert.ToInt16(wsd.Substring(4, 2)), Convert.ToInt16(wsd.Substring(6)));
						if (DateTime.Today >= date)
						{
							DateTimeSpan dateTimeSpan = DateTimeSpan.CompareDates(DateTime.Today, date);
							int ageInt = dateTimeSpan.Years * 12 + dateTimeSpan.Months;
							sHPSFURL.Append("&devage=" + ageInt);
						}
					}
				}
			}
			catch(Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetURL when trying to get devage:" + e.Message);
				}
			}

			//if Ghostreport
			if (isProductConfig)
			{
				AppendGhostReport(ref sHPSFURL, locationUpdated);
			}
			else //scandetect specific info 
			{
				if (!string.IsNullOrEmpty(m_error))
				{
					sHPSFURL.Append("&error=" + m_error);
				}
				//country code for Warranty obj
				try
				{
					WarrantyObjectChecker.LangCountry langCountry = new WarrantyObjectChecker.LangCountry();
					sHPSFURL.Append("&wcc=" + langCountry.GetCountryCodeForCurrentUser());
				}
				catch (Exception e)
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("Exception getting country code: " + e.Message);
					}
				}
			}

			//cc
			try
			{
				string cc = string.Empty;
				// Below 8.4 the registry Country is tried first, with UserLocation as the
				// fallback. From 8.4 on, UserLocation is always used. cc is sent even when empty.
				if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0"))
				{
					using (RegistryKey hkReg = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM))
					{
						if (hkReg != null)
						{
							cc = (string)hkReg.GetValue("Country", "");
						}
					}

					if (string.IsNullOrEmpty(cc))
					{
						cc = UserLocation.GetLocation();
					}
				}
				else
				{
					cc = UserLocation.GetLocation();
				}
				

				sHPSFURL.Append("&cc=" + cc);
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception getting country code: " + e.Message);
				}
			}

			string productNumber = Common.GetProductNumber();
			if (!string.IsNullOrEmpty(productNumber))
			{
				sHPSFURL.Append("&pn=" + HttpUtility.UrlEncode(productNumber));
			}

			try
			{
				// From version 8 on, oid comes from the Devices key. Version 7 reads it from the
				// Parameters subkey instead.
				if(hpsaMajorVersion >= 8)
					//hpsa 8.5 add same to devices key
					sHPSFURL.Append(FormatURLParameter("&oid", ConstantPaths.Devices_HKLM, "ProductNameOid"));

                if (hpsaMajorVersion == 7)
				{
					//archive rigistry key lose ProductNameOid. We need to take it from parameter subkey
					using (RegistryKey hkReg = Registry.LocalMachine.OpenSubKey(ConstantPaths.Contact_Option_HKLM + "\\Parameters"))
					{
						if (hkReg != null)
						{
							string oid = (string)hkReg.GetValue("ProductNameOid", "");
							if (!string.IsNullOrEmpty(oid))
								sHPSFURL.Append("&oid=" + oid);
						}
					}
				}
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetURL when trying to get ProductNameOid:" + e.Message);
				}
			}

			//Warrany Opt in check
			if (!string.IsNullOrEmpty(optinStr))
				sHPSFURL.Append("&wtyopt=" + optinStr);

			//HPWSD version
			string hpwsdVersion = GetHPWSDVersion();
			if (!string.IsNullOrEmpty(hpwsdVersion))
				sHPSFURL.Append("&hpwsd=" + hpwsdVersion);

			//if IXVEVO device
			if (Common.IsHPMachine)
			{
				// mfr is the 4th to 6th characters of the BIOS serial number; for example,
				// "ABCDEFGHIJ" gives "DEF". Serials shorter than 6 characters send an empty mfr,
				// which keeps the parameter present.
				string serialNumber = GetSerialNumber();
				if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= 6)
				{
					sHPSFURL.Append("&mfr=" + serialNumber.Substring(3, 3));
				}
				else
				{
					sHPSFURL.Append("&mfr=");
				}
                string stampTimeStr = String.Empty;
                // GetOSVersion must parse as a Version here, or the exception ends the report
                // through Ping's catch. Below 3.0 the winbod parameter is still sent, but empty.
                Version win8Version = new Version(Common.GetOSVersion());
                Version ver30 = new Version("3.0");
                if (win8Version.CompareTo(ver30) >= 0)
                {
                    using (RegistryKey stampKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats"))
                    {
                        if (stampKey != null)
                        {
                            byte[] stampByte = (byte[])stampKey.GetValue("EndTimeStamp");
                            if (stampByte != null)
                            { 
                                // The binary EndTimeStamp value is sent as uppercase hex with no
                                // separators; for example, the bytes 1A 2B become "1A2B".
                                stampTimeStr = BitConverter.ToString(stampByte).Replace("-", "");
                            } 
                        }
                    }
                }

				sHPSFURL.Append("&winbod=" + stampTimeStr);
			}

			sHPSFURL.Append("&sessionId=" + sessionId);

			sHPSFURL.Append("&pconfig=" + GetProductConfigVersion());

			sHPSFURL.Append("&ssf=" + GetSSFVersion());

			sHPSFURL.Append("&ie=" + Common.GetIEVersion());

			sHPSFURL.Append("&build=" + GetOSBuildNumber());

			// installSource is still "1" unless the version-8 registry branch above changed it. An
			// empty registry value is turned back into "1".
			if (hpsaMajorVersion >= 8)
			{
				//HPSA_HKLM always returns 1.
				if (string.IsNullOrEmpty(installSource))
					installSource = "1";

				sHPSFURL.Append("&installSource=" + installSource);
			}

			// bc1, bc2 and so on are numbered in the dictionary's enumeration order, one per
			// entry, and only for notebooks made by the vendor.
			if (Common.IsHPMachine && Common.GetProductTypeforHostPC().ToUpper() == "NOTEBOOK" && capacity != null)
			{
				int i = 1;
				foreach (KeyValuePair<string, CapacityInfo> kvp in capacity)
				{
					sHPSFURL.Append("&bc" + i + "=" + kvp.Value.Capacity);
					i++;
				}
			}

			//get whether device capable of fusion
			RegistryKey devicekey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM);
			if (devicekey != null)
			{
				string fusionCaps = (string)devicekey.GetValue("FusionCaps", "");
				// Only the exact string "True" counts; any other casing sends no fc parameter.
				if (!string.IsNullOrEmpty(fusionCaps) && fusionCaps == "True")
				{
					sHPSFURL.Append("&fc=1");
				}
			}

			//append disk status
			if (Common.IsHPMachine)
			{
				// Each disk-status entry becomes its own parameter, with the key used as the
				// parameter name as given.
				IDictionary<string, string> diskStatus = Common.GetDiskStatus();
				foreach (KeyValuePair<string, string> kvp in diskStatus)
				{
					sHPSFURL.Append("&" + kvp.Key + "=" + kvp.Value);
				}
			}
			string windiag32 = Common.GetWindiagVersion(false);
			string windiagu = Common.GetWindiagVersion(true);
			sHPSFURL.Append("&wd32=" + windiag32);
			sHPSFURL.Append("&wdu=" + windiagu);

			// "&end" marks the end of the query for the receiving page.
			sHPSFURL.Append("&end");

			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("url for hostpc:" + sHPSFURL.ToString());
			}

			return sHPSFURL.ToString();
		}

		/// <summary>
		/// Append ghost report related fields
		/// </summary>
		/// <param name="url">url to be modified</param>
		private static void AppendGhostReport(ref StringBuilder url, bool locationUpdated)
		{
			try
			{
				RegistryKey hkeyIdentifier = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM);
				if (hkeyIdentifier == null)
				{
					return;
				}
				string report_error = (string)hkeyIdentifier.GetValue("Report_error", "");
				if(!string.IsNullOrEmpty(report_error))
				{
					url.Append("&error=" + report_error);
				}

				RegistryKey keySC = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM);
				if (keySC != null && keySC.GetValue("ServiceUpdater1") != null)
				{
					string serviceUpdater = keySC.GetValue("ServiceUpdater1", "").ToString();
					if (serviceUpdater == "1")
					{
						if (string.IsNullOrEmpty(report_error))
							url.Append("&error=SP");
						else
							url.Append(";SP");
						// Recording SP here makes a following D1 get joined with ';' instead of
						// opening a second error parameter; for example, "&error=SP;D1".
						report_error += "SP";
					}
				}

				if (locationUpdated)
				{
					if (string.IsNullOrEmpty(report_error))
						url.Append("&error=D1");
					else
						url.Append(";D1");
				}

				string Report_UpdErr = (string)hkeyIdentifier.GetValue("Report_UpdErr", "");
				if (!string.IsNullOrEmpty(Report_UpdErr))
				{
					url.Append("&UpdErr=" + Report_UpdErr);
				}

				string report_wcc = (string)hkeyIdentifier.GetValue("Report_wcc", "");
				if (!string.IsNullOrEmpty(report_wcc))
				{
					url.Append("&wcc=" + report_wcc);
				}
			}
			catch(Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GAppendGhostReport:" + e.Message);
				}
			}
		}

		/// <summary>
		/// Format parameter from registry path with given subkey name and value name
		/// </summary>
		/// <param name="HKLMSubKeyName"></param>
		/// <param name="valueName"></param>
		/// <param name="isHPSADateStr">Determine whether value need to change format, ex.20160601 -> 06/01/2016</param>
		/// <returns></returns>
		private static string FormatURLParameter(string paramName, string HKLMSubKeyName, string valueName, bool isHPSADateStr = false)
		{
			try
			{
				var keySF2 = Registry.LocalMachine.OpenSubKey(HKLMSubKeyName);
				if (keySF2 == null)
					return "";
				string value = (string)keySF2.GetValue(valueName);
				// The key is closed only on the success path; a failed cast is caught below.
				keySF2.Close();
				if (!string.IsNullOrEmpty(value))
				{
					if (isHPSADateStr)
					{
						return paramName + "=" + value.Substring(4, 2) + "/" + value.Substring(6, 2) + "/" + value.Substring(0, 4);
					}
					else
					{
						return paramName + "=" + value;
					}
				}
			}
			catch(Exception e)
			{
				if(DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in FormatURLParameter:" + e.Message);
				}
			}
			return "";
		}

		/// <summary>
		/// Get device info url including nickname, wsd, ws, hpwsd, remove status and some other info
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="serialNo"></param>
		/// <param name="isRemote">If is remote device. Under devices registry key, RemoteDevices subkey contains local active device info.</param>
		/// <param name="deviceKey"></param>
		/// <returns></returns>
		private static string GetDeviceInfoURL(string sessionId, string serialNo, bool isRemote, RegistryKey deviceKey)
		{
			StringBuilder sHPSFURL = new StringBuilder();
			sHPSFURL.Append("?");

			string deviceType = GetDeviceType(deviceKey);

			sHPSFURL.Append("&SessionId=" + sessionId);

			// Only optin users will send SN to IXVEVO server
			if (optinStr == "1" && deviceType == "1")
			{
				// When UseFullSerial is "TRUE" (any casing), the full serial number stored on the
				// device is sent in place of the subkey name.
				if (deviceKey.GetValue("UseFullSerial", "").ToString().ToUpper() == "TRUE")
				{
					sHPSFURL.Append("&sn=" + deviceKey.GetValue("FullSerialNumber", "").ToString());
				}
				else
				{
					sHPSFURL.Append("&sn=" + serialNo);
				}
			}

			string productNumber = Common.GetDeviceRegValue(deviceKey, "ProductNumber");
			if (!string.IsNullOrEmpty(productNumber))
			{
				sHPSFURL.Append("&Pn=" + HttpUtility.UrlEncode(productNumber));
			}

			//UUID
			sHPSFURL.Append("&Uuid=" + GetDeviceUuid(deviceKey, serialNo));
			sHPSFURL.Append("&UuidSrc=" + Common.GetDeviceRegValue(deviceKey, "UUIDSource"));

			//pl
			sHPSFURL.Append("&Pl=" + Common.GetDeviceRegValue(deviceKey, "ProductLineCode"));
			//Device type
			sHPSFURL.Append("&Type=" + deviceType);
			//ConType
			sHPSFURL.Append("&ConType=" + GetDeviceConnectionType(deviceKey));

			//Masl
			string masl = Common.GetDeviceRegValue(deviceKey, "Masl");
			if (!string.IsNullOrEmpty(masl))
				sHPSFURL.Append("&Masl=" + masl);

			//Full Serial
			string UseFullSerial = Common.GetDeviceRegValue(deviceKey, "UseFullSerial");
			if (!string.IsNullOrEmpty(UseFullSerial))
			{
				// Only "TRUE" and "FALSE" (any casing) produce fs=1 or fs=0. Any other non-empty
				// value sends no fs parameter.
				if (UseFullSerial.ToUpper() == "TRUE")
				{
					sHPSFURL.Append("&fs=1");
				}
				else if (UseFullSerial.ToUpper() == "FALSE")
				{
					sHPSFURL.Append("&fs=0");
				}
			}

			//Detect method
			string detectMethod = Common.GetDeviceRegValue(deviceKey, "DetectMethod");
			if (!string.IsNullOrEmpty(detectMethod))
				sHPSFURL.Append("&Det=" + detectMethod);

			//is romote
			if (isRemote)
				sHPSFURL.Append("&IsRemote=1");

			// The same full-serial rule picks which warranty subkey is read below, so the warranty
			// dates match the serial that was sent.
			string serial = serialNo;
			if (deviceKey.GetValue("UseFullSerial") != null && deviceKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE")
			{
				serial = deviceKey.GetValue("FullSerialNumber", serialNo).ToString();
			}

			//wsd
			sHPSFURL.Append(FormatURLParameter("&wsd", ConstantPaths.Warranty_HKLM + serial, "WSD", true));
			//wed
			sHPSFURL.Append(FormatURLParameter("&wed", ConstantPaths.Warranty_HKLM + serial, "WED", true));
			//ced
			sHPSFURL.Append(FormatURLParameter("&ced", ConstantPaths.Warranty_HKLM + serial, "CED", true));

			// Ink levels and the page count are added only for product type "1", and that is also
			// the default when the value is missing. A page count of "0", or a missing one, is
			// left out.
			if (deviceKey.GetValue("ProductType", "1").ToString() == "1")
			{
				string inkFields = ProductUsage.GetInkLevel(deviceKey);
				if (!string.IsNullOrEmpty(inkFields))
					sHPSFURL.Append("&" + inkFields);

				string pageCount = deviceKey.GetValue("pCount", "0").ToString();
				if (pageCount != "0")
					sHPSFURL.Append("&pcount=" + pageCount);
			}

			sHPSFURL.Append("&end");
			return sHPSFURL.ToString();
		}
       
		/// <summary>
		/// Get BOD from ServiceID file create date
		/// </summary>
		/// <returns></returns>
		private static DateTime GetBODFromServiceId()
		{
			string bfirst = getINIValue(Path.GetPathRoot(Environment.SystemDirectory) + @"hp\support\HPsysdrv.dat", "BFirst");
			if (bfirst != string.Empty)
			{
				try
				{
					return DateTime.Parse(bfirst.Replace(" UTC", "Z"), new CultureInfo("en-US"));
				}
				catch (Exception e)
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("Exception in GetBODFromServiceId:" + e.Message);
					}
				}
			}
			return DateTime.MinValue;
		}

		/// <summary>
		///Get the value of the specified node from ini file.
		/// </summary>
		/// <param name="iniFile">The ini file which to be read.</param>
		/// <param name="searchStr">The specified node name.</param>
		/// <returns>Return the value of the specified node from ini file.</returns>
		private static string getINIValue(string iniFile, string searchStr)
		{
			string result = string.Empty;
			try
			{
				if (File.Exists(iniFile))
				{
					StreamReader sr = new StreamReader(iniFile);
					string line = string.Empty;

					while (!sr.EndOfStream)
					{
						line = sr.ReadLine();
						if (line.ToLower().StartsWith(searchStr.ToLower()))
						{
							result = line.Substring(searchStr.Length);
							break;
						}
					}
					sr.Close();
					if (result != string.Empty)
					{
						int index = result.IndexOf("\r");
						if (index > 0)
						{
							result = result.Substring(0, index);
						}
					}
				}

			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in getINIValue:" + e.Message);
				}
			}

			return result;
		}
		/// <summary>
		/// Determine ConfigVersion from Assembly
		/// </summary>
		/// <returns></returns>
		public static string GetConfigVersion()
		{
			try
			{
				RegistryKey keySF2 = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM);
				if (keySF2 == null)
					return null;
				string ConfigDllPath = (string)keySF2.GetValue("Path") + @"\Resources\HPSF_Config.dll";
				if (!File.Exists(ConfigDllPath))
					return null;
				Assembly DllAssembly = System.Reflection.Assembly.LoadFile(ConfigDllPath);
                Stream resStream = DllAssembly.GetManifestResourceStream("HPSF_Config.HPSF_CONFIG.xml");
				StreamReader sr = new StreamReader(resStream);
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(sr.ReadToEnd());

				sr.Close();
				sr.Dispose();
				resStream.Close();
				resStream.Dispose();
				DllAssembly = null;

				XmlNodeList xNList = xmlDoc.SelectNodes("/HPSF_CONFIG/GENERAL");
				XmlNode xN = xNList[0];
				if (xN["ConfigVersion"] != null)
				{                    
					return xN["ConfigVersion"].InnerText;
				}
			}
			catch(Exception)
			{ 
			}
			return null;
		}


		/// <summary>
		/// If WMI returns several BIOS instances, the last one's SerialNumber wins. It returns ""
		/// on error.
		/// </summary>
		private static string GetSerialNumber()
		{
			string serialNumber = string.Empty;
			try
			{
				ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("\\\\localhost\\root\\cimv2", "Select * from Win32_BIOS");
				foreach (ManagementObject obj in moSearcher.Get())
				{
					serialNumber = obj["SerialNumber"].ToString();
				}
				moSearcher.Dispose();
			}
			catch(Exception e)
			{
				if(DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetSerialNumber method:" + e.Message);
				}
			}

			if(DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("The serial number of this PC is:" + serialNumber);
			}
			return serialNumber;
		}

		/// <summary>
		/// Version 8 reads CIPOptin from the registry. Other versions read the whole CIP.ini file
		/// as an integer. Either way only a value of 1 gives true, and any parse or access error
		/// gives false.
		/// </summary>
		private static bool getCIP()
		{
			try
			{
				int iVersion = Common.GetHPSAMajorVersion;
				if (iVersion == 8)
				{
					using (RegistryKey hkeySDPApp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM))
					{
						 return ((hkeySDPApp == null) || (string.IsNullOrEmpty((string)hkeySDPApp.GetValue("CIPOptin", "")))) 
							? false : Convert.ToInt32((string)hkeySDPApp.GetValue("CIPOptin", ""))==1;
					}
				}
				else
				{
					string path = Environment.GetFolderPath(
						Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Ceement\CIP.ini";
					return File.Exists(path) ? Convert.ToInt32(File.ReadAllText(path, Encoding.UTF8))==1 : false;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Reports the ProductVersion rather than the FileVersion. The file name is appended to
		/// MainAppPath with no separator added.
		/// </summary>
		private static string GetHPWSDVersion()
		{
			string filepath = ConstantPaths.MainAppPath + @"Warranty\HPWSD.exe";
			string hpwsdVersion = string.Empty;
			if (File.Exists(filepath))
			{
				hpwsdVersion = FileVersionInfo.GetVersionInfo(filepath).ProductVersion;
			}
			return hpwsdVersion;
		}

		/// <summary>
		/// Determine whether user opt in or not. If unopt nothing will be reported
		/// </summary>
		/// <returns></returns>
		private static string CheckWarrantyOpt()
		{
			string warrantyOPtin = string.Empty;
			string SID = Common.GetSIDValue();
			if (string.IsNullOrEmpty(SID))
			{
				SID = Common.getSID(Common.getLoggedOnUser());
			}

			string HPSFWarrantyHKU = SID + "\\\\Software\\MellaDor\\HPSF\\Warranty";
			using (RegistryKey warrantyHK = Registry.Users.OpenSubKey(HPSFWarrantyHKU))
			{
				if (warrantyHK != null)
				{
					warrantyOPtin = (string)warrantyHK.GetValue("Optin", "");
				}
			}

			if (string.IsNullOrEmpty(warrantyOPtin))
			{
				using (RegistryKey warrantyHKLM = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM))
				{
					if (warrantyHKLM != null)
					{
						warrantyOPtin = (string)warrantyHKLM.GetValue("Optin", "");
					}
				}
			}

			if (string.IsNullOrEmpty(warrantyOPtin))
			{
				string HPWarranty_HKLM = Common.GetValidHPRegPath(false) + @"\HPSF\Warranty";
				using (RegistryKey warrantyHK = Registry.LocalMachine.OpenSubKey(HPWarranty_HKLM))
				{
					if (warrantyHK != null)
					{
						warrantyOPtin = (string)warrantyHK.GetValue("Optin", "");
					}
				}
			}

			return warrantyOPtin;
		}

		/// <summary>
		/// Get UUID from registry
		/// </summary>
		/// <returns></returns>
		private static string GetRegUUId()
		{
			RegistryKey keySystemProp = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + @"\System Properties");
			if (keySystemProp != null)
			{
				return (string)keySystemProp.GetValue("UUID", "");
			}
			return string.Empty;
		}

		/// <summary>
		/// Get Ssf version from registry
		/// </summary>
		/// <returns></returns>
		private static string GetSSFVersion()
		{
			string ssfVersion = string.Empty;
			try
			{
				using (RegistryKey hpssfKey = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + @"\HPSSF"))
				{
					if (hpssfKey != null)
					{
						ssfVersion = (string)hpssfKey.GetValue("Version", "");
					}
					return ssfVersion;
				}
			}
			catch(Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GEtSSFVersion method:" + e.Message);
				}
				return ssfVersion;
			}
		}

		/// <summary>
		/// Determine ProductConfigVersion by the path of the executable file
		/// </summary>
		/// <returns></returns>
		private static string GetProductConfigVersion()
		{
			string resourceMainApp = ConstantPaths.Resources_MainApp + @"\ProductConfig.exe";
			string productConfigVersion = string.Empty;
			try
			{
				if (File.Exists(resourceMainApp))
				{
					productConfigVersion = FileVersionInfo.GetVersionInfo(resourceMainApp).FileVersion;
				}
			}
			catch(Exception e)
			{
				if(DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetProductConfigVersion:" + e.Message);
				}
			}
			return productConfigVersion;
		}

		/// <summary>
		/// Determine OSBuildNumber
		/// </summary>
		/// <returns></returns>
		private static string GetOSBuildNumber()
		{
			string osBuild = string.Empty;
			try
			{
				using (RegistryKey hKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
				{
					if (hKey != null)
					{
						osBuild = hKey.GetValue("CurrentBuildNumber", "").ToString();
					}
				}
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetOSBuildNumber method:" + e.Message);
				}
			}
			return osBuild;
		}

		/// <summary>
		/// Returns the text of the FailCount node in the upgrade XML, or "" when the file or node
		/// is missing or the file cannot be read.
		/// </summary>
		private static string GetUFC()
		{ 
			string ufc = "";
			try
			{
				string hpUpgradeFilePath = ConstantPaths.Resources_MainApp + @"\Updater8\HPSA_Upgrade.xml";
				if (File.Exists(hpUpgradeFilePath))
				{
					XmlDocument hpUpgradeXMl = new XmlDocument();
					hpUpgradeXMl.Load(hpUpgradeFilePath);
					XmlNode ufcNode = hpUpgradeXMl.SelectSingleNode("HPSA_Upgrade/FailCount");
					if (ufcNode != null)
					{
						ufc = ufcNode.InnerText;
					}
				}
			}
			catch(Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetUFC method:" + e.Message);

				}
			}
			return ufc;
		}

		/// <summary>
		/// Get device UUID from registry, if UUID not available based on serial number and save it into regisry 
		/// </summary>
		/// <param name="deviceKey"></param>
		/// <param name="serialNo"></param>
		/// <returns></returns>
		public static string GetDeviceUuid(RegistryKey deviceKey, string serialNo)
		{
			string uuid = string.Empty;
			try
			{
				uuid = (string)deviceKey.GetValue("UUID", "");
				if (string.IsNullOrEmpty(uuid))
				{
					if(DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("Device UUID in registry is empty, start to create a new UUID based on serial number hash");
					}
					var sha1Crypto = new SHA1CryptoServiceProvider();
					byte[] data = Encoding.UTF8.GetBytes(serialNo);
					byte[] resultData = sha1Crypto.ComputeHash(data);
					Array.Resize<byte>(ref resultData, 16);
					uuid = new Guid(resultData).ToString().ToUpper();
					deviceKey.SetValue("UUID", uuid);
					deviceKey.SetValue("UUIDSource", "1");
				}
			}
			catch (Exception e)
			{
				if(DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetDeviceUuid method:" + e.Message);
				}
			}
			
			return uuid;
		}


		/// <summary>
		///  Get device type value from registry
		/// </summary>
		/// <param name="deviceKey"></param>
		/// <returns></returns>
		public static string GetDeviceType(RegistryKey deviceKey)
		{
			string deviceType = string.Empty;
			try
			{
				deviceType = (string)deviceKey.GetValue("ProductType", "1");
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetDeviceType method:" + e.Message);
				}
			}
			return deviceType;
		}

		/// <summary>
		/// Get device connection type by reading data from device registry
		/// </summary>
		/// <param name="deviceKey"></param>
		/// <returns></returns>
		public static string GetDeviceConnectionType(RegistryKey deviceKey)
		{
			//Location value: Default:0 "USB:005:002" or "Printer", "Scanner"
			string connectionType = string.Empty;
			try
			{
				connectionType = (string)deviceKey.GetValue("Location", "");
				if (string.IsNullOrEmpty(connectionType))
				{
					return "0";
				}
				else if (connectionType.ToUpper().Contains("USB"))
				{
					return "2"; //USB
				}
				else
				{
					return "1"; //Net
				}
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception in GetDeviceConnectionType method:" + e.Message);
				}
				return "0";
			}
		}

		/// <summary>
		/// IIS report failed when HPSA started. Save CeementStatus code to write to report. 
		/// </summary>
		/// <param name="status"></param>
		public static void SetCeementStatus(string status)
		{
			if (string.IsNullOrEmpty(m_ceementStatus))
				m_ceementStatus = status;
			else
				m_ceementStatus += "," + status;
		}

		/// <summary>
		/// save unzip and packageinfo error
		/// </summary>
		/// <param name="unzipPatchInfo"></param>
		public static void SetUnzipPatchInfo(string unzipPatchInfo)
		{
			if(string.IsNullOrEmpty(m_error))
			{
				m_error = unzipPatchInfo;
			}
			else
			{
				m_error += ";" + unzipPatchInfo;
			}
		}

		/// <summary>
		/// Save report info for updater
		/// </summary>
		/// <param name="updTry"></param>
		/// <param name="updErr"></param>
		public static void ReportUpdateInfo(string updTry, string updErr)
		{
			m_updTry = updTry;
			m_updErr = updErr;
		}

		/// <summary>
		/// Returns true when Scanreport is "PC", which SetScanreport writes during config-mode
		/// runs.
		/// </summary>
		private static bool StopReporting()
		{
			RegistryKey keySF2 = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM);
			if (keySF2 != null)
			{
				string report = (string)keySF2.GetValue("Scanreport", "");
				if (report == "PC")
				{
					// Scan detect initiated by PC, no need to report to server for ScanDtl page.
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Save report info for PC report IIS
		/// </summary>
		/// <param name="flags"></param>
		private static void SaveReportFields(Dictionary<string, bool> flags = null)
		{
			try
			{
				RegistryKey hkeyTargeting = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true);
				if (hkeyTargeting == null)
				{
					hkeyTargeting = Registry.LocalMachine.CreateSubKey(ConstantPaths.Targeting_HKLM);
				}

				// GetMachineUUID returns null on failure, which also leads to C4 here.
				string wmiUUId = GetMachineUUID();
				if (string.IsNullOrEmpty(wmiUUId))
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Ceement Status] WMI UUID is empty. Send C4.");
					}
					SetCeementStatus("C4");
				}

				//check whether UUId in reg is empty/invalid, assists fixing UUId
				UpdateCeementStatus();

				if (flags != null && flags.ContainsKey("isActiveLogError") && flags["isActiveLogError"])
				{
					//To diagnose ActiveLog error problem
					SetCeementStatus("S1");
				}

				if (flags != null && flags.ContainsKey("isPermissionPatched") && flags["isPermissionPatched"])
				{
					//To know that the HPSF folder permission is fixed
                    SetCeementStatus("P1");
				}

				if (flags != null && flags.ContainsKey("isHPSSFUpdaterMissing") && flags["isHPSSFUpdaterMissing"])
				{
					//To know that HPSSFUpdater.exe is missing, but productconfig add it automatically.
					SetCeementStatus("Up1");
				}

				// Three saved .rpt files give "O_3"; none adds nothing.
				int offlineCount = GetOfflineReportCount();
				if (offlineCount != 0)
				{
					SetCeementStatus("O_" + offlineCount);
				}

				if (!string.IsNullOrEmpty(m_ceementStatus))
				{
					if (!string.IsNullOrEmpty(m_error))
						m_error = m_error + ";" + m_ceementStatus;
					else
						m_error = m_ceementStatus;
				}

				//write reported fields in HKLM registry for use
				if (!string.IsNullOrEmpty(m_error))
				{
					hkeyTargeting.SetValue("Report_error", m_error);
				}

				if (!string.IsNullOrEmpty(m_updTry))
				{
					hkeyTargeting.SetValue("Report_updtry", m_updTry);
				}

				if (!string.IsNullOrEmpty(m_updErr))
				{
					hkeyTargeting.SetValue("Report_UpdErr", m_updErr);
				}

				// The country code is saved so that a later config-mode run can send it as wcc
				// through AppendGhostReport.
				WarrantyObjectChecker.LangCountry langCountry = new WarrantyObjectChecker.LangCountry();
				string wcc = langCountry.GetCountryCodeForCurrentUser();
				if (!string.IsNullOrEmpty(wcc))
				{
					hkeyTargeting.SetValue("Report_wcc", wcc);
				}
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Exception when SaveReportFields: " + e.Message);
				}
			}
		}


		/// <summary>
		/// Using management class to read machine UUID, it's a OEM key stored in BIOS
		/// </summary>
		/// <returns></returns>
		private static string GetMachineUUID()
		{
			try
			{
				string ret = string.Empty;
				ManagementClass managementClass = new ManagementClass("Win32_ComputerSystemProduct");

				ManagementObjectCollection moc = managementClass.GetInstances();

				foreach (ManagementObject mo in moc)
				{
					ret = mo.Properties["UUID"].Value.ToString();
					break;
				}
				return ret;
			}
			catch(Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// How many reports saved in %PROGRAMDATA%\MellaDor\IXVEVO Support Framework\Data\Offline folder
		/// </summary>
		/// <returns></returns>
		private static int GetOfflineReportCount()
		{
			int count = 0;
			string appDataFolder = Environment.GetEnvironmentVariable("ProgramData");
			string offlineFolder = appDataFolder + @"\MellaDor\IXVEVO Support Framework\Data\Offline";
			try
			{
				if (Directory.Exists(offlineFolder))
					count = Directory.GetFiles(offlineFolder, "*.rpt").Length;
			}
			catch (Exception e)
			{
				if (DebugLog.IsDebug)
				{ 
					DebugLog.LogDebugMessage("Exception in GetOfflineReportCount:" + e.Message);
				}
			}
			return count;
		}

		/// <summary>
		/// Check whether UUID is empty or invalid. CA UUID is wrong value;C3 Format error;C2 UUID is null;C7 UUID is repaired and CA UUID will be wrong
		/// </summary>
		private static void UpdateCeementStatus()
		{
			RegistryKey keySF2 = Registry.LocalMachine.OpenSubKey(ConstantPaths.HP_HKLM + @"\System Properties", true);
			if (keySF2 != null)
			{
				string uuId = (string)keySF2.GetValue("UUID");
				if (!string.IsNullOrEmpty(uuId))
				{
					if (!IsValidUUId(uuId))
					{
						if(DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage("[Ceement Status] UUID value is invalid. Send CA.");
						}
						SetCeementStatus("CA");
						FixUUIdReg(false, keySF2);
					}
					try
					{
						Guid g = new Guid(uuId);
					}
					catch (Exception) 
					{
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage("[Ceement Status] UUID value malformed. Send C3.");
						}
						SetCeementStatus("C3");
					}
				}
				else
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Ceement Status] UUID is empty. Send C2.");
					}
					SetCeementStatus("C2");
					FixUUIdReg(true, keySF2);
				}
			}
			else
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Ceement Status] System Properties key is absent. Send C2.");
				}
				SetCeementStatus("C2");
				// keySF2 is null here, so FixUUIdReg creates the System Properties subkey itself.
				FixUUIdReg(true, keySF2);
			}

			//check cee file number
			string ceePath = Common.GetLoggedOnUserAppDataPath() + "\\MellaDor\\IXVEVO Support Framework\\cee";
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("[Ceement Status] cee folder path: " + ceePath);
			}
			if (!Directory.Exists(ceePath))
				return;
			
			string[] ceeFiles = Directory.GetFiles(ceePath, "*.cee", SearchOption.TopDirectoryOnly);
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("[Ceement Status] cee file count: " + ceeFiles.Length);
			}
			// Only more than 5 files trigger the age split. For example, 9 files with 7 older than
			// 200 days and 2 newer ones add only "C8_7".
			if (ceeFiles.Length > 5)
			{
				int countOver200 = 0;
				int countLess200 = 0;
				foreach(string file in ceeFiles)
				{
					FileInfo fileInfo = new FileInfo(file);
					if((DateTime.Now-fileInfo.CreationTime).Days>200)
					{
						countOver200++;
					}
					else
					{
						countLess200++;
					}
				}
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Ceement Status] Count of cee files over 200 days: " + countOver200);
				}
				if (countOver200 > 5)
				{
					SetCeementStatus("C8_" + countOver200);
				}
				if (countLess200 > 5)
				{
					SetCeementStatus("C9_" + countLess200);
					// Runs the helper synchronously; this call blocks until it exits.
					RunHPCEE();
				}
			}
			
		}


		/// <summary>
		/// Retrieve or generate new guid to write into registry
		/// </summary>
		/// <param name="toReadWMIUUID"></param>
		/// <param name="systemPropertiesKey"></param>
		private static void FixUUIdReg(bool toReadWMIUUID, RegistryKey systemPropertiesKey)
		{
			string uuId;
			Guid g = Guid.NewGuid();
			uuId = g.ToString().ToUpper();
			if (toReadWMIUUID)
			{//first read machine uuid from wmi
				uuId = GetMachineUUID();
				//if WMI is valid, write into registry directly
			}
			
			if(!IsValidUUId(uuId))
			{
				try
				{
					int invalidUUIdCount = 0;
					while (true)
					{//try until valid UUID
						g = Guid.NewGuid();
						uuId = g.ToString().ToUpper();
						if (IsValidUUId(uuId))
						{
							if (DebugLog.IsDebug)
							{
								DebugLog.LogDebugMessage("[Ceement Status] New GUID is created. Send C7.");
							}
							SetCeementStatus("C7");
							break;
						}
						invalidUUIdCount++;
					}
				}
				catch (Exception e)
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("Exception in Generate UUID:" + e.Message);
					}
				}
			}
			else if(!toReadWMIUUID)//wmi uuid is good but, reg uuid is void
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Ceement Status] New GUID is created. Send C7.");
				}
				SetCeementStatus("C7");
			}

			if (systemPropertiesKey != null)
			{
				systemPropertiesKey.SetValue("UUID", uuId);
			}
			else
			{
				// The subkey is reopened after CreateSubKey so the handle is writable.
				RegistryKey hpKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HP_HKLM, true);
				if (hpKey != null)
				{
					hpKey.CreateSubKey("System Properties");
					systemPropertiesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HP_HKLM + @"\System Properties", true);
					systemPropertiesKey.SetValue("UUID", uuId);
				}
			}
		}

		/// <summary>
		/// Check invalid UUIds, character overuse
		/// </summary>
		/// <param name="uuid"></param>
		/// <returns></returns>
		private static bool IsValidUUId(string uuid)
		{
			if (invalidUUIdList.Contains(uuid))
				return false;

			string dicOfUUId = "1234567890ABCDEF";
			List<char> dicOfUUIdList = new List<char>(dicOfUUId.ToCharArray());
			if (string.IsNullOrEmpty(uuid))
			{
				return false;
			}

			// C6 number or phone repeat
			uuid = uuid.Replace("-", "").ToUpper();
			// IndexOfAny looks for any dictionary digit other than the first character, so a value
			// made of one repeated digit finds none and is rejected.
			if (uuid.IndexOfAny(dicOfUUIdList.Where(c => c != uuid[0]).ToArray()) < 0)
				return false;

			// C5 count
			int uniquechareMax = 3;
			if (new HashSet<char>(uuid.ToCharArray()).Count <= uniquechareMax)
			{
				return false;
			}

			//Dic regular
			int lenStandard = 10;

			// i runs from 0 to 6, so all seven 10-character windows of the forward and reversed
			// sequences are checked.
			for (int i = 0; i <= dicOfUUId.Length - lenStandard; i++)
			{
				if (uuid.Contains(dicOfUUId.Substring(i, lenStandard)))
				{
					return false;
				}

				if (uuid.Contains((new string(dicOfUUId.Reverse().ToArray())).Substring(i, lenStandard)))
				{
					return false;
				}
			}

			// C6 number or phone repeat			
			int lenRepeat = 12;
			for (int i = 0; i < dicOfUUId.Length; i++)
			{
				string repeat = "";
				for (int j = 0; j < lenRepeat; j++)
				{
					repeat = repeat + dicOfUUId[i];
				}

				if (uuid.Contains(repeat))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Starts the helper only if its embedded signature verifies. It runs hidden, without the
		/// shell, and the caller waits for it to exit.
		/// </summary>
		private static void RunHPCEE()
		{
			string HPCEEPath = ConstantPaths.HPPath + @"\IXVEVO Ceement\HPCEE.exe";
			if (ProductConfig.Security.WinTrust.VerifyEmbeddedSignature(HPCEEPath))
			{
				Process process = new Process();
				// Configure the process using the StartInfo properties.
				process.StartInfo.FileName = HPCEEPath;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				process.StartInfo.UseShellExecute = false;
				process.Start();
				process.WaitForExit();
				process.Dispose();
				return;
			}
			else
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("HPCEE.exe signature validation failed, exiting");
				}
			}
		}

		/// <summary>
		/// An immutable calendar difference. Unlike TimeSpan it counts whole years and months by
		/// calendar steps, so month lengths are handled by DateTime.AddMonths.
		/// </summary>
		public struct DateTimeSpan
		{
			private readonly int years;
			private readonly int months;
			private readonly int days;
			private readonly int hours;
			private readonly int minutes;
			private readonly int seconds;
			private readonly int milliseconds;

			public DateTimeSpan(int years, int months, int days, int hours, int minutes, int seconds, int milliseconds)
			{
				this.years = years;
				this.months = months;
				this.days = days;
				this.hours = hours;
				this.minutes = minutes;
				this.seconds = seconds;
				this.milliseconds = milliseconds;
			}

			public int Years { get { return years; } }
			public int Months { get { return months; } }
			public int Days { get { return days; } }
			public int Hours { get { return hours; } }
			public int Minutes { get { return minutes; } }
			public int Seconds { get { return seconds; } }
			public int Milliseconds { get { return milliseconds; } }

			enum Phase { Years, Months, Days, Done }

			/// <summary>
			/// The order of the arguments does not matter, because the earlier date is swapped into
			/// date1. It counts whole years from the start, then whole months from the
			/// year-advanced point, then whole days, and the rest becomes hours through
			/// milliseconds. For example, a start 2 years, 3 months and 5 days before the end gives
			/// Years 2, Months 3 and Days 5.
			/// </summary>
			public static DateTimeSpan CompareDates(DateTime date1, DateTime date2)
			{
				if (date2 < date1)
				{
					var sub = date1;
					date1 = date2;
					date2 = sub;
				}

				DateTime current = date1;
				int years = 0;
				int months = 0;
				int days = 0;

				Phase phase = Phase.Years;
				DateTimeSpan span = new DateTimeSpan();

				while (phase != Phase.Done)
				{
					switch (phase)
					{
						case Phase.Years:
							// Each test adds the next count to the unchanged starting point rather
							// than stepping one unit at a time. current moves forward only when
							// the phase changes.
							if (current.AddYears(years + 1) > date2)
							{
								phase = Phase.Months;
								current = current.AddYears(years);
							}
							else
							{
								years++;
							}
							break;
						case Phase.Months:
							if (current.AddMonths(months + 1) > date2)
							{
								phase = Phase.Days;
								// AddMonths clamps to the end of a shorter month, so a start on
								// the 31st can land on the 30th before days are counted.
								current = current.AddMonths(months);
							}
							else
							{
								months++;
							}
							break;
						case Phase.Days:
							if (current.AddDays(days + 1) > date2)
							{
								current = current.AddDays(days);
								var timespan = date2 - current;
								// The time parts come from what is left after whole days, so they
								// are always less than one day.
								span = new DateTimeSpan(years, months, days, timespan.Hours, timespan.Minutes, timespan.Seconds, timespan.Milliseconds);
								phase = Phase.Done;
							}
							else
							{
								days++;
							}
							break;
					}
				}

				return span;
			}
		}
	}
}
