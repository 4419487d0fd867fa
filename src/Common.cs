/*
 * Static helpers that read machine, operating system, language and product facts from the Windows
 * registry, WMI, environment variables and the file system. The path helpers rest on Is64BitSystem
 * and Set64BitPath, which put "Wow6432Node\" into registry paths and pick the x86 Program Files
 * folder on 64-bit Windows. The product helpers read values under keys named in ConstantPaths.
 * Most members swallow their exceptions and return a marker such as "", "False", "NULL", "err" or
 * "^1" to "^4", so callers must test for these rather than catch. Nothing is cached: each call
 * queries the registry or WMI again. UILanguage falls back through TestModeLanguage and
 * UILanguageFromThread, and GetWindiagVersion builds on GetHPSAVersion and GetShortcutTarget.
 */
using System.Windows.Forms;
using System;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.Management;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace ProductConfig
{
    class Common
    {
        /// <summary>
        /// Returns the segment that goes right after "SOFTWARE\" in a registry path, so that 64-bit
        /// machines read the 32-bit registry view. The result is either "Wow6432Node\" with its
        /// trailing backslash or "", so callers append the next key name directly. Any exception
        /// gives "", which leaves the path in the native view.
        /// </summary>
        public static string Set64BitPath()
        {
            try
            {
                return Common.Is64BitSystem ? "Wow6432Node\\" : "";
            }
            catch
            {
                return "";
            }
        }

        //check if a machine is x64 bit
        public static bool Is64BitSystem
        {
            get
            {
                // Detects 64-bit Windows by the presence of notepad.exe under syswow64, a folder
                // that exists only there. Path.GetPathRoot gives a root such as "C:\", so the
                // tested path becomes "C:\Windows\syswow64\notepad.exe". The "Windows" folder name
                // is written into the string, not taken from SystemDirectory.
                return File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\syswow64\notepad.exe");
            }
        }

        /// <summary>
        /// Builds a default install folder with a trailing backslash, then prefers the "Path" value
        /// stored under the HPSA key.
        /// </summary>
        public static string MainAppPath
        {
            get
            {

                string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // In a 64-bit process the ProgramFiles special folder is the native one, so on
                // 64-bit Windows the x86 folder on the system drive replaces it.
                if (Is64BitSystem)
                {
                    appPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"Program Files (x86)");
                }
                appPath = appPath + @"\Hewlett" + @"-Calmelix\IXVEVO Support Framework\";

                try
                {

                    // If the key is missing, OpenSubKey returns null and GetValue throws. If the
                    // stored value is not a string, the cast throws. The empty catch turns both
                    // cases into the default built above.
                    return (string)Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM).GetValue("Path", appPath);
                }
                catch
                {
                }

                return appPath;
            }
        }
		
		/// <summary>
		/// Unlike MainAppPath, this never reads the registry and uses GetProgramFilesPath. If that
		/// returns null, the concatenation treats it as empty and the path starts with a backslash.
		/// </summary>
		public static string FrameworkPath
        {
            get
            {
                string appPath = GetProgramFilesPath() + @"\Hewlett-Calmelix\IXVEVO Support Solutions\";
                return appPath;
            }
        }

        /// <summary>
        /// Machine-wide data folder with no trailing separator. GetWindiagVersion appends a path
        /// that begins with a backslash.
        /// </summary>
        public static string ProgramDataPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        }

        //get HPHC UI language
        public static string UILanguage
        {
            // The order of precedence is the registry test override, then the registry "Lang"
            // value, then a mapping of the thread's UI culture.
            get
            {
                // TestModeLanguage returns "False" whenever no valid override exists, so any other
                // value is a real language code.
                if (TestModeLanguage.ToLower() != "false")
                {
                    return TestModeLanguage;
                }
                else
                {
                    try
                    {
                        // A missing HPHC key makes OpenSubKey return null, and GetValue then
                        // throws. The catch below falls back to the thread culture.
                        string langCodeFromReg = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM).GetValue("Lang", "").ToString();
                        Regex re = new Regex(@"[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                        // The regex is not anchored, so the length check is also needed. Together
                        // they accept only exactly "xx-yy" with letters or digits: "de-DE" passes,
                        // "de-DE-1" fails on length and "de_DE" fails the regex. Letter case is
                        // not normalized, so "de-de" is returned as stored.
                        if (langCodeFromReg.Length != 5 || !re.IsMatch(langCodeFromReg))
                        {
                            langCodeFromReg = UILanguageFromThread;
                        }
                        return langCodeFromReg;
                    }
                    catch
                    {
                        return UILanguageFromThread;
                    }
                }

            }
        }

        //get test mode language
        public static string TestModeLanguage
        {
            // Reads the registry override used to force a UI language for testing, or returns the
            // marker "False".
            get
            {
               
                   try
                {
                    
                    // The default "False" has five characters but no hyphen, so it fails the regex
                    // and still comes back as "False". A non-string value makes the cast throw,
                    // which also gives "False".
                    string langCodeFromReg = (string)Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM).GetValue("test_lang", "False");
                    Regex re = new Regex(@"[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                    if (langCodeFromReg.Length != 5 || !re.IsMatch(langCodeFromReg))
                    {
                        return "False";
                    }
                    else
                    {
                        return langCodeFromReg;
                    }
                }
                catch
                {
                    return "False";
                }
            }
        }
        

        //get UI language by thread
        public static string UILanguageFromThread
        {
            // Maps the current UI culture to one of a fixed set of supported "ll-CC" codes,
            // matching on the first two letters.
            get
            {
                // Names are lowercased before matching, so "pt-BR" becomes "pt-br". The invariant
                // culture has an empty name, which skips the switch and gives "en-US".
                string UILanguage = CultureInfo.CurrentUICulture.Name.ToLower();
                if (!string.IsNullOrEmpty(UILanguage))
                {
                    // Only the first two letters select a case, so a three-letter code such as
                    // "haw" is matched as "ha" and falls to the default.
                    switch (UILanguage.Substring(0, 2))
                    {
                        case "ar":
                            return "ar-SA";
                        case "bg":
                            return "bg-BG";
                        // Catalan, Galician and Basque all map to the Spanish code.
                        case "ca":
                        case "gl":
                        case "eu":
                            return "es-ES";
                        case "pt":
                            // Only the exact name "pt-br" gives the Brazilian code; "pt" and
                            // "pt-pt" give "pt-PT".
                            if (UILanguage == "pt-br")
                            {
                                return "pt-BR";
                            }
                            return "pt-PT";
                        case "cs":
                            return "cs-CZ";
                        case "da":
                            return "da-DK";
                        case "et":
                            return "et-EE";
                        case "nl":
                            return "nl-NL";
                        case "en":
                            return "en-US";
                        case "fi":
                            return "fi-FI";
                        case "fr":
                            return "fr-FR";
                        case "de":
                            return "de-DE";
                        case "el":
                            return "el-GR";
                        case "he":
                            return "he-IL";
                        case "hr":
                            return "hr-HR";
                        case "hu":
                            return "hu-HU";
                        case "it":
                            return "it-IT";
                        case "ja":
                            return "ja-JP";
                        case "ko":
                            return "ko-KR";
                        case "lt":
                            return "lt-LT";
                        case "lv":
                            return "lv-LV";
                        // All three Norwegian codes map to the single "nb-NO" resource.
                        case "nb":
                        case "no":
                        case "nn":
                            return "nb-NO";
                        case "pl":
                            return "pl-PL";
                        case "ro":
                            return "ro-RO";
                        case "ru":
                            return "ru-RU";
                        case "sk":
                            return "sk-SK";
                        case "sl":
                            return "sl-SI";
                        // Every Serbian culture maps to "sr-BA", whatever its script or region.
                        case "sr":
                            return "sr-BA";
                        case "zh":
                            // Only the exact names "zh-cn", "zh-hk" and "zh-tw" are told apart. A
                            // script-tagged name such as "zh-Hant-TW" lowercases to "zh-hant-tw",
                            // matches none of them and gives "zh-CN".
                            if (UILanguage == "zh-cn")
                            {
                                return "zh-CN";
                            }
                            else if (UILanguage == "zh-hk")
                            {
                                return "zh-HK";
                            }
                            else if (UILanguage == "zh-tw")
                            {
                                return "zh-TW";
                            }
                            else
                            {
                                return "zh-CN";
                            }
                        case "es":
                            return "es-ES";
                        case "sv":
                            return "sv-SE";
                        case "th":
                            return "th-TH";
                        case "tr":
                            return "tr-TR";
                        case "uk":
                            return "uk-UA";
                        // Any unlisted language, and any culture whose name has fewer than two
                        // characters, ends as "en-US".
                        default:
                            return "en-US";
                    }
                }
                return "en-US";
            }
        }



        /// <summary>
        /// method gets program files path
        /// </summary>
        /// <returns></returns>
        public static string GetProgramFilesPath()
        {
            // A 64-bit process (pointer size 8) or a 32-bit process under WOW64 (which sets
            // PROCESSOR_ARCHITEW6432) gets the x86 folder. Only 32-bit Windows reaches the plain
            // ProgramFiles variable. The result is null if the variable is not defined.
            if (8 == IntPtr.Size
             || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Roaming app data of the account running this process. GetLoggedOnUserAppDataPath builds
        /// the interactive user's path instead.
        /// </summary>
        public static string GetAppDataPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// method returns the vendor registry path, including the Wow6432Node part on 64-bit machines for local use
        /// </summary>
        /// <param name="isRemote"></param>
        /// <returns></returns>
        public static string GetValidHPRegPath(bool isRemote = false)
        {
            // Local paths get the WOW64 segment, giving "SOFTWARE\Wow6432Node\Velvito-Calmelix\"
            // on 64-bit machines. Remote paths always give "SOFTWARE\Velvito-Calmelix\". Both end
            // with a backslash so callers can append a subkey name.
            string regPath = "SOFTWARE\\";
            try
            {
                if (!isRemote)
                {
					regPath = "SOFTWARE\\" + Set64BitPath() + "Velvito" +"-Calmelix\\";
                }
                else
                {
                    regPath = @"SOFTWARE\Velvito" + @"-Calmelix\";
                }
                return regPath;
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetValidHPRegPath method:" + exc.Message, DebugLog.IndentType.None); }
            }
            // Reached only when the try block throws. Callers then get "" rather than a partial
            // path.
            return string.Empty;
        }
		
		 /// <summary>
        /// method returns valid app path string for 32/64-bit machines
        /// e.g: for 32-bits: C:\Program Files\Velvito-Calmelix\PPM 
        /// for 64-bits: : C:\Program Files (x86)\Hewlett-Calmelix\PPM
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetValidHPPath(string path)
        {
            // Swaps the vendor folder name for "IXVEVO" and keeps the swap only if the resulting
            // folder exists; otherwise the input comes back unchanged. string.Replace here is
            // ordinal and case-sensitive.
            try
            {
                string validPath = path.Replace("Velvito" + "-Calmelix", "IXVEVO");
                // A path that ends at the vendor folder itself is checked against its framework
                // subfolder. For example, "C:\Program Files\Velvito-Calmelix" is tested as
                // "C:\Program Files\IXVEVO\IXVEVO Support Framework", yet "C:\Program
                // Files\IXVEVO" is what gets returned.
                if (validPath.EndsWith("IXVEVO"))
                {
                    validPath = validPath + @"\IXVEVO Support Framework";
                }
                if (Directory.Exists(validPath))
                {
                    return path.Replace("Velvito" +"-Calmelix", "IXVEVO");
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetValidHPPath: " + exc.Message, DebugLog.IndentType.None); }
            }
            // A null path makes Replace throw, and the exception is logged; the null is then
            // returned as it came in.
            return path;
        }  

        public static string GetLoggedOnUserAppDataPath()
        {
            // Assumes the profile lives at "<system drive>Users\<name>". When getLoggedOnUser
            // fails, its "NULL" marker yields "C:\Users\NULL\AppData\Roaming".
            return Path.GetPathRoot(Environment.SystemDirectory) + "Users\\" + getLoggedOnUser() + "\\AppData\\Roaming";
        }

        /// <summary>
        /// method for getting 2 code product line from registry
        /// </summary>
        /// <returns></returns>
        public static string GetTwoCodeProuctLineFromRegistry()
        {
            // Returns "" on machines that fail IsHPMachine without touching the registry. The
            // caret codes mark where reading stopped: "^2" means the key is missing, "^3" means
            // the value is empty or absent, "^4" means it is shorter than 11 characters, and "^1"
            // means an exception.
            if (!IsHPMachine)
            {
                return string.Empty;
            }
            try
            {
                RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM);
                if (hpsaKey != null)
                {
                    string productLine = (string)hpsaKey.GetValue("ProductLine", string.Empty);
                    if (!string.IsNullOrEmpty(productLine))
                    {
                        if (productLine.Length >= 11)
                        {
                            // Takes the last two characters, so a 12-character value ending in
                            // "5U" gives "5U". That result is what GetProductAudience looks up in
                            // its lists.
                            return productLine.Substring(productLine.Length - 2, 2);
                        }
                        else
                        {
                            return "^4";
                        }
                    }
                    else
                        return "^3";
                }
                else
                    return "^2";
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetTwoCodeProuctLineFromRegistry method:" + exc.Message, DebugLog.IndentType.None); }
            }
            return "^1";
        }
		
		/// <summary>
		/// Returns the type as a name. "Notebook" is the default only when the key exists but lacks
		/// the value. A missing key, or a non-string value that makes the cast throw, gives "".
		/// </summary>
		public static string GetProductTypeforHostPC()
        {
            string productType = string.Empty;
            try
            {
                using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                {
                    if (hpsaKey != null)
                    {
                        productType = (string)hpsaKey.GetValue("ProductType", "Notebook");
                    }
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetProductTypeFromRegistry method:" + exc.Message, DebugLog.IndentType.None); }
                return productType;
            }
            return productType;
        }

        /// <summary>
        /// Returns the enum name for the numeric "ProductType" value under the Devices key. The key
        /// is opened for write access, so lacking write rights throws and "" is returned.
        /// </summary>
        public static string GetProductTypeFromRegistry()
        {
            string productType = string.Empty;
            try
            {
                using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true))
                {
                    if (deviceKey != null)
                    {
                        productType = (string)deviceKey.GetValue("ProductType", "1");
                    }
                }
                // A stored "5" becomes "Desktop". An undefined number such as "9" stays "9",
                // because Enum.ToObject accepts it and ToString prints the number. A missing key
                // leaves "", which makes Parse throw and returns "". A non-numeric value such as
                // "abc" makes Parse throw after assignment, so "abc" is returned raw.
                productType = Enum.ToObject(typeof(ProductTypeEnum), Int32.Parse(productType)).ToString();
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetProductTypeFromRegistry method:" + exc.Message, DebugLog.IndentType.None); }
                return productType;
            }
            return productType;
        }

        /// <summary>
        /// Checks whether machine is IXVEVO box or not
        /// </summary>
        /// <returns></returns>
        public static bool IsHPMachine
        {
            // True when the WMI manufacturer string matches one of several vendor spellings. A WMI
            // failure yields "" from GetManufacturer and therefore false.
            get
            {
                bool isHPPc = false;
                string manufacturer = GetManufacturer();
                if (!string.IsNullOrEmpty(manufacturer))
                {
                    manufacturer = manufacturer.ToLower();
                    // After lowercasing, this accepts " hp " as an interior word (index above 0),
                    // either vendor spelling, any string that begins with "hp", or one that
                    // contains "solvorix".
                    if (manufacturer.IndexOf(" hp ", 0, manufacturer.Length) > 0 || manufacturer.IndexOf("velvito-calmelix") > -1 || manufacturer.IndexOf("velvito calmelix") > -1 || manufacturer.StartsWith("hp") || manufacturer.IndexOf("solvorix") > -1)
                    {
                        isHPPc = true;
                    }
                }
                return isHPPc;
            }
        }

        /// <summary>
        /// Checks whether HPSA is SA8 or later.
        /// </summary>
        /// <returns></returns>
        public static bool IsHPSA8OrLater
        {
            // Compares only the first character of the "Version" value with 8. "8.3" gives 8 and
            // true, while the default "0.0" gives false. A missing key makes GetValue throw, which
            // gives false.
            get
            {
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM);
                    string version = (string)key.GetValue("Version", "0.0");

                    int majorVersion = Convert.ToInt32(version.Substring(0, 1));
                    if (majorVersion >= 8)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        //get windiag version from registry installed by HPHC
        public static string GetWindiagVersion(bool isUwp)
        {
            // Finds the installed diagnostics version in one of two ways. For the UWP package, it
            // reads the version from the package repository, but only when three prerequisite
            // versions meet their minimums. For the desktop build, it reads the version from the
            // file behind its Start Menu shortcut. There is no try block, so exceptions from these
            // calls go to the caller.
            string windiagVersion = string.Empty;
            if (isUwp)
            {
                string hpSaLauncher = ConstantPaths.Resources_MainApp + @"\HPSALauncher.exe";
                Version SAVersion = new Version(FileVersionInfo.GetVersionInfo(hpSaLauncher).ProductVersion);
                Version HPCVersion = new Version(ProdConfig.PingHP.GetConfigVersion());
                // An empty or null version string, or a missing launcher file, makes one of these
                // constructions throw.
                Version SA4Version = new Version(Common.GetHPSAVersion);
                if (SAVersion >= new Version("8.3.6.0") && SA4Version >= new Version("8.7.0.0") && HPCVersion >= new Version("8.0.8465.0"))
                {
                    // Subkey names under this repository key are package full names of the form
                    // "Name_Version_Arch__PublisherId".
                    string windiagRegistryPath = "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages";
                    RegistryKey windiag64Registry = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(windiagRegistryPath);
                    if (windiag64Registry != null)
                    {
                        foreach (string sub in windiag64Registry.GetSubKeyNames())
                        {
                            if (sub.StartsWith("AD2F1837.HPPCHardwareDiagnosticsWindows"))
                            {
                                string value = sub.Substring((sub.IndexOf("_") + 1));
                                windiagVersion = value.Substring(0, value.IndexOf("_"));
                                break;
                            }
                        }
                        windiag64Registry.Close();
                    }
                }
            }
            else
            {
                // If the shortcut is absent, "" is returned without touching any file.
                string shortCutPath = Common.ProgramDataPath() + @"\Microsoft\Windows\Start Menu\Programs\IXVEVO Help and Support\IXVEVO PC Hardware Diagnostics Windows.lnk";
                if (File.Exists(shortCutPath))
                {
                    string tpath = GetShortcutTarget(shortCutPath);
                    FileVersionInfo wdfile = FileVersionInfo.GetVersionInfo(tpath);
                    windiagVersion = wdfile.ProductVersion;
                }
            }
            return windiagVersion;
        }

        /// <summary>
        /// Gets ShortCut Target path
        /// </summary>
        /// <param name="file">path of .lnk file</param>
        /// <returns>returns target path or empty path.</returns>
        public static string GetShortcutTarget(string file)
        {
            // Resolves a shell link by reading its binary layout directly, with no COM shell
            // object. It returns the local base path from the LinkInfo block, or "" on any error.
            try
            {
                // The extension check ignores case. The exception thrown here is caught below and
                // becomes "".
                if (Path.GetExtension(file).ToLower() != ".lnk")
                {
                    throw new Exception("Supplied file must be a .LNK file");
                }

                FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read);
                using (System.IO.BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    fileStream.Seek(0x14, SeekOrigin.Begin);     // Seek to flags
                    uint flags = fileReader.ReadUInt32();        // Read flags
                    // Bit 0 of the link flags marks a target ID list stored right after the fixed
                    // 0x4C-byte header, prefixed by its 16-bit size.
                    if ((flags & 1) == 1)
                    {                    // Bit 1 set means we have to
                        // skip the shell item ID list
                        fileStream.Seek(0x4c, SeekOrigin.Begin); // Seek to the end of the header
                        uint offset = fileReader.ReadUInt16();   // Read the length of the Shell item ID list
                        fileStream.Seek(offset, SeekOrigin.Current); // Seek past it (to the file locator info)
                    }

                    long fileInfoStartsAt = fileStream.Position; // Store the offset where the file info
                    // structure begins


                    uint totalStructLength = fileReader.ReadUInt32(); // read the length of the whole struct
                    // The 12 skipped bytes are the three LinkInfo fields that come before the
                    // local base path offset.
                    fileStream.Seek(0xc, SeekOrigin.Current); // seek to offset to base pathname
                    uint fileOffset = fileReader.ReadUInt32(); // read offset to base pathname
                                                               // the offset is from the beginning of the file info struct (fileInfoStartsAt)
                    fileStream.Seek((fileInfoStartsAt + fileOffset), SeekOrigin.Begin); // Seek to beginning of
                                                                                        // base pathname (target)
                    long pathLength = (totalStructLength + fileInfoStartsAt) - fileStream.Position - 2; // read
                                                                                                        // the base
                                                                                                        // pathname.
                                                                                                        // I don't
                                                                                                        // need the
                                                                                                        // 2 terminating
                                                                                                        // nulls.
                    char[] linkTarget = fileReader.ReadChars((int)pathLength); // should be unicode safe
                    var link = new string(linkTarget);

                    // When the text read holds more than the base path, the code cuts everything
                    // from the first pair of nulls through the null that follows the next run of
                    // two backslashes. It then joins the text before and after that cut.
                    int begin = link.IndexOf("\0\0");
                    if (begin > -1)
                    {
                        int end = link.IndexOf("\\\\", begin + 2) + 2;
                        end = link.IndexOf('\0', end) + 1;

                        string firstPart = link.Substring(0, begin);
                        string secondPart = link.Substring(end);

                        return firstPart + secondPart;
                    }
                    else
                    {
                        return link;
                    }
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetShortcutTarget:" + exc.Message, DebugLog.IndentType.None); }
                return string.Empty;
            }

        }

        /// <summary>
        /// method returns HPSA version
        /// </summary>
        /// <returns></returns>
        public static string GetHPSAVersion
        {
            // Returns the raw "Version" value of the HPSA key. A missing key gives "", but a
            // missing value makes GetValue return null, so callers may receive null. A non-string
            // value makes the cast throw, which gives "".
            get
            {
                try
                {
                    using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                    {
                        if (hpsaKey != null)
                        {
                            return (string)hpsaKey.GetValue("Version");
                        }
                        return string.Empty;
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// method return major version of current frameworkApp
        /// </summary>
        /// <returns></returns>
        public static int GetHPSAMajorVersion
        {
            // Takes only the first character of GetHPSAVersion, so "7.2.1" gives 7. It returns 0
            // when the version is null or empty, or when that character is not a digit.
            get
            {
                int majorVersion = 0;
                string hpsaVersion = GetHPSAVersion;
                if (!string.IsNullOrEmpty(hpsaVersion))
                {
                    try
                    {
                        majorVersion = Convert.ToInt32(hpsaVersion.Substring(0, 1));
                    }
                    catch
                    {
                        majorVersion = 0;
                    }
                }
                return majorVersion;
            }
        }

        // get current product PN(SimulateSKU on SA7)
        public static string GetProductNumber()
        {
            // A "SimulateSKU" registry override wins over WMI. When the framework's major version
            // is 7, the override is read from a different key.
            string productNumber = string.Empty;
            try
            {
                string skuKey = ConstantPaths.Devices_HKLM;
                if (GetHPSAMajorVersion == 7)
                {
                    skuKey = @"SOFTWARE\" + Set64BitPath() + "Velvito" +"-Calmelix" + @"\HPWarrantyChecker";
                }
                using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(skuKey))
                {
                    if (deviceKey != null)
                    {
                        productNumber = (string)deviceKey.GetValue("SimulateSKU", "");
                    }
                }
                if (string.IsNullOrEmpty(productNumber))
                {
                    // The WMI fallback keeps the last instance's SystemSKU. A null SystemSKU makes
                    // ToString throw, the exception is logged, and "" is returned.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\wmi", "Select * from MS_SystemInformation");
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        productNumber = queryObj["SystemSKU"].ToString();
                    }
                    searcher.Dispose();
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetProductNumber:" + exc.Message, DebugLog.IndentType.None); }
            }
            return productNumber;
        }

        
        /// <summary>
        /// method returns registry value from device key
        /// </summary>
        /// <param name="deviceKey"></param>
        /// <param name="regName"></param>
        /// <returns></returns>
        public static string GetDeviceRegValue(RegistryKey deviceKey, string regName)
        {
            // A null key or a non-string value throws inside the try, so the result is "". A
            // missing value also gives "" through the default.
            string regValue = "";
            try
            {
                regValue = (string)deviceKey.GetValue(regName, "");
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetDeviceRegValue method while trying to get " + regName + " : " + exc.Message, DebugLog.IndentType.None); }
            }
            return regValue;
        }

        /// <summary>
        /// method returns the name of the logged on user without the domain part
        /// </summary>
        /// <returns>user name or "NULL" on failure</returns>
        public static string getLoggedOnUser()
        {
            try
            {
                string userName = "";
                ObjectQuery userQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                ManagementObjectSearcher userSearcher = new ManagementObjectSearcher(userQuery);
                ManagementObjectCollection userCol = userSearcher.Get();
                foreach (ManagementObject mo in userCol)
                {
                    userName = mo["UserName"].ToString();
                }
                userCol.Dispose();
                userSearcher.Dispose();
                return userName.Substring(userName.LastIndexOf('\\') + 1);
            }
            catch
            {
                return "NULL";
            }
        }

        /// <summary>
        /// method returns the SID of a user account
        /// </summary>
        /// <param name="userAccount"></param>
        /// <returns></returns>
        public static string getSID(string userAccount)
        {
            // Translates an account name to its SID and returns the string form, such as
            // "S-1-5-21-...". An unknown account makes Translate throw, which gives "".
            try
            {
                NTAccount account = new NTAccount(userAccount);
                SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                account = (NTAccount)sid.Translate(typeof(NTAccount));
                return sid.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// method returns the owner SID of the running HPSF process
        /// </summary>
        /// <returns></returns>
        public static string GetSIDValue()
        {
            // Returns the owner SID of the first process named HPSF.exe, or "" when there is none
            // or on error.
            string sidValue = "";
            try
            {
                ObjectQuery processQuery = new ObjectQuery("Select * from Win32_Process Where Name = 'HPSF.exe'");
                using (ManagementObjectSearcher processSearcher = new ManagementObjectSearcher(processQuery))
                {
                    // Each Get call runs the WMI query again, so the count check and the loop
                    // below run the query twice.
                    if (processSearcher.Get().Count == 0)
                    {
                        return sidValue;
                    }
                    foreach (ManagementObject process in processSearcher.Get())
                    {
                        string[] ownerSid = new string[1];
                        // WMI returns GetOwnerSid's output through the argument array, so the SID
                        // is read back from slot 0 and the first process found decides the result.
                        process.InvokeMethod("GetOwnerSid", ownerSid);
                        sidValue = ownerSid[0];
                        return sidValue;
                    }
                }
            }
            catch
            {
                return sidValue;
            }
            return sidValue;
        }

        /// <summary>
        /// WMI query for getting the machine manufacturer
        /// </summary>
        /// <returns>
        /// Manufacturer name or empty string
        /// </returns>
        private static string GetManufacturer()
        {
            // Returns the first Win32_ComputerSystem manufacturer, or "" on error. A null property
            // is cast through as null, which IsHPMachine treats like empty.
            string queryString = "Select Manufacturer from Win32_ComputerSystem";
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(queryString);
            string manufacturer = string.Empty;
            try
            {
                foreach (ManagementObject managementObject in moSearcher.Get())
                {
                    manufacturer = (string)managementObject["Manufacturer"];
                    break;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                moSearcher.Dispose();
            }
            return manufacturer;
        }

        /// <summary>
        /// WMI query for checking disk health status
        /// </summary>
        /// <returns>
        /// Returns dictionary of disk and status
        /// </returns>
        public static IDictionary<string, string> GetDiskStatus()
        {
            // Fills "Disk1" and "Disk2" with the WMI status text of at most the first two drives,
            // such as "OK". There is no try block, so a WMI failure or a null Status goes to the
            // caller.
            Dictionary<string, string> prodInfo = new Dictionary<string, string>();
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Diskdrive");
            int i = 1;
            foreach (ManagementObject managementObject in moSearcher.Get())
            {
                // The counter starts at 1, so the loop stops before adding a third entry.
                if (i > 2) break;
                string status = managementObject["Status"].ToString().Trim();
                prodInfo.Add("Disk" + i.ToString(), status);
                i++;
            }
            moSearcher.Dispose();

            return prodInfo;
        }


        /// <summary>
        /// Returns the WMI "Version" string, such as "10.0.19045", from the last instance, or "" on
        /// any error. GetOSMajorVersion parses it.
        /// </summary>
        private static string GetOSVersionFromWMI()
        {
            try
            {
                string OSVersion = "";
                ObjectQuery oOSquery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectSearcher OsSearcher = new ManagementObjectSearcher(oOSquery);
                ManagementObjectCollection Oscol = OsSearcher.Get();
                foreach (ManagementObject mo in Oscol)
                {
                    OSVersion = mo["Version"].ToString();
                }
                Oscol.Dispose();
                OsSearcher.Dispose();
                return OSVersion;
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetOSVersionFromWMI:" + exc.Message, DebugLog.IndentType.None); }
            }
            return "";
        }

        /// <summary>
        /// method returns OS version code: OS family, SKU, architecture and release id or service pack
        /// </summary>
        /// <returns>version code or "err" on failure</returns>
        public static string GetOSVersion()
        {
            ObjectQuery osQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectSearcher osSearcher = new ManagementObjectSearcher(osQuery);
            try
            {
                string osSku = "";
                string osArchitecture = "";
                string servicePack = "";
                string version = "";
                foreach (ManagementObject mo in osSearcher.Get())
                {
                    osSku = mo["OperatingSystemSKU"].ToString() + ".";
                    osArchitecture = mo["OSArchitecture"].ToString();
                    servicePack = mo["ServicePackMajorVersion"].ToString();
                    version = mo["Version"].ToString();
                }
                string osVersion = "";
                int majorVersion = Environment.OSVersion.Version.Major;
                int minorVersion = Environment.OSVersion.Version.Minor;
                // If the WMI version string has fewer than two numeric parts, the values from
                // Environment.OSVersion set above are kept.
                try
                {
                    string[] versions = version.Split('.');
                    majorVersion = Convert.ToInt32(versions[0]);
                    minorVersion = Convert.ToInt32(versions[1]);
                }
                catch (Exception)
                {
                }
                // Family codes: below 6 is 0, 6.0 is 1, 6.1 is 2, 6.2 is 3, 6.3 is 4, and anything
                // later is 5.
                if (majorVersion < 6)
                {
                    osVersion = "0.";
                }
                else if (majorVersion == 6 && minorVersion == 0)
                {
                    osVersion = "1.";
                }
                else if (majorVersion == 6 && minorVersion == 1)
                {
                    osVersion = "2.";
                }
                else if (majorVersion == 6 && minorVersion == 2)
                {
                    osVersion = "3.";
                }
                else if (majorVersion == 6 && minorVersion == 3)
                {
                    osVersion = "4.";
                }
                else
                {
                    osVersion = "5.";
                }
                osVersion += osSku;
                if (osArchitecture != null && osArchitecture.Length > 2)
                {
                    // Only the first two characters are kept, so "64-bit" becomes "64".
                    osArchitecture = osArchitecture.Substring(0, 2);
                }
                osVersion = osVersion + osArchitecture + ".";
                // Only family 5 uses ReleaseId, read through the WOW64 view on 64-bit machines and
                // defaulting to "0". Older families append the service pack major number instead.
                if (osVersion.Substring(0, 2) == "5.")
                {
                    string releaseId = "0";
                    using (RegistryKey versionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + Set64BitPath() + @"Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (versionKey != null)
                        {
                            releaseId = versionKey.GetValue("ReleaseId", "0").ToString();
                        }
                    }
                    osVersion += releaseId;
                }
                else
                {
                    osVersion += servicePack;
                }
                return osVersion;
            }
            catch
            {
                return "err";
            }
            finally
            {
                osSearcher.Dispose();
            }
        }

        /// <summary>
        /// Uses the same major and minor mapping as GetOSVersion but returns a label: "XP", "V",
        /// "7", "8", "8.1" or "10". It tries the WMI version first and keeps the
        /// Environment.OSVersion values when parsing that fails.
        /// </summary>
        public static string GetOSMajorVersion()
        {
            try
            {
                int majorVersion = Environment.OSVersion.Version.Major;
                int minorVersion = Environment.OSVersion.Version.Minor;
                try
                {
                    string OSVersion = GetOSVersionFromWMI();
                    string[] versions = OSVersion.Split('.');
                    majorVersion = Convert.ToInt32(versions[0]);
                    minorVersion = Convert.ToInt32(versions[1]);
                }
                catch (Exception)
                {
                }
                if (majorVersion < 6)
                {
                    return "XP";
                }
                else if (majorVersion == 6 && minorVersion == 0)
                {
                    return "V";
                }
                else if (majorVersion == 6 && minorVersion == 1)
                {
                    return "7";
                }
                else if (majorVersion == 6 && minorVersion == 2)
                {
                    return "8";
                }
                else if (majorVersion == 6 && minorVersion == 3)
                {
                    return "8.1";
                }
                else
                {
                    return "10";
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("An Error occured in Program.GetOSVersion: " + exc.Message, DebugLog.IndentType.None); }
            }
            return "";
        }

        // This will return Scantype as S=for 'SA 7 silent Scan' and for any other SCAN M will be Returned
        public static string GetScantype()
        {
            //default is M whenever we get S for Silent scan we ll override it.
            string scantype = "M";
            try
            {
                // Only the first HPSF process is checked. Its command line comes from WMI because
                // Process does not expose another process's arguments.
                Process[] processes = System.Diagnostics.Process.GetProcessesByName("HPSF");
                if (processes.Length > 0)
                {
                    Process HPSFprocess = processes[0];

                    using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {HPSFprocess.Id}"))
                    {
                        foreach (ManagementObject mo in moSearcher.Get())
                        {
                            // Contains is case-sensitive. A null CommandLine makes it throw, the
                            // exception is logged, and the method still returns "M".
                            string cmdline = (string)mo["CommandLine"];
                            //looking for "/L Analysis" in command line arguments
                            if (cmdline.Contains("/L Analysis"))
                            {
                                scantype = "S";
                            }
                        }
                    }
                }
                return scantype;
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetScantype method :" + exc.Message, DebugLog.IndentType.None); }
                return scantype;
            }
        }

        /// <summary>
        /// method returns cpss path for 32-bit and 64-bit machine
        /// </summary>
        /// <returns></returns>
        public static string GetCPSSPath()
        {
            // Version 8 and later use a CPSS8 key under ConstantPaths.HP_HKLM. Older versions use
            // the CPSS key in the WOW64-aware vendor path. Neither path ends with a backslash.
            if (IsHPSA8OrLater)
            {
                return ConstantPaths.HP_HKLM + "\\CPSS8";
            }
            else
            {
                return @"Software\" + Set64BitPath() + "Velvito" + "-Calmelix" + @"\CPSS";
            }
        }

        /// <summary>
        /// method forms audience
        /// </summary>
        /// <param name="PLTwoCode"> two code product line</param>
        /// <param name="productType"> product type</param>
        /// <returns></returns>
        public static string GetProductAudience(string PLTwoCode, string productType)
        {
            // productType must be the numeric string, and Printer is "1". A name such as "Printer"
            // from GetProductTypeFromRegistry does not match and takes the non-printer branch.
            if (productType == ((int)Common.ProductTypeEnum.Printer).ToString())
            {
                // For printers, codes in the mobile-printing list count as consumer and all others
                // as commercial. So ("2A", "1") gives "cons" and ("5U", "1") gives "com".
                if (ValidPNForMobilePrinting.Contains(PLTwoCode))
                {
                    return "cons";
                }
                else
                {
                    return "com";
                }
            }
            else
            {
                // For every other type the rule is reversed: only listed codes are commercial. So
                // ("5U", "5") gives "com", and a marker such as "^3" gives "cons".
                if (comPLs.Contains(PLTwoCode))
                {
                    return "com";
                }
                else
                {
                    return "cons";
                }
            }
        }

        /// <summary>
        /// method return IE version
        /// </summary>
        /// <returns></returns>
        public static string GetIEVersion()
        {
            // Prefers "svcVersion" over "Version" and reads through the WOW64 view on 64-bit
            // machines. It returns "" when neither value exists or on error.
            string IEVersion = string.Empty;
            string ieRegPath = @"Software\" + Set64BitPath() + "Microsoft" + @"\Internet Explorer";
            try
            {
                using (RegistryKey ieKey = Registry.LocalMachine.OpenSubKey(ieRegPath))
                {
                    if (ieKey != null)
                    {
                        if (ieKey.GetValue("svcVersion") != null)
                        {
                            IEVersion = ieKey.GetValue("svcVersion").ToString();
                        }
                        else if (ieKey.GetValue("Version") != null)
                        {
                            IEVersion = ieKey.GetValue("Version").ToString();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in GetIEVersion:" + exc.Message, DebugLog.IndentType.None); }
            }
            return IEVersion;
        }
		
		  /// <summary>
        /// method to set key or remove key for a device
        /// </summary>
        /// <param name="sn">Serial Number</param>
        /// <param name="keyName">Key Name</param>
        /// <param name="keyValue">Key Value</param>
        /// <param name="isRemote">"RUN" is bRemote</param>
        ///  <param name="isSet">Operation Type</param>
        public static void OperateKeyForDevice(string sn, string keyName, string keyValue, bool isRemote, bool isSet)
        {
            // Local devices live under the HKLM Devices key and remote ones under the HKCU Devices
            // key, with the serial number as the subkey. A missing device key makes the call do
            // nothing. Errors are only logged, and only in debug mode.
            try
            {
                if (!isRemote)
                {
                    using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM + @"\" + sn, true))
                    {
                        if (deviceKey != null)
                        {
                            if (isSet)
                            {
                                // SetValue stores keyValue as a string value, replacing any
                                // existing value of that name.
                                deviceKey.SetValue(keyName, keyValue);
                            }
                            else
                            {
                                // Passing false means a value that is already absent is not an
                                // error, so removing twice is harmless.
                                deviceKey.DeleteValue(keyName, false);
                            }
                        }
                    }
                }
                else
                {
                    using (RegistryKey deviceKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU + @"\" + sn, true))
                    {
                        if (deviceKey != null)
                        {
                            if (isSet)
                            {
                                deviceKey.SetValue(keyName, keyValue);
                            }
                            else
                            {
                                deviceKey.DeleteValue(keyName, false);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception when trying to set " + keyName + " for " + sn + ":" + exc.Message, DebugLog.IndentType.None); }
            }
        }

        //================================Public enum========================================
        #region Public Enums
        /// <summary>
        /// Enumeration of client types
        /// </summary>
        public enum ProductTypeEnum
        {
            /// <summary>
            /// These numbers are what the "ProductType" device value holds. 1 is the default
            /// GetProductTypeFromRegistry uses and the code GetProductAudience compares against.
            /// </summary>
            Printer = 1,
            Notebook = 2,
            Tablet = 3,
            Mobile = 4,
            Desktop = 5,
            Monitor = 6,
            Scanner = 7,
            Calculator = 8
        }
        #endregion
        /// <summary>
        /// Two-character product line codes that GetProductAudience treats as commercial for
        /// non-printer types. List.Contains matches them exactly and with case.
        /// </summary>
        private static List<string> comPLs = new List<string> { "5U", "5X", "6U", "6X", "7F", "8J", "AN", "FD", "TA", "FF", "TB" };
        /// <summary>
        /// Printer product line codes that GetProductAudience treats as consumer. The field is
        /// internal, so other types in the assembly can read it.
        /// </summary>
        internal static List<string> ValidPNForMobilePrinting = new List<string> { "1N", "2A", "2B", "2N", "2Q", "4H", "5M", "7T", "83", "DL", "DU", "GC", "KN", "MB", "T4" };
    }
}
