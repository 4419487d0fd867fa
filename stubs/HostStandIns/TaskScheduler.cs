// Stand-in for the Windows Task Scheduler interop (IXVEVO.SupportFramework.Service.Scheduler).
// The registered tasks live in a folder tree in the XML file named by the environment variable
// PRODUCTCONFIG_TASKS (in memory when it is unset):
// <tasks><folder path="\MellaDor\IXVEVO Support Assistant">
//   <task name="Product Configurator" state="Ready"><exec path="..." arguments="/noreport" workingDirectory="..." /></task>
// </folder></tasks>
// A missing folder or task throws FileNotFoundException, as the service does, and GetFolder
// before Connect throws InvalidOperationException, as the service refuses a call before it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IXVEVO.SupportFramework.Service.Scheduler
{
    public enum TaskActionType { Execute = 0 }
    public enum TaskRunLevel { LUA = 0, Highest = 1 }
    public enum TaskCompatibility { V2 = 2 }
    public enum TaskTriggerType { Time = 1 }
    public enum TaskCreation { CreateOrUpdate = 6 }
    public enum TaskLogonType { Group = 4 }
    public enum TaskState { Queued = 2, Ready = 3, Running = 4 }

    public class TaskSchedulerClass
    {
        public bool Connected { get; private set; }

        public void Connect(object serverName, object user, object domain, object password)
        {
            // Connect ignores its arguments and cannot fail, unlike the service, which connects to
            // the named computer with the given credentials.
            Connected = true;
        }

        public ITaskFolder GetFolder(string path)
        {
            if (!Connected)
            {
                throw new InvalidOperationException("The Task Scheduler service is not connected.");
            }
            return TaskStore.Folder(path);
        }

        public ITaskDefinition NewTask(int flags)
        {
            return new TaskDefinition();
        }
    }

    public interface ITaskFolder
    {
        IRegisteredTask GetTask(string path);
        ITaskFolder GetFolder(string path);
        ITaskFolder CreateFolder(string subFolderName, object sddl);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl);
        void DeleteTask(string name, int flags);
    }

    public interface IRegisteredTask
    {
        ITaskDefinition Definition { get; }
        TaskState State { get; }
        void Stop(int flags);
    }

    public interface ITaskDefinition
    {
        TaskSettings Settings { get; }
        TaskPrincipal Principal { get; }
        TaskRegistrationInfo RegistrationInfo { get; }
        IActionCollection Actions { get; }
        TaskTriggerCollection Triggers { get; }
    }

    public interface IActionCollection : IEnumerable
    {
        IAction Create(TaskActionType type);
    }

    public interface IAction
    {
        string Id { get; set; }
        TaskActionType Type { get; }
    }

    public interface IExecAction : IAction
    {
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
    }

    public interface ITimeTrigger
    {
        string Id { get; set; }
        string StartBoundary { get; set; }
        string EndBoundary { get; set; }
    }

    public class TaskSettings
    {
        public bool WakeToRun { get; set; }
        public string ExecutionTimeLimit { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public TaskCompatibility Compatibility { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool Enabled { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public TaskIdleSettings IdleSettings { get; } = new TaskIdleSettings();
    }

    public class TaskIdleSettings
    {
        public bool RestartOnIdle { get; set; }
        public bool StopOnIdleEnd { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskRegistrationInfo
    {
        public string Author { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
    }

    public class TaskTriggerCollection
    {
        public ITimeTrigger Create(TaskTriggerType type)
        {
            // The trigger is not added to the definition, so it is never stored; the service keeps
            // the triggers it registers.
            return new TimeTrigger();
        }
    }

    internal class TimeTrigger : ITimeTrigger
    {
        public string Id { get; set; }
        public string StartBoundary { get; set; }
        public string EndBoundary { get; set; }
    }

    internal class ExecAction : IExecAction
    {
        public string Id { get; set; }
        public TaskActionType Type { get { return TaskActionType.Execute; } }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    internal class ActionCollection : IActionCollection
    {
        internal List<IAction> Actions = new List<IAction>();

        public IAction Create(TaskActionType type)
        {
            IAction action = new ExecAction();
            Actions.Add(action);
            return action;
        }

        public IEnumerator GetEnumerator()
        {
            return Actions.GetEnumerator();
        }
    }

    internal class TaskDefinition : ITaskDefinition
    {
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public IActionCollection Actions { get; } = new ActionCollection();
        public TaskTriggerCollection Triggers { get; } = new TaskTriggerCollection();
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly string folderPath;

        internal TaskFolder(string folderPath)
        {
            this.folderPath = folderPath;
        }

        public IRegisteredTask GetTask(string path)
        {
            TaskStore.Task(TaskStore.Load(), folderPath, path);
            return new RegisteredTask(folderPath, path);
        }

        public ITaskFolder GetFolder(string path)
        {
            return TaskStore.Folder(TaskStore.Combine(folderPath, path));
        }

        public ITaskFolder CreateFolder(string subFolderName, object sddl)
        {
            string path = TaskStore.Combine(folderPath, subFolderName);
            XElement tasks = TaskStore.Load();
            if (TaskStore.FindFolder(tasks, path) == null)
            {
                // An existing folder is simply returned here, whereas the service fails with an
                // already-exists error.
                tasks.Add(new XElement("folder", new XAttribute("path", path)));
                TaskStore.Save(tasks);
            }
            return new TaskFolder(path);
        }

        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl)
        {
            XElement tasks = TaskStore.Load();
            XElement folder = TaskStore.FindFolder(tasks, folderPath);
            folder.Elements("task").Where(t => string.Equals((string)t.Attribute("name"), path, StringComparison.OrdinalIgnoreCase)).Remove();
            // Only the exec actions are stored, and each new task is stored as Ready. The flags,
            // user and logon type are ignored. The service also keeps triggers, settings and
            // principal, gives a task that is not enabled the Disabled state, and follows the
            // creation flags.
            folder.Add(new XElement("task", new XAttribute("name", path), new XAttribute("state", TaskState.Ready),
                definition.Actions.OfType<IExecAction>().Select(a => new XElement("exec",
                    new XAttribute("path", a.Path ?? ""), new XAttribute("arguments", a.Arguments ?? ""), new XAttribute("workingDirectory", a.WorkingDirectory ?? "")))));
            TaskStore.Save(tasks);
            return new RegisteredTask(folderPath, path);
        }

        public void DeleteTask(string name, int flags)
        {
            XElement tasks = TaskStore.Load();
            TaskStore.Task(tasks, folderPath, name).Remove();
            TaskStore.Save(tasks);
        }
    }

    internal class RegisteredTask : IRegisteredTask
    {
        private readonly string folderPath;
        private readonly string name;

        internal RegisteredTask(string folderPath, string name)
        {
            this.folderPath = folderPath;
            this.name = name;
        }

        public ITaskDefinition Definition
        {
            get
            {
                // The definition is rebuilt from the stored exec actions alone, so settings,
                // triggers, principal and registration info come back at their defaults, unlike
                // the service, which returns what was registered.
                TaskDefinition definition = new TaskDefinition();
                foreach (XElement exec in TaskStore.Task(TaskStore.Load(), folderPath, name).Elements("exec"))
                {
                    IExecAction action = (IExecAction)definition.Actions.Create(TaskActionType.Execute);
                    action.Path = (string)exec.Attribute("path");
                    action.Arguments = (string)exec.Attribute("arguments");
                    action.WorkingDirectory = (string)exec.Attribute("workingDirectory");
                }
                return definition;
            }
        }

        public TaskState State
        {
            get { return (TaskState)Enum.Parse(typeof(TaskState), (string)TaskStore.Task(TaskStore.Load(), folderPath, name).Attribute("state")); }
        }

        public void Stop(int flags)
        {
            XElement tasks = TaskStore.Load();
            TaskStore.Task(tasks, folderPath, name).SetAttributeValue("state", TaskState.Ready);
            TaskStore.Save(tasks);
        }
    }

    internal static class TaskStore
    {
        private const string Setting = "PRODUCTCONFIG_TASKS";
        private static XElement memory = new XElement("tasks");

        internal static XElement Load()
        {
            string file = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(file))
            {
                return memory;
            }
            return File.Exists(file) ? XDocument.Load(file).Root : new XElement("tasks");
        }

        internal static void Save(XElement tasks)
        {
            string file = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(file))
            {
                memory = tasks;
                return;
            }
            tasks.Save(file);
        }

        internal static string Combine(string folderPath, string path)
        {
            if (path.StartsWith(@"\"))
            {
                return path;
            }
            return folderPath.TrimEnd('\\') + @"\" + path;
        }

        internal static XElement FindFolder(XElement tasks, string path)
        {
            if (path == @"\" && tasks.Elements("folder").All(f => (string)f.Attribute("path") != path))
            {
                tasks.Add(new XElement("folder", new XAttribute("path", path)));
            }
            return tasks.Elements("folder").FirstOrDefault(f => string.Equals((string)f.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
        }

        internal static ITaskFolder Folder(string path)
        {
            if (FindFolder(Load(), path) == null)
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return new TaskFolder(path);
        }

        internal static XElement Task(XElement tasks, string folderPath, string name)
        {
            XElement folder = FindFolder(tasks, folderPath);
            XElement task = folder == null ? null : folder.Elements("task").FirstOrDefault(t => string.Equals((string)t.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            if (task == null)
            {
                throw new FileNotFoundException("The system cannot find the file specified.", folderPath + @"\" + name);
            }
            return task;
        }
    }
}
