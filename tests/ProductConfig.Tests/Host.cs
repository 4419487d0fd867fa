/*
 * Gives the tests two ways to host the program under Mono. HostRun runs the program as a child
 * process against a fresh temp folder. It writes Mono's file-based registry directly as values.xml
 * files, writes the host data file the child reads, and points the child at all of it through
 * environment variables. Dispose kills the processes it started and deletes the folder. InProcess
 * sets the same variables in the test process from its static constructor, resets the registry and
 * host data between tests, invokes non-public methods by reflection, and creates the files and
 * processes the jobs look for.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The host of one ProductConfig.exe run as a child process: a fresh Mono registry, home,
    /// program files folder, host data, task store and McAfee status folder in a temp dir.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        /// <summary>
        /// XML fragments of host data. HostRun and InProcess.Reset both join them into the default
        /// vendor PC running Windows 10.
        /// </summary>
        internal const string VendorPC = "<instance class='Win32_ComputerSystem'><Manufacturer>Velvito-Calmelix</Manufacturer></instance>";
        internal const string Windows10 = "<instance class='Win32_OperatingSystem'><Version>10.0.19045</Version><OperatingSystemSKU>48</OperatingSystemSKU><OSArchitecture>64-bit</OSArchitecture><ServicePackMajorVersion>0</ServicePackMajorVersion></instance>";
        // the owner of the support framework's process, read when PingHP starts
        internal const string OwnerSid = "<instance class='Win32_Process'><Name>HPSF.exe</Name><GetOwnerSid><Sid>S-1-5-21-1-1001</Sid></GetOwnerSid></instance>";

        /// <summary>
        /// One folder per run. The "N" format gives 32 hex digits without hyphens, so separate runs
        /// never share a folder.
        /// </summary>
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "productconfig-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> processes = new List<Process>();

        internal HostRun(string hpsaVersion = "8.8.0.0")
        {
            // Creating ProgramFiles also creates Dir, which Host needs before it writes host.xml.
            Directory.CreateDirectory(ProgramFiles);
            Directory.CreateDirectory(McAfee);
            // Program data lives outside Dir, so whatever an earlier run left there is removed
            // first.
            InProcess.CleanProgramData();
            // With debug set to True, the child writes its debug log; J1 turns it off and expects
            // no log.
            SetLocal(@"SOFTWARE\Velvito-Calmelix\HPSATest", "debug", "True");
            SetLocal(ConstantPaths.HPSA_HKLM, "Version", hpsaVersion, "ProductLine", "Consumer Notebook KV", "ProductType", "Notebook");
            // Called with no values, SetLocal still creates the devices key with an empty
            // values.xml.
            SetLocal(ConstantPaths.Devices_HKLM);
            Host(VendorPC + Windows10);
        }

        internal string Home { get { return Path.Combine(Dir, "home"); } }
        internal string ProgramFiles { get { return Path.Combine(Dir, "programfiles"); } }
        internal string McAfee { get { return Path.Combine(Dir, "mcafee"); } }
        /// <summary>
        /// MachineStore sits under the folder Run passes as MONO_REGISTRY_PATH, and UserStore sits
        /// under the HOME that Run sets, so the child reads these files as its LocalMachine and
        /// CurrentUser hives.
        /// </summary>
        private string MachineStore { get { return Path.Combine(Dir, "registry", "LocalMachine"); } }
        private string UserStore { get { return Path.Combine(Home, ".mono", "registry", "CurrentUser"); } }

        internal void SetLocal(string key, params string[] nameValues) { Write(MachineStore, key, nameValues); }
        internal void SetUser(string key, params string[] nameValues) { Write(UserStore, key, nameValues); }
        internal Dictionary<string, string> Local(string key) { return Read(MachineStore, key); }
        internal Dictionary<string, string> User(string key) { return Read(UserStore, key); }
        /// <summary>
        /// A key counts as present once its folder exists, whether or not it holds values.
        /// </summary>
        internal bool LocalExists(string key) { return Directory.Exists(KeyDir(MachineStore, key)); }

        /// <summary>
        /// The host data of the stand-ins: the vendor PC's owner SID and the instances given
        /// </summary>
        internal void Host(string instances)
        {
            File.WriteAllText(Path.Combine(Dir, "host.xml"), "<host>" + OwnerSid + instances + "</host>");
        }

        internal Process Start(string name)
        {
            Process process = InProcess.StartProcess(name);
            processes.Add(process);
            return process;
        }

        internal string Run(params string[] args)
        {
            // The arguments are joined with spaces and left unquoted, so no argument may contain a
            // space; only the assembly path is quoted.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(UserDevice).Assembly.Location + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // Each variable points the child at a piece inside Dir. ProgramFiles(x86) is set to
            // the ProgramFiles folder whose path J6 and J7 build their files on.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["LANG"] = "en_US.UTF-8";
            start.EnvironmentVariables["PRODUCTCONFIG_HOST_DATA"] = Path.Combine(Dir, "host.xml");
            start.EnvironmentVariables["PRODUCTCONFIG_TASKS"] = Path.Combine(Dir, "tasks.xml");
            start.EnvironmentVariables["MCAFEE_STATUS_DIR"] = McAfee;
            start.EnvironmentVariables["ProgramFiles(x86)"] = ProgramFiles;
            using (Process process = Process.Start(start))
            {
                // Both streams are read to the end before the exit code is checked. When the exit
                // code is not 0, the combined text becomes the assert message.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        public void Dispose()
        {
            // Every started process is killed first, then the program data outside Dir is removed,
            // then Dir itself is deleted.
            foreach (Process process in processes)
            {
                process.Kill();
            }
            InProcess.CleanProgramData();
            Directory.Delete(Dir, true);
        }

        private static string KeyDir(string store, string key)
        {
            // Keys map to nested folders: the key is lowercased and each '\' becomes '/'.
            // SOFTWARE\A\B becomes store/software/a/b, so names that differ only in case share a
            // folder.
            return Path.Combine(store, key.ToLowerInvariant().Replace('\\', '/'));
        }

        private static void Write(string store, string key, string[] nameValues)
        {
            // Existing values are read first and then updated by name, so repeated calls on one
            // key merge. J2 uses this to add ProductType to a key already seeded with stale
            // values.
            Dictionary<string, string> values = Read(store, key);
            // nameValues alternates name and value; an odd count reads past the end of the array.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                values[nameValues[i]] = nameValues[i + 1];
            }
            Directory.CreateDirectory(KeyDir(store, key));
            new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v.Key), new XAttribute("type", "string"), v.Value)))
                .Save(Path.Combine(KeyDir(store, key), "values.xml"));
        }

        private static Dictionary<string, string> Read(string store, string key)
        {
            string file = Path.Combine(KeyDir(store, key), "values.xml");
            // A key without a values.xml reads as empty instead of failing.
            if (!File.Exists(file))
            {
                return new Dictionary<string, string>();
            }
            return XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }
    }

    /// <summary>
    /// The test process itself as the program's host, for the pieces called from behind a point
    /// that can't run here: Mono's registry, the host data and the region are set before first use.
    /// </summary>
    internal static class InProcess
    {
        /// <summary>
        /// The program assembly loaded into the test process; Call finds its types in it by name.
        /// </summary>
        internal static readonly Assembly Program = typeof(UserDevice).Assembly;
        /// <summary>
        /// One folder for the whole test process, shared by every InProcess test.
        /// </summary>
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "productconfig-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string HostData = Path.Combine(Dir, "host.xml");

        static InProcess()
        {
            Directory.CreateDirectory(Dir);
            // Set once, before any InProcess member runs, so the registry and host data of
            // in-process calls resolve inside Dir.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            Environment.SetEnvironmentVariable("PRODUCTCONFIG_HOST_DATA", HostData);
            // Mono derives LocalApplicationData from XDG_DATA_HOME, so J9's profile folder lands
            // under Dir.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            // The default culture covers threads created later. The current thread already exists,
            // so it is set as well.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
        }

        /// <summary>
        /// A vendor PC with the support assistant of that version and nothing else
        /// </summary>
        internal static void Reset(string hpsaVersion = "8.8.0.0", string productType = "Notebook")
        {
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            File.WriteAllText(HostData, "<host>" + HostRun.OwnerSid + HostRun.VendorPC + HostRun.Windows10 + "</host>");
            // Passing false makes the delete quiet when the subtree is missing. The keys below are
            // then created again with the given version and product type.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Velvito-Calmelix", false);
            using (RegistryKey hpsa = Registry.LocalMachine.CreateSubKey(ConstantPaths.HPSA_HKLM))
            {
                hpsa.SetValue("Version", hpsaVersion);
                hpsa.SetValue("ProductType", productType);
            }
            Registry.LocalMachine.CreateSubKey(ConstantPaths.Devices_HKLM).Close();
            CleanProgramData();
        }

        /// <summary>
        /// A process of that name, as the program sees it among the running processes
        /// </summary>
        internal static Process StartProcess(string name)
        {
            // The process runs a copy of sleep under the requested name, so it is listed under
            // that name for 300 seconds unless killed. The copy overwrites any earlier file of
            // that name.
            string exe = Path.Combine(Dir, name);
            File.Copy("/bin/sleep", exe, true);
            return Process.Start(exe, "300");
        }

        internal static RegistryKey Key(string key)
        {
            // CreateSubKey opens the key writable and creates it if absent; the caller owns the
            // returned handle.
            return Registry.LocalMachine.CreateSubKey(key);
        }

        internal static object Call(string type, string method, params object[] args)
        {
            return Invoke(Program.GetType(type), null, method, args);
        }

        internal static object CallOn(object instance, string method, params object[] args)
        {
            return Invoke(instance.GetType(), instance, method, args);
        }

        private static object Invoke(Type type, object instance, string method, object[] args)
        {
            // One lookup covers static and instance, public and non-public methods. An overloaded
            // name would make GetMethod throw.
            MethodInfo info = type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                return info.Invoke(instance, args);
            }
            catch (TargetInvocationException e)
            {
                // The inner exception is rethrown so that tests see the program's own exception
                // type and not the reflection wrapper.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Writes a file the program names with '\': File.Exists sees it under that name,
        /// XmlDocument.Load reads it as a URI where '\' stands for '/'
        /// </summary>
        internal static void WriteProgramFile(string windowsPath, string content, DateTime? lastWrite = null)
        {
            // On this host '\' is not a separator. The '\' form is one file whose name holds the
            // backslashes, placed in the folder before its last '/'; only the '/' form needs
            // folders. For "/d\p\f.xml" that means the file "d\p\f.xml" in "/" plus the file
            // /d/p/f.xml.
            string uriPath = windowsPath.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(uriPath));
            foreach (string path in new[] { windowsPath, uriPath })
            {
                File.WriteAllText(path, content);
                // Both copies get the same write time, so either path shows the same age.
                if (lastWrite.HasValue)
                {
                    File.SetLastWriteTime(path, lastWrite.Value);
                }
            }
        }

        /// <summary>
        /// Removes what runs leave in CommonApplicationData, /usr/share under Mono
        /// </summary>
        internal static void CleanProgramData()
        {
            // Runs leave two kinds of entry: '\'-named files and folders directly in /usr, and the
            // real folder under /usr/share. Both are removed, which needs delete rights under
            // /usr.
            foreach (string entry in Directory.GetFileSystemEntries("/usr").Where(e => e.StartsWith(@"/usr/share\MellaDor")))
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
            }
            if (Directory.Exists("/usr/share/MellaDor"))
            {
                Directory.Delete("/usr/share/MellaDor", true);
            }
        }

        /// <summary>
        /// A tiny assembly with that product version, in place of a vendor file whose version the program reads
        /// </summary>
        internal static void VersionedFile(string path, string version)
        {
            // Compiles to a unique name under Dir and fails the test on any compile error. It then
            // copies the result over the target, replacing any file already there.
            string compiled = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".dll");
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = compiled, GenerateExecutable = false };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")] class Versioned { }");
            Assert.Empty(results.Errors);
            File.Copy(compiled, path, true);
        }
    }
}
