/*
 * Provides four independent helpers: a process-wide text logger switched on by a registry value, a
 * reflection helper that finds an assembly on disk or in the GAC, verifies its signature, and
 * reads fields, reads properties, calls methods or creates instances, JSON string wrappers, and a
 * wrapper over a native security-status library whose XML replies become product records. The
 * logger's static state is shared by everything else here: the other classes write through
 * DebugLog.LogDebugMessage, which writes nothing until the debug flag is true. DebugLog.Init must
 * run before writing, because it builds the log path, which stays null until then. Every public
 * entry point turns failures into null, empty or no-op results instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Collections;
using System.Management;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using ProductConfig.Security;

namespace ProductConfig
{
    /// <summary>
    /// All state is static, so a process has exactly one log file, one indent level and one debug
    /// flag.
    /// </summary>
    public class DebugLog
    {
        /// <summary>
        /// Printed in the banner line that Init writes when debugging is on.
        /// </summary>
        private static readonly string version = "2.5";
		/// <summary>
		/// Gates every write in LogDebugMessage. Init loads it from the registry, and the IsDebug
		/// setter changes it.
		/// </summary>
		private static bool m_IsDebug = false;
        /// <summary>
        /// Recomputed on every write: true when the log file did not exist just before that line
        /// was appended.
        /// </summary>
        private static bool m_IsNewLogFileCreated = false;
		private static string m_LogFolder = string.Empty;
        /// <summary>
        /// Init opens this handle and closes it after reading. The field still stays non-null, and
        /// the IsDebug setter uses that to decide whether to write the flag back.
        /// </summary>
        private static Microsoft.Win32.RegistryKey m_DebugFlagRegkey;
        /// <summary>
        /// Null until Init builds it from the folder and file name.
        /// </summary>
        private static String m_logFileFullName;
        /// <summary>
        /// Indent width in spaces. It changes in steps of 2 and is clamped at 0.
        /// </summary>
        private static Int32 m_IndentCount = 0;
        /// <summary>
        /// Cached run of spaces placed in front of each message, rebuilt only when the indent
        /// changes.
        /// </summary>
        private static string m_IndentStr = string.Empty;
        /// <summary>
        /// Serializes writes and indent updates so lines from different threads do not interleave.
        /// </summary>
        private static Object MessageLock = new Object();
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. Init fills in a default when it is still empty.
        /// </summary>
        private static string m_DebugFlagRegKeyPath = string.Empty;

        /// <summary>
        /// Changing this after Init only affects where the IsDebug setter writes. Init reads the
        /// flag once and does not read it again.
        /// </summary>
        public static string DebugFlagRegKeyPath
        {
            get
            {
                return m_DebugFlagRegKeyPath;
            }
            set
            {
                m_DebugFlagRegKeyPath = value;
            }
        }

		/// <summary>
		/// Init uses this value only when no folder is passed and it is not already empty.
		/// recordDebuglogExceptions also writes its error file here.
		/// </summary>
		public static string LogFolder {
			get {
				return m_LogFolder;
			}
			set {
				m_LogFolder = value;
			}
		}

        public static string LogFile
        {
            get
            {
                return m_logFileFullName;
            }
        }

        public static bool IsNewLogFileCreated
        {
            get
            {
                return m_IsNewLogFileCreated;
            }

            set
            {
                m_IsNewLogFileCreated = value;
            }
        }

        /// <summary>
        /// The setter always changes the in-memory flag. It writes the registry only when Init
        /// managed to open the key. The handle was closed in Init, so the key is reopened writable
        /// here; any failure, such as missing write access, is ignored. The value is stored as the
        /// text "True" or "False", which Init reads back with Convert.ToBoolean.
        /// </summary>
        public static bool IsDebug
        {
            get
            {
                return m_IsDebug;
            }
            set
            {
                m_IsDebug = value;
                if (m_DebugFlagRegkey != null)
                {
                    try
                    {
                        m_DebugFlagRegkey = Registry.LocalMachine.OpenSubKey(m_DebugFlagRegKeyPath, true);
                        m_DebugFlagRegkey.SetValue("debug", m_IsDebug.ToString());
                        m_DebugFlagRegkey.Flush();
                        m_DebugFlagRegkey.Close();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Writes one line at the current indent without changing it. LogDebugMessage handles its
        /// own I/O errors, so the outer catch only sees other failures.
        /// </summary>
        public static void AppendSpeicalLineInLog(string str)
        {
            try
            {
                LogDebugMessage(str, DebugLog.IndentType.None);
            }
            catch (Exception e)
            {
                try
                {
                    recordDebuglogExceptions("AppendSpeicalLineInLog", e);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Appends a timestamp in yyyyMMdd-HHmmss invariant format, the context, the full exception
        /// and the folder to DebugLogException.txt in the log folder. This can throw itself, so
        /// every caller wraps it in its own try.
        /// </summary>
        private static void recordDebuglogExceptions(string context, Exception exp)
        {
            File.AppendAllText(m_LogFolder + @"\DebugLogException.txt", DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                + " in " + context + ": " + exp.ToString() + "; m_LogFolder=" + m_LogFolder + Environment.NewLine);
        }

        public static void AppendSpeicalPreLineInLog(string str)
        {
        }

        /// <summary>
        /// An empty key path and folder tell the full Init to keep earlier values or fall back to
        /// its defaults.
        /// </summary>
        public static void Init(string logFileName, bool clearLog)
        {
            Init(string.Empty, string.Empty, logFileName, clearLog, false);
        }

        public static void Init(string debugFlagRegKeyPath, string logFolder, string logFileName, bool clearLog)
        {
            Init(debugFlagRegKeyPath, logFolder, logFileName, clearLog, false);
        }

        public static void Init(string logFileName, bool clearLog = false, bool usePIDPrefix = false)
        {
            Init(string.Empty, string.Empty, logFileName, clearLog, usePIDPrefix);
        }

        /// <summary>
        /// Writes a banner only when debugging is on. For example, the names A and B with version
        /// 1.0 give "===== Begin: [Entry assembly: A]; [Executing assembly: B, Ver 1.0] =====". The
        /// End form adds a newline, so a blank line separates runs.
        /// </summary>
        public static void LogWithProductInfo(string entryAssemblyName, string executingAssemblyName, string productVersion, bool isBegin = true)
        {
            if (!m_IsDebug)
            {
                return;
            }

            string b_e = isBegin ? "Begin" : "End";
            string endl = isBegin ? "" : Environment.NewLine;
            LogDebugMessage("===== " + b_e + ": [Entry assembly: " + entryAssemblyName + "]; [Executing assembly: " + executingAssemblyName + ", Ver " + productVersion + "] =====" + endl, DebugLog.IndentType.None);
        }

        /// <summary>
        /// Resolves the registry path and folder, reads the flag, builds the log path, prepares the
        /// folder, optionally deletes the old log, then writes the banner. The flag must be known
        /// before the folder and banner steps because both depend on it.
        /// </summary>
        public static void Init(string debugFlagRegKeyPath, string logFolder, string logFileName, bool clearLog = false, bool usePIDPrefix = false)
        {
            // A non-empty argument replaces the stored path. Otherwise an earlier value, set here
            // or through the property, is kept.
            if (!string.IsNullOrEmpty(debugFlagRegKeyPath))
            {
                m_DebugFlagRegKeyPath = debugFlagRegKeyPath;
            }
            if (m_DebugFlagRegKeyPath == string.Empty)
            {
                // A syswow64 notepad.exe on the system drive is taken to mean 64-bit Windows, so
                // the default path goes under Wow6432Node.
                m_DebugFlagRegKeyPath = "Software\\" + (File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"windows\syswow64\notepad.exe") ? @"Wow6432Node\" : string.Empty) + "MellaDor\\HPSATest";

            }
            // The parameter is reassigned so the code below can use the resolved path directly.
            debugFlagRegKeyPath = m_DebugFlagRegKeyPath;

            if (!string.IsNullOrEmpty(logFolder))
            {
                m_LogFolder = logFolder;
            }
            if (m_LogFolder == string.Empty)
            {
                // The default folder sits under CommonApplicationData, which is shared by all
                // users.
                m_LogFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\IXVEVO Support Framework\\Debug";
            }
            logFolder = m_LogFolder;

            try
            {
                // A writable open is tried first, then a read-only open. OpenSubKey returns null
                // for a missing key. If both opens fail, the key stays unset and the earlier flag
                // value remains.
                m_DebugFlagRegkey = Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath, true);
            }
            catch (System.Exception)
            {
                try
                {
                    m_DebugFlagRegkey = Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath);
                }
                catch (System.Exception)
                {

                }
            }

            if (m_DebugFlagRegkey != null)
            {
                // Text values "True" and "False" parse case-insensitively. A DWORD value counts as
                // true when it is nonzero. Any other text makes Convert throw, and that exception
                // leaves Init.
                m_IsDebug = Convert.ToBoolean(m_DebugFlagRegkey.GetValue("debug", "False"));
                // The field stays non-null after Close, and the IsDebug setter depends on that.
                m_DebugFlagRegkey.Close();
            }
            // For example, folder D:\Logs and name Setup give D:\Logs\Setup.log.
            m_logFileFullName = logFolder + "\\" + logFileName + ".log";

            if (m_IsDebug)
            {
                try
                {
                    // If the folder cannot be created, Init returns here. That skips clearLog and
                    // the banner, but the flag stays true, so later writes are still tried.
                    if (!Directory.Exists(logFolder))
                    {
                        Directory.CreateDirectory(logFolder);
                        AddFileSecurity(logFolder);
                    }
                }
                catch (System.Exception)
                {
                    return;
                }

                try
                {
                    // AddFileSecurity does nothing for a path that does not exist. On a first run
                    // this call has no effect, and the call after the banner covers it.
                    AddFileSecurity(m_logFileFullName);
                }
                catch
                {

                }
            }

            // The delete runs whether or not debugging is on. A failed delete is ignored, and new
            // lines are then appended to the old file.
            if (clearLog && File.Exists(m_logFileFullName))
            {
                try
                {
                    File.Delete(m_logFileFullName);
                }
                catch (System.Exception)
                {

                }
            }

            if (m_IsDebug)
            {
                if (usePIDPrefix)
                {
                    // Set once and never cleared, so a later Init without usePIDPrefix keeps it.
                    // It goes after the timestamp, for example " pid(1234)". It is set before the
                    // banner so the banner carries it too.
                    PIDPrefix = " pid(" + Process.GetCurrentProcess().Id.ToString() + ")";
                }
                // This first write creates the file when it is missing.
                LogDebugMessage("============ DebugLog version: " + version + " ============", DebugLog.IndentType.None);

                // Now that the file exists, the access rule can be added to it.
                AddFileSecurity(m_logFileFullName);
            }
        }

        public static void Flush(bool waitForFlush = true)
        {
        }

        private static string PIDPrefix = string.Empty;
        /// <summary>
        /// Indent widens the lines after the current one. Outdent narrows starting with the current
        /// line. That way an entry/exit pair prints at the same level.
        /// </summary>
        public enum IndentType
        {
            None,
            Indent,
            Outdent
        }

        /// <summary>
        /// Adds an allow rule for the built-in Users group with FullControl to the ACL of an
        /// existing file, or else a directory. A missing path does nothing, and every exception is
        /// swallowed.
        /// </summary>
        public static void AddFileSecurity(string FileOrFolderName)
        {
            try
            {
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                FileSystemAccessRule everyoneFileSystemAccessRule = new FileSystemAccessRule(everyone, FileSystemRights.FullControl, AccessControlType.Allow);

                if (File.Exists(FileOrFolderName))
                {
                    FileSecurity fSecurity = File.GetAccessControl(FileOrFolderName);
                    fSecurity.AddAccessRule(everyoneFileSystemAccessRule);
                    File.SetAccessControl(FileOrFolderName, fSecurity);
                }
                else if (Directory.Exists(FileOrFolderName))
                {
                    DirectorySecurity fSecurity = Directory.GetAccessControl(FileOrFolderName);
                    fSecurity.AddAccessRule(everyoneFileSystemAccessRule);
                    Directory.SetAccessControl(FileOrFolderName, fSecurity);
                }
            }
            catch { }
        }

		/// <summary>
		/// Everything runs under MessageLock, and nothing runs when the flag is off, including
		/// indent changes. Trace from width 0: an Indent call prints at 0 and then widens to 2, a
		/// None call prints at 2 spaces, and an Outdent call narrows to 0 first and prints at 0.
		/// </summary>
		public static void LogDebugMessage(string logMessage, DebugLog.IndentType indent = DebugLog.IndentType.None)
        {
            lock (MessageLock)
            {
                if (!m_IsDebug)
                {
                    return;
                }

                if (indent == IndentType.Indent)
                {
                    m_IndentCount += 2;
                }
                else if (indent == IndentType.Outdent)
                {
                    m_IndentCount -= 2;
                    // The clamp keeps extra Outdent calls from making the width negative.
                    if (m_IndentCount < 0)
                    {
                        m_IndentCount = 0;
                    }
                    m_IndentStr = (m_IndentCount > 0) ? string.Empty.PadRight(m_IndentCount) : string.Empty;
                }

                try
                {
                    // A null message writes nothing, but the indent change still applies.
                    if (logMessage != null)
                    {
                        m_IsNewLogFileCreated = !File.Exists(m_logFileFullName);
                        // The file is opened in append mode, which creates it when missing, and
                        // closed for every line, so no handle stays open between calls.
                        using (var fileWriter = new System.IO.StreamWriter(m_logFileFullName, true))
                        {
                            fileWriter.WriteLine(DateTime.Now.ToString() + PIDPrefix + ": " + m_IndentStr + logMessage);
                            fileWriter.Flush();
                            fileWriter.Close();
                        }
                    }
                }
                catch (System.Exception e)
                {
                    try
                    {
                        // The fully formatted line is passed as the context, so the text of a
                        // failed write still ends up in the error file.
                        recordDebuglogExceptions(DateTime.Now.ToString() + PIDPrefix + ": " + m_IndentStr + logMessage, e);
                    }
                    catch (System.Exception) { }
                }
                // Widening is applied only after the write, which keeps the Indent line itself at
                // the old level.
                if (indent == IndentType.Indent)
                {
                    m_IndentStr = string.Empty.PadRight(m_IndentCount);
                }
            }
        }
    }

    /// <summary>
    /// Loads an assembly by path or name, resolves a class and then a field, property, method or
    /// constructor by reflection, and caches each step in static Hashtables keyed by strings. Any
    /// failure returns null.
    /// </summary>
    public class DynamicInvoke
    {
        /// <summary>
        /// Three states: 0 means not yet read, 1 means verbose logging, and -1 means off. The
        /// registry is read on the first Invoke.
        /// </summary>
        private static int debugLogFlag = 0;
        /// <summary>
        /// Keyed by assemblyName exactly as passed, so two spellings of the same file get separate
        /// entries.
        /// </summary>
        private static Hashtable AssemblyReferences = new Hashtable();
        /// <summary>
        /// Keyed by "assemblyName_className", the same key as the instance cache.
        /// </summary>
        private static Hashtable ClassReferences = new Hashtable();
        /// <summary>
        /// Holds one shared instance per "assemblyName_className" key. Invoke reuses it when
        /// reuseInstance is true, and Cleanup removes it.
        /// </summary>
        private static Hashtable ClassInstanceReferences = new Hashtable();
        /// <summary>
        /// Keyed by assembly, class, member and the comma-joined argument types, so each overload
        /// signature gets its own entry.
        /// </summary>
        private static Hashtable MemberReferences = new Hashtable();

        /// <summary>
        /// Chooses the GAC root GetGacFile searches, either Windows\Microsoft.NET\assembly or
        /// Windows\assembly. It also changes how version folder names are parsed.
        /// </summary>
        public static bool GACFromMicrosoftNET = false;

        /// <summary>
        /// Per managed thread id, holds the argument array of that thread's latest Invoke.
        /// MethodInfo.Invoke writes ref and out results back into that same array, so a caller can
        /// read them here after the call.
        /// </summary>
        public static Hashtable LastParameterSet = new Hashtable();

        /// <summary>
        /// Lists the version subfolders of the assembly's GAC folder, picks the highest version, or
        /// the first non-empty one when notUseLatestVersion is true, and returns its .dll or .exe
        /// path. It returns an empty string when nothing matches or on any exception.
        /// </summary>
        private static string GetGacFile(string assemblyName, string gacFolder = @"GAC_MSIL", bool notUseLatestVersion = false)
        {
            string gacFilePath = string.Empty;
            try
            {
                assemblyName = assemblyName.ToLower();
                string gacBaseFolder = GACFromMicrosoftNET ? Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\Microsoft.NET\assembly\" + gacFolder + @"\" : Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\assembly\" + gacFolder + @"\";
                string AssemblyFolder = gacBaseFolder + assemblyName;
                string[] versions = null;
                if (Directory.Exists(AssemblyFolder))
                {
                    versions = Directory.GetDirectories(AssemblyFolder);
                }
                if (versions == null)
                {
                    // When no folder exists for the name as given, the extension is stripped and
                    // the lookup is retried. If that folder is also missing, GetDirectories throws
                    // and the empty result is returned.
                    if (assemblyName.EndsWith(".dll") || assemblyName.EndsWith(".exe"))
                    {
                        assemblyName = assemblyName.Substring(0, assemblyName.LastIndexOf("."));
                        AssemblyFolder = gacBaseFolder + assemblyName;
                        versions = Directory.GetDirectories(AssemblyFolder);
                    }
                }
                if (versions != null)
                {
                    Version latestVersion = new Version("0.0.0.0");
                    for (int i = 0; i < versions.Length; i++)
                    {
                        string[] gacFiles = Directory.GetFiles(versions[i]);
                        if (gacFiles.Length != 0)
                        {
                            string folder = versions[i].Substring(versions[i].LastIndexOf("\\") + 1);
                            if (notUseLatestVersion)
                            {
                                // notUseLatestVersion takes the first non-empty folder in
                                // GetDirectories order and stops, with no version comparison.
                                gacFilePath = AssemblyFolder + "\\" + folder + "\\" + assemblyName + ".dll";
                                if (!File.Exists(gacFilePath))
                                {
                                    gacFilePath = AssemblyFolder + "\\" + folder + "\\" + assemblyName + ".exe";
                                }
                                if (!File.Exists(gacFilePath))
                                {
                                    gacFilePath = string.Empty;
                                }

                                break;
                            }
                            Version currentVersion = GACFromMicrosoftNET ? new Version(folder.Substring(folder.IndexOf('_') + 1, folder.IndexOf("__") - folder.IndexOf('_') - 1)) : new Version(folder.Substring(0, folder.IndexOf("_")));
                            // A strict comparison keeps the first folder among equal versions.
                            if (currentVersion > latestVersion)
                            {
                                latestVersion = currentVersion;
                                gacFilePath = AssemblyFolder + "\\" + folder + "\\" + assemblyName + ".dll";
                                // A .dll is preferred over an .exe. The version is already
                                // recorded at this point, so a folder with neither file still
                                // blocks older versions.
                                if (!File.Exists(gacFilePath))
                                {
                                    gacFilePath = AssemblyFolder + "\\" + folder + "\\" + assemblyName + ".exe";
                                }
                                if (!File.Exists(gacFilePath))
                                {
                                    gacFilePath = string.Empty;
                                }
                            }
                            currentVersion = null;
                        }
                    }
                    latestVersion = null;
                }
            }
            catch (Exception exp)
            {
                if (debugLogFlag == 1)
                {
                    DebugLog.LogDebugMessage("GetGacFile exception: " + exp.Message, DebugLog.IndentType.None);
                }
            }

            return gacFilePath;
        }

        /// <summary>
        /// When memberName is null or equals className, a constructor is called. args may be null,
        /// an array spread as separate arguments, or one object. classObject supplies the target
        /// instance, and notUseLatestVersion is passed on to the GAC lookup.
        /// </summary>
        public static object Invoke(string assemblyName, string className, string memberName = null, object args = null, Object classObject = null, bool reuseInstance = true, bool notUseLatestVersion = false)
        {
            try
            {
                if (debugLogFlag == 0)
                {
                    // Registry.GetValue returns null for a missing key and "false" for a missing
                    // value, and both become -1. The presence of syswow64 regsvr32.exe selects the
                    // Wow6432Node path.
                    debugLogFlag = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\" + (File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"windows\syswow64\regsvr32.exe") ? @"Wow6432Node\" : @"") + "MellaDor\\HPSATest\\DynamicInvoke", "debug", "false")) ? 1 : -1;
                }

                string context = "DynamicInvoke.Invoke: ";
                if (debugLogFlag == 1)
                {
                    // Opens an indent level. The return paths below that log with Outdent close
                    // it.
                    DebugLog.LogDebugMessage(context + " entered", DebugLog.IndentType.Indent);
                }

                Boolean fieldFlag = false;
                Boolean propertyFlag = false;
                Boolean methodFlag = false;
                Boolean ctorFlag = false;
                Boolean instanceFlag = false;
                Assembly asm = null;
                Type assemblyClass = null;
                FieldInfo assemblyField = null;
                PropertyInfo assemblyProperty = null;
                MethodInfo assemblyMethod = null;
                string className_assemblyName = assemblyName + "_" + className;
                Type[] argSig = new Type[0];
                // The old entry for this thread is removed first because Hashtable.Add throws on a
                // duplicate key.
                lock (LastParameterSet)
                {
                    if (LastParameterSet.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                    {
                        LastParameterSet.Remove(Thread.CurrentThread.ManagedThreadId);
                    }
                }

                object[] argsObjs = null;
                if (args == null)
                {
                    argsObjs = new object[0];
                }
                else if (args.GetType().BaseType.Name == "Array")
                {
                    argsObjs = (object[])args;
                    argSig = new Type[argsObjs.Length];
                    for (Int32 i = 0; i < argSig.Length; i++)
                    {
                        if (argsObjs[i] == null)
                        {
                            // A null element has no runtime type, so a by-ref object slot holds
                            // its place. An exact lookup then fails unless the parameter really is
                            // ref object, and the by-name fallback below is used.
                            argSig[i] = typeof(object).MakeByRefType();
                        }
                        else
                        {
                            argSig[i] = argsObjs[i].GetType();
                        }
                    }
                }
                else
                {
                    // A single non-array value is wrapped, while argSig stays empty. Member lookup
                    // by signature therefore searches for a parameterless overload first.
                    argsObjs = new object[] { args };
                }

                lock (LastParameterSet)
                {
                    LastParameterSet.Add(Thread.CurrentThread.ManagedThreadId, argsObjs);
                }

                // For example, "Lib", "NS.C", "Run" and the arguments {"x", 5} give the key
                // "Lib_NS.C_Run_System.String,System.Int32".
                string memberFull = assemblyName + "_" + className + "_" + memberName + "_" + string.Join<Type>(",", argSig);
                lock (ClassReferences)
                {
                    if (ClassReferences.ContainsKey(className_assemblyName))
                    {
                        assemblyClass = (Type)ClassReferences[className_assemblyName];
                    }
                }
                // A cached class skips assembly loading entirely. The AssemblyReferences lock is
                // held through loading and the type lookup, so one name is not loaded twice at
                // once.
                if (assemblyClass == null)
                {
                    lock (AssemblyReferences)
                    {
                        if (AssemblyReferences.ContainsKey(assemblyName))
                        {
                            asm = (Assembly)AssemblyReferences[assemblyName];
                        }
                        else
                        {
                            if (debugLogFlag == 1)
                            {
                                DebugLog.LogDebugMessage(context + " attempting to load " + assemblyName + " from local path", DebugLog.IndentType.None);
                            }

                            // Search order is the exact path, then +.dll, then +.exe, then the
                            // GAC. The first file that exists must pass the WinTrust signature
                            // check, or Invoke returns null without trying the other candidates.
                            if (File.Exists(assemblyName))
                            {
                                if (WinTrust.VerifyHPSignature(assemblyName))
                                {
                                    asm = Assembly.LoadFrom(assemblyName);
                                }
                                else
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage(string.Format("load assembly {0} failed due to signature verification failure", assemblyName), DebugLog.IndentType.None);
                                    }
                                    return null;
                                }
                            }
                            else if (File.Exists(assemblyName + ".dll"))
                            {
                                if (WinTrust.VerifyHPSignature(assemblyName + ".dll"))
                                {
                                    asm = Assembly.LoadFrom(assemblyName + ".dll");
                                }
                                else
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage(string.Format("load assembly {0}.dll failed due to signature verification failure", (assemblyName + ".dll")), DebugLog.IndentType.None);
                                    }
                                    return null;
                                }
                            }
                            else if (File.Exists(assemblyName + ".exe"))
                            {
                                if (WinTrust.VerifyHPSignature(assemblyName + ".exe"))
                                {
                                    asm = Assembly.LoadFrom(assemblyName + ".exe");
                                }
                                else
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage(string.Format("load assembly {0}.exe failed due to signature verification failure", (assemblyName + ".exe")), DebugLog.IndentType.None);
                                    }
                                    return null;
                                }
                            }
                            else
                            {
                                if (debugLogFlag == 1)
                                {
                                    DebugLog.LogDebugMessage(context + assemblyName + " not found at local path, attempting to load from GAC_MSIL", DebugLog.IndentType.None);
                                }

                                // Tried in this order, and the first assembly that loads wins.
                                string[] folders = new string[] { @"GAC_MSIL", @"GAC_64", @"GAC_32" };
                                foreach (string folder in folders)
                                {
                                    string fileName = GetGacFile(assemblyName, folder, notUseLatestVersion);
                                    if (fileName != string.Empty)
                                    {
                                        try
                                        {
                                            // A signature failure here ends the whole call. An
                                            // exception from LoadFrom is swallowed and the next
                                            // GAC folder is tried.
                                            if (WinTrust.VerifyHPSignature(fileName))
                                            {
                                                asm = Assembly.LoadFrom(fileName);
                                            }
                                            else
                                            {
                                                if (DebugLog.IsDebug)
                                                {
                                                    DebugLog.LogDebugMessage(string.Format("load GAC assembly {0} failed due to signature verification failure", fileName), DebugLog.IndentType.None);
                                                }
                                                return null;
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        if (asm != null)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (asm == null)
                        {
                            if (debugLogFlag == 1)
                            {
                                DebugLog.LogDebugMessage(context + assemblyName + " is not loaded. Returning null", DebugLog.IndentType.Outdent);
                            }
                            return null;
                        }
                        // Only assemblies that loaded are cached, so a failed name is searched
                        // again on the next call.
                        if (!AssemblyReferences.ContainsKey(assemblyName))
                        {
                            AssemblyReferences.Add(assemblyName, asm);
                        }
                        if (debugLogFlag == 1)
                        {
                            DebugLog.LogDebugMessage(context + "Getting class type " + className, DebugLog.IndentType.None);
                        }
                        // With throwOnError false, a missing type yields null. The name must
                        // include its namespace.
                        assemblyClass = asm.GetType(className, false);
                    }
                }
                if (assemblyClass == null)
                {
                    if (debugLogFlag == 1)
                    {
                        DebugLog.LogDebugMessage(context + className + " is not present in " + assemblyName + ". Returning null", DebugLog.IndentType.Outdent);
                    }
                    return null;
                }
                lock (ClassReferences)
                {
                    if (!ClassReferences.ContainsKey(className_assemblyName))
                    {
                        ClassReferences.Add(className_assemblyName, assemblyClass);
                    }
                }

                lock (MemberReferences)
                {
                    if (MemberReferences.ContainsKey(memberFull))
                    {
                        // A cached member's kind is recognized from its runtime type name, such as
                        // RuntimeFieldInfo or RuntimeMethodInfo.
                        if (MemberReferences[memberFull].GetType().Name.Contains("FieldInfo"))
                        {
                            assemblyField = (FieldInfo)MemberReferences[memberFull];
                            fieldFlag = true;
                        }
                        else if (MemberReferences[memberFull].GetType().Name.Contains("PropertyInfo"))
                        {
                            assemblyProperty = (PropertyInfo)MemberReferences[memberFull];
                            propertyFlag = true;
                        }
                        else if (MemberReferences[memberFull].GetType().Name.Contains("MethodInfo"))
                        {
                            assemblyMethod = (MethodInfo)MemberReferences[memberFull];
                            methodFlag = true;
                        }
                    }
                    else
                    {
                        // Constructor calls are never put in MemberReferences, so they take this
                        // branch every time.
                        if (string.IsNullOrEmpty(memberName) || (!string.IsNullOrEmpty(memberName) && memberName == className))
                        {
                            if (debugLogFlag == 1)
                            {
                                DebugLog.LogDebugMessage(context + "Constructor is being called for class " + className, DebugLog.IndentType.None);
                            }
                            ctorFlag = true;
                            instanceFlag = true;
                        }
                        else
                        {
                            if (debugLogFlag == 1)
                            {
                                DebugLog.LogDebugMessage(context + "Getting member " + memberName + " from " + className, DebugLog.IndentType.None);
                            }

                            // Only the first public member with this name decides the kind. An
                            // event or nested type matches no case and falls to the null return
                            // below.
                            MemberInfo[] memInfo = assemblyClass.GetMember(memberName);
                            if (memInfo.Length > 0)
                            {
                                switch (memInfo[0].MemberType)
                                {
                                    case MemberTypes.Field:
                                        assemblyField = assemblyClass.GetField(memberName);
                                        fieldFlag = true;
                                        MemberReferences.Add(memberFull, assemblyField);
                                        break;
                                    case MemberTypes.Property:
                                        // Looks for a property whose index types match the
                                        // argument types, then falls back to the name alone.
                                        assemblyProperty = assemblyClass.GetProperty(memberName, argSig);
                                        if (assemblyProperty == null)
                                        {
                                            assemblyProperty = assemblyClass.GetProperty(memberName);
                                        }
                                        propertyFlag = true;
                                        MemberReferences.Add(memberFull, assemblyProperty);
                                        break;
                                    case MemberTypes.Method:
                                        // An exact overload match on the argument types comes
                                        // first. GetMethod by name alone throws
                                        // AmbiguousMatchException when overloads exist, and the
                                        // catch below turns that into null.
                                        assemblyMethod = assemblyClass.GetMethod(memberName, argSig);
                                        if (assemblyMethod == null)
                                        {
                                            assemblyMethod = assemblyClass.GetMethod(memberName);
                                        }
                                        methodFlag = true;
                                        MemberReferences.Add(memberFull, assemblyMethod);
                                        break;
                                }
                            }
                        }
                    }
                }

                if ((assemblyField == null) && (assemblyProperty == null) && (assemblyMethod == null) && !ctorFlag)
                {
                    if (debugLogFlag == 1)
                    {
                        DebugLog.LogDebugMessage(context + memberName + " is not present in " + className + ". Returning null", DebugLog.IndentType.Outdent);
                    }
                    return null;
                }

                // Static members need no instance. A property's kind follows its getter, and a
                // write-only property is treated as an instance member.
                if (!ctorFlag)
                {
                    if (fieldFlag)
                    {
                        instanceFlag = !assemblyField.IsStatic;
                    }
                    else if (propertyFlag)
                    {
                        MethodInfo getMethod = assemblyProperty.GetGetMethod();
                        if (getMethod == null)
                        {
                            instanceFlag = true;
                        }
                        else
                        {
                            instanceFlag = !getMethod.IsStatic;
                        }
                    }
                    else if (methodFlag)
                    {
                        instanceFlag = !assemblyMethod.IsStatic;
                    }
                }

                if (instanceFlag)
                {
                    // A cached instance is used only when the caller passed none. This also
                    // applies to constructor calls, so with reuseInstance true a "constructor"
                    // returns the cached object when one exists.
                    if (reuseInstance && classObject == null)
                    {
                        lock (ClassInstanceReferences)
                        {
                            if (ClassInstanceReferences.ContainsKey(className_assemblyName))
                            {
                                classObject = ClassInstanceReferences[className_assemblyName];
                            }
                        }
                    }
                    if (classObject == null)
                    {
                        if (debugLogFlag == 1)
                        {
                            DebugLog.LogDebugMessage(context + " instantiating " + className, DebugLog.IndentType.None);
                        }
                        // Constructor arguments are used only on the constructor path. An instance
                        // member of a class with no cached instance needs a parameterless
                        // constructor.
                        classObject = Activator.CreateInstance(assemblyClass, ctorFlag ? argsObjs : null);
                        if (args != null && assemblyClass.BaseType.ToString() == "System.Enum")
                        {
                            // For an enum class, the default value from Activator is replaced by
                            // parsing args as a member name, for example "Red". A non-string args
                            // fails the cast and the call returns null.
                            classObject = Enum.Parse(assemblyClass, ((string)args));
                        }
                        if (classObject != null)
                        {
                            lock (ClassInstanceReferences)
                            {
                                // With reuseInstance false the new object replaces any cached one.
                                // With it true, an object is stored only when the key is free.
                                if (ClassInstanceReferences.ContainsKey(className_assemblyName) && !reuseInstance)
                                {
                                    ClassInstanceReferences.Remove(className_assemblyName);
                                }
                                if (!ClassInstanceReferences.ContainsKey(className_assemblyName))
                                {
                                    ClassInstanceReferences.Add(className_assemblyName, classObject);
                                }
                            }
                        }
                    }
                }
                if (ctorFlag)
                {
                    if (debugLogFlag == 1)
                    {
                        DebugLog.LogDebugMessage(context + " returning instantiated " + className, DebugLog.IndentType.Outdent);
                    }
                    return classObject;
                }
                if (fieldFlag)
                {
                    if (debugLogFlag == 1)
                    {
                        DebugLog.LogDebugMessage(context + " setting value for field " + memberName + " and returning its value", DebugLog.IndentType.Outdent);
                    }
                    // A non-null args is assigned first, and the value is then read back, so one
                    // call can set and get. An array args is assigned as a whole.
                    if (args != null)
                    {
                        assemblyField.SetValue(classObject, args, BindingFlags.SetField, null, null);
                    }
                    return assemblyField.GetValue(classObject);
                }
                if (propertyFlag)
                {
                    if (debugLogFlag == 1)
                    {
                        DebugLog.LogDebugMessage(context + " setting value for property " + memberName + " and returning its value", DebugLog.IndentType.Outdent);
                    }
                    if (args != null)
                    {
                        // The property receives args itself, not the spread array, and no index
                        // arguments are passed.
                        assemblyProperty.SetValue(classObject, args, BindingFlags.SetProperty, null, null, null);
                    }
                    return assemblyProperty.GetValue(classObject, BindingFlags.GetProperty, null, null, null);
                }
                if (methodFlag)
                {
                    if (debugLogFlag == 1)
                    {
                        DebugLog.LogDebugMessage(context + " calling method " + memberName + " and returning", DebugLog.IndentType.Outdent);
                    }
                    // Passing null calls a parameterless method. Otherwise the spread array is
                    // passed, and by-ref results land in it, where LastParameterSet can read them.
                    object returnObject = assemblyMethod.Invoke(classObject, BindingFlags.InvokeMethod, null, args == null ? null : argsObjs, null);
                    return returnObject;
                }
                if (debugLogFlag == 1)
                {
                    DebugLog.LogDebugMessage(context + " returning null", DebugLog.IndentType.Outdent);
                }
                return null;
            }
            catch (Exception exp)
            {
                // Logging here depends on DebugLog.IsDebug, not debugLogFlag. Exceptions thrown by
                // the invoked member arrive wrapped in TargetInvocationException, and every
                // exception becomes a null result.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in DynamicInvoke, The member is: " + memberName + ", the details are:" + System.Environment.NewLine + exp.ToString() + System.Environment.NewLine + "this Exception is expected", DebugLog.IndentType.None);
                }
                return null;
            }

        }

        /// <summary>
        /// classKey must be in Invoke's cache key form, "assemblyName_className", such as
        /// "Lib_NS.C". The next instance call then creates a fresh object.
        /// </summary>
        public static void Cleanup(string detectionAssembly, string classKey)
        {
            try
            {
                lock (ClassInstanceReferences)
                {
                    if (ClassInstanceReferences.ContainsKey(classKey))
                    {
                        ClassInstanceReferences.Remove(classKey);
                    }
                }
            }
            catch (Exception e)
            {
                if (debugLogFlag == 1)
                {
                    DebugLog.LogDebugMessage("DynamicInvoke.Cleanup:  exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

    }

    /// <summary>
    /// Wraps JavaScriptSerializer so that a failure gives an empty string or null instead of an
    /// exception, and logs it when debugging.
    /// </summary>
    public static class SerializeUtil
    {
        public static string Serialize<T>(T t)
        {
            try
            {
                // Null input gives an empty string, not the JSON text "null".
                if (t == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input object is null in Serialize", DebugLog.IndentType.None);
                    }
                    return string.Empty;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(t);
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Serialize: " + exp.Message, DebugLog.IndentType.None);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The class constraint makes default(T) null, so empty input and malformed JSON both
        /// return null.
        /// </summary>
        public static T Deserialize<T>(string input) where T : class
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input string is empty in Deserialize", DebugLog.IndentType.None);
                    }
                    return default(T);
                }

                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.Deserialize<T>(input);
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Deserialize: " + exp.Message, DebugLog.IndentType.None);
                }
                return default(T);
            }
        }
    }

    /// <summary>
    /// Calls two exports of a native library through P/Invoke and turns their XML replies into
    /// product records. The public fields keep the raw XML and the last error for the caller.
    /// </summary>
    internal class McAfeeAPI
    {
        /// <summary>
        /// The DLL is found through the normal DLL search when first called. If it is missing,
        /// DllNotFoundException is raised and GetAVProducts catches it.
        /// </summary>
        private const string McAfeeAPIDll = "McSysSecCheck.dll";

        /// <summary>
        /// The native side fills a BSTR through the ref string with cdecl calling. The code treats
        /// a return of 0 as success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(McAfeeAPIDll, EntryPoint = "GetSummaryProtectionStatus", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int GetSummaryProtectionStatus([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string pbstrSummaryProtectionStatus);

        [System.Runtime.InteropServices.DllImport(McAfeeAPIDll, EntryPoint = "GetMcAfeeProtectionStatus", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int GetMcAfeeProtectionStatus([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string pbstrMcAfeeProtectionStatus);

        public string SummaryString = string.Empty;
        public string McAfeeProtectionStatusString = string.Empty;
        /// <summary>
        /// Assigned only on failure paths, so after a successful call it still holds text from an
        /// earlier one.
        /// </summary>
        public string ExceptionString = string.Empty;

        /// <summary>
        /// Fetches the summary XML and builds one record per AV product. When a product carries the
        /// vendor's name, a second call adds subscription details to it. Returns null when the
        /// summary call fails or anything throws.
        /// </summary>
        public AVProduct[] GetAVProducts()
        {
            try
            {
                SummaryString = string.Empty;
                int result = GetSummaryProtectionStatus(ref SummaryString);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("SummaryProtectionStatus is:" + result.ToString() + "summaryString:" + SummaryString, DebugLog.IndentType.None);
                }

                if (result == 0)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(SummaryString);
                    // Selects the root's productdetails children with product-type AV. For
                    // example, product-name "X", product-status "1" and signature-status "1" give
                    // Name X, Status Off and SignatureUpToDate true.
                    XmlNodeList xmlAvProducts = xmlDoc.DocumentElement.SelectNodes("productdetails[@product-type='AV']");
                    AVProduct[] avProducts = new AVProduct[xmlAvProducts.Count];

                    AVProduct mcafeeProduct = null;
                    for (Int32 i = 0; i < xmlAvProducts.Count; i++)
                    {
                        avProducts[i] = new AVProduct();
                        // A missing attribute throws NullReferenceException. The catch then
                        // records the error and the whole result becomes null.
                        avProducts[i].Name = xmlAvProducts[i].Attributes["product-name"].Value;
                        if (avProducts[i].Name.Contains("McAfee"))
                        {
                            // When several products match, the last one wins.
                            mcafeeProduct = avProducts[i];
                        }
                        avProducts[i].Status = (AVProduct.StatusType)Convert.ToInt16(xmlAvProducts[i].Attributes["product-status"].Value);
                        avProducts[i].SignatureUpToDate = (xmlAvProducts[i].Attributes["signature-status"].Value == "1");
                    }

                    if (mcafeeProduct != null)
                    {
                        McAfeeProtectionStatusString = string.Empty;
                        result = GetMcAfeeProtectionStatus(ref McAfeeProtectionStatusString);
                        if (result == 0)
                        {
                            // The same XmlDocument is reused, and LoadXml replaces its contents.
                            xmlDoc.LoadXml(McAfeeProtectionStatusString);
                            XmlNode expiryDetails = xmlDoc.DocumentElement.SelectSingleNode("mcafeeSubscriptionstatus/expirydetails");
                            if (expiryDetails == null)
                            {
                                this.ExceptionString = "mcafeeSubscriptionstatus/expirydetails node doesn't exist; Might be an unsupport McAfee suite";
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage(this.ExceptionString, DebugLog.IndentType.None);
                                }
                            }
                            else
                            {
                                mcafeeProduct.McAfeeStatus = new McAfeeStatusInfo();
                                // expired "0" means active and trial "0" means paid. The day
                                // counts must parse as Int32, or the catch makes the whole result
                                // null.
                                mcafeeProduct.McAfeeStatus.IsActive = (expiryDetails.Attributes["expired"].Value == "0");
                                mcafeeProduct.McAfeeStatus.IsPaid = (expiryDetails.Attributes["trial"].Value == "0");
                                mcafeeProduct.McAfeeStatus.DaysSinceExpiry = Convert.ToInt32(expiryDetails.Attributes["days-since-expiry"].Value);
                                mcafeeProduct.McAfeeStatus.DaysLeft = Convert.ToInt32(expiryDetails.Attributes["days-left"].Value);
                            }
                        }
                        else
                        {
                            // Formatted as hex, for example 255 gives "ff". The product array is
                            // still returned, so callers must check whether the status object is
                            // null.
                            this.ExceptionString = "Return code from GetMcAfeeProtectionStatus: " + result.ToString("x");
                        }
                    }

                    return avProducts;
                }
                else
                {
                    this.ExceptionString = "Return code from GetSummaryProtectionStatus: " + result.ToString("x");
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(this.ExceptionString, DebugLog.IndentType.None);
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                // The exception path continues to the logging below and returns null.
                this.ExceptionString = e.Message + "\r\n" + e.StackTrace;
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(this.ExceptionString, DebugLog.IndentType.None);
            }
            return null;
        }

        /// <summary>
        /// One record per AV product in the summary. The nested status object stays null unless
        /// this is the vendor's product and the second call returned an expiry node.
        /// </summary>
        public class AVProduct
        {
            /// <summary>
            /// The numeric product-status maps onto these members in order, from On=0 to Expired=3.
            /// The cast does no checking, so other numbers produce unnamed values.
            /// </summary>
            public enum StatusType
            {
                On,
                Off,
                Snoozed,
                Expired
            }

            public string Name;
            public StatusType Status;
            public bool SignatureUpToDate;
            public McAfeeStatusInfo McAfeeStatus;
        }

        /// <summary>
        /// Filled from the expirydetails attributes of the second native call.
        /// </summary>
        public class McAfeeStatusInfo
        {
            public bool IsActive;
            public bool IsPaid;
            public int DaysSinceExpiry;
            public int DaysLeft;
        }
    }
}
