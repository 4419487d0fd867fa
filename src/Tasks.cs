/*
 * Wraps the Windows Task Scheduler COM interface to create, look up, stop and delete tasks kept in
 * fixed folders. CreateInstantTask builds a start time one hour in the past and passes it to
 * createTask, which registers a time-triggered task for the built-in Users group with
 * StartWhenAvailable set. DoesTaskExist records the executable path of a found task in ExePath as
 * a side effect. When COM deletion throws, DeleteTask falls back to StopTask and the schtasks
 * command line. Each method creates and connects its own scheduler instance for the local machine.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Threading;
using IXVEVO.SupportFramework.Service.Scheduler;

namespace ProductConfig
{
    class Tasks
    {

        /// <summary>
        /// Set only by DoesTaskExist; it keeps its previous value when a later lookup finds no task
        /// or no exec action.
        /// </summary>
        internal string ExePath { get; private set; }

        internal void CreateInstantTask(bool isAdmin, string sApp, string strName, string strDescription, string updaterParams)
        {
            try
            {
                // A start boundary already in the past, together with StartWhenAvailable in
                // createTask, lets the scheduler start the task right after registration instead
                // of waiting for a future time.
                DateTime dtLocal = getLocalizedDate().AddHours(-1);
                string localDateString = getLocalizedDateString(dtLocal);
                createTask(isAdmin, strName,
                        strDescription,
                        localDateString,
                        0,
                        sApp,
                        updaterParams);
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in CreateInstantTask:" + exp.Message);
            }
        }


        internal bool DoesHPSATaskExist(string taskName)
        {
            // Looks only in the same fixed folder that createTask registers into.
            return DoesTaskExist(taskName, @"\MellaDor\IXVEVO Support Assistant");
        }

        internal bool DoesTaskExist(string strName, string taskFolder)
        {
            try
            {
                TaskSchedulerClass tasks = new TaskSchedulerClass();

                if (!tasks.Connected)
                    connectSched(tasks);

                // GetFolder throws for a missing folder, and the catch turns that into false.
                ITaskFolder folder = tasks.GetFolder(taskFolder);
                if (folder != null)
                {
                    IRegisteredTask task = folder.GetTask(strName);
                    if (task != null)
                    {
                        IActionCollection actions = task.Definition.Actions;
                        // If there are several exec actions, ExePath ends up holding the path of
                        // the last one.
                        foreach (IAction action in actions)
                        {
                            if ((int)action.Type == (int)TaskActionType.Execute)
                            {
                                IExecAction execAction = action as IExecAction;
                                ExePath = execAction.Path;
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the current local time. For cultures whose name starts with "ar", the value is
        /// rebuilt from its parts, which drops the sub-second part. Any failure falls back to
        /// DateTime.Now.
        /// </summary>
        private DateTime getLocalizedDate()
        {
            try
            {
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime dtLocal = Convert.ToDateTime(DateTime.Now);
                    DateTimeFormatInfo timeFormat = new CultureInfo("en-US", false).DateTimeFormat;
                    return Convert.ToDateTime(new DateTime(dtLocal.Year, dtLocal.Month, dtLocal.Day, dtLocal.Hour, dtLocal.Minute, dtLocal.Second), timeFormat);
                }
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            }
            catch (Exception)
            {
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// Both branches format dt as yyyy-MM-ddTHH:mm:ss using en-US rules, the form the scheduler
        /// accepts for trigger boundaries; with no offset it is read as local time. If formatting
        /// fails, the time is dropped and midnight of that date is used.
        /// </summary>
        internal string getLocalizedDateString(DateTime dt)
        {
            try
            {
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTimeFormatInfo timeFormat = new CultureInfo("en-US", false).DateTimeFormat;
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", timeFormat);
                }
                else
                {
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
                }
            }
            catch (Exception)
            {
                return dt.Date.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
            }
        }

        private void createTask(bool isAdmin, string strName, string strDescription, string strStartTime, short shrDOW, string strExePath, string strExeArgs)
        {
            try
            {
                TaskSchedulerClass tasks = new TaskSchedulerClass();

                #region Set Trigger Time

                DateTime dtLocal = getLocalizedDate();
                // The trigger expires eight years after registration.
                string endDateString = getLocalizedDateString(dtLocal.AddYears(8));
                #endregion Set Trigger Time

                connectSched(tasks);
                ITaskDefinition task = tasks.NewTask(0);

                task.Settings.WakeToRun = false;
                task.Settings.ExecutionTimeLimit = "PT24H"; //Stop the task if it runs 1 day.
                task.Settings.StopIfGoingOnBatteries = false;
                task.Settings.DisallowStartIfOnBatteries = false;

                // Set here first and lowered to LUA further down when isAdmin is false; the later
                // assignment is the one that gets registered.
                task.Principal.RunLevel = TaskRunLevel.Highest;

                // Prepare the metadata
                task.RegistrationInfo.Author = "IXVEVO Inc.";
                task.RegistrationInfo.Date = getLocalizedDateString(getLocalizedDate());
                task.RegistrationInfo.Description = strDescription;

                task.Settings.Compatibility = TaskCompatibility.V2;
                task.Settings.StartWhenAvailable = true;
                task.Settings.Enabled = true;

                IExecAction action = (IExecAction)task.Actions.Create(TaskActionType.Execute);
                action.Id = "Action";
                action.Path = strExePath;
                action.Arguments = strExeArgs;
                action.WorkingDirectory = ConstantPaths.MainAppPath;

                // A one-time trigger at strStartTime, which callers pass in yyyy-MM-ddTHH:mm:ss
                // form.
                ITimeTrigger trigger = (ITimeTrigger)task.Triggers.Create(TaskTriggerType.Time);
                trigger.Id = "Time";
                trigger.StartBoundary = strStartTime;
                trigger.EndBoundary = endDateString;

                task.Settings.RunOnlyIfIdle = false;
                task.Settings.IdleSettings.RestartOnIdle = false;
                task.Settings.IdleSettings.StopOnIdleEnd = false;

                ITaskFolder rootfolder = tasks.GetFolder(@"\");
                ITaskFolder hpfolder = null;
                // GetFolder throws when the folder is missing, so the catch creates it instead.
                try
                {
                    hpfolder = rootfolder.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                }
                catch
                {
                    hpfolder = rootfolder.CreateFolder(@"\MellaDor\IXVEVO Support Assistant", null);
                }

                if (!isAdmin) task.Principal.RunLevel = TaskRunLevel.LUA;

                // The Users group is found by well-known SID and translated to its localized
                // account name, so the lookup does not depend on the OS language. With
                // TaskLogonType.Group, the task runs for whichever member is logged on.
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                string matchingName = sid.Translate(typeof(NTAccount)).Value;
                // CreateOrUpdate replaces an existing task of the same name instead of failing.
                hpfolder.RegisterTaskDefinition(strName, task, (int)TaskCreation.CreateOrUpdate, matchingName, null, TaskLogonType.Group, "");

            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(exp.Message);
            }
        }

        private void connectSched(TaskSchedulerClass tasks)
        {
            // Null arguments connect to the local machine as the current user.
            tasks.Connect(null, null, null, null);
        }

        internal void DeleteTask(string strName)
        {
            try
            {
                TaskSchedulerClass tasks = new TaskSchedulerClass();
                connectSched(tasks);
                ITaskFolder folder = tasks.GetFolder(@"\MellaDor\IXVEVO Support Assistant");
                if (folder != null)
                {
                    IRegisteredTask task = folder.GetTask(strName);
                    if (task != null)
                    {
                        folder.DeleteTask(strName, 0);
                    }
                    task = null;
                }
            }
            catch
            {
                // Due to some bugs in task scheduler, the deletion
                // may fail, in that case we will use command prompt
                // to delete the tasks
                this.StopTask(strName);
                // Double quotes are removed so the name cannot end the quoted /TN argument early,
                // and a null name becomes "". /F suppresses the confirmation prompt.
                string safeName = (strName ?? string.Empty).Replace("\"", string.Empty);
                ProcessStartInfo output = new ProcessStartInfo();
                output.FileName = Environment.GetEnvironmentVariable("windir") + "\\system32\\SCHTASKS.exe";
                output.Arguments = "/Delete /TN \"\\MellaDor\\IXVEVO Support Assistant\\" + safeName + "\" /F";
                output.CreateNoWindow = true;
                output.WindowStyle = ProcessWindowStyle.Hidden;
                Process process = new Process();
                process.StartInfo = output;
                process.Start();
                // Blocks until schtasks exits; its exit code is not checked.
                process.WaitForExit();
            }
        }

        internal void StopTask(string strName)
        {
            try
            {
                TaskSchedulerClass tasks = new TaskSchedulerClass();
                if (!tasks.Connected)
                {
                    connectSched(tasks);
                }
                ITaskFolder folder = null;
                // A case-insensitive match on the one task name that lives in a different folder
                // from all the others.
                if (string.Compare(strName, "IXVEVO Active Health Scan (HPSA)", true) == 0)
                {
                    folder = tasks.GetFolder(@"\MellaDor\IXVEVO Active Health");
                }
                else
                {
                    folder = tasks.GetFolder(@"\MellaDor\IXVEVO Support Assistant");

                }
                if (folder != null)
                {
                    var task = folder.GetTask(strName);
                    if (task != null)
                    {
                        // Only running or queued tasks are stopped; any other state is left as it
                        // is.
                        if (task.State == TaskState.Running || task.State == TaskState.Queued)
                        {
                            task.Stop(0);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
