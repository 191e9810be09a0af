/*
 * Runs the executable either as a Windows service or as a one-shot runner for a single task file,
 * and manages a Task Scheduler entry that restarts the service on a schedule. Main picks the mode
 * from the arguments and Environment.UserInteractive: a non-interactive start with no arguments
 * hands control to ServiceBase.Run, while a first argument is taken as a task file path and run in
 * this process. Service.RunTask starts this same executable with such a path, so this is also the
 * child's entry point. ServiceRecyclingUtility registers the scheduled restart, choosing trigger
 * and actions by the scheduler's supported version and by whether the recycler executable sits
 * beside the service, and can also launch that recycler at once.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.ComponentModel.Design;
using PelriRia.ExchangeUtils.MailPrintingLib;
using PelriRia.ExchangeUtils.MailPrintingService.Configuration;
using PelriRia.ExchangeUtils.MailPrintingService.TaskProvider;

namespace PelriRia.ExchangeUtils.MailPrintingService {
	static class Program {
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args) {
            // The service object is built in every mode because ExecuteTaskFromFile is an instance
            // method; its constructor already creates the worker and rethrows any error from doing
            // so.
            Service loService = new Service();
            // An interactive run never calls ServiceBase.Run: without a task path it exits with
            // code 1, and with one it exits with 2 when the task fails and 0 otherwise.
            if (Environment.UserInteractive) {
                if (args.Length == 0)
                    Environment.Exit(1);
                else if(!loService.ExecuteTaskFromFile(args[0]))
                    Environment.Exit(2);
            }
            else {
                // With an argument the process behaves as the child that Service.RunTask starts,
                // and that method reads this exit code.
                if (args.Length == 0)
                    ServiceBase.Run(loService);
                else if (!loService.ExecuteTaskFromFile(args[0]))
                    Environment.Exit(2);
            }
		}
	}

    static class ServiceRecyclingUtility {
        #region Fields

        private const string RecyclingTaskPath = "FenmeBex Printing Service Recycling Task";
        private const string TaskDescription = "Recycling FenmeBex Printing Service"; 
        private const string PelririaFolder = Globals.CompanyName;
        /// <summary>
        /// Resolved against the service assembly's directory rather than the working directory, so
        /// the recycler must sit beside the service executable.
        /// </summary>
        private static readonly string RecyclerExeName = Path.Combine(Service.CurrentDirectory, "mprtrecycler.exe");
        private const string BatchFileName = "recycling.bat"; 
        #endregion Fields

        #region Public methods
        /// <summary>
        /// Replaces the scheduled restart task with one that fires every recyclingInterval. Only
        /// the Days and Hours components pick the trigger: Days &gt; 0 gives a trigger every that
        /// many days and ignores the hours (25 hours gives every 1 day), Hours &gt; 0 gives a daily
        /// trigger that repeats, and anything under one hour throws InvalidOperationException.
        /// </summary>
        public static void ApplyRecycling(TimeSpan recyclingInterval, string serviceName, string logPath) {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentException("serviceName is null or empty");
            if (string.IsNullOrEmpty(logPath))
                throw new ArgumentException("logPath is null or empty");
            using(Microsoft.Win32.TaskScheduler.TaskService taskService = new Microsoft.Win32.TaskScheduler.TaskService()) {
                // Scheduler API 1.2 or later allows the task folder and S4U logon; older APIs get
                // a root-level task with RunOnlyIfLoggedOn cleared instead.
                bool notXPVista = taskService.HighestSupportedVersion >= new Version(1, 2);
                string fullTaskName = notXPVista ? string.Format(@"{0}\{1}", PelririaFolder, RecyclingTaskPath) : RecyclingTaskPath;
                Microsoft.Win32.TaskScheduler.Task existingTask = taskService.GetTask(fullTaskName);
                // Deleting a task of the same name first means repeated service starts leave a
                // single task.
                if(existingTask != null)
                    taskService.RootFolder.DeleteTask(fullTaskName);

                Microsoft.Win32.TaskScheduler.TaskDefinition newTask = taskService.NewTask();
                newTask.RegistrationInfo.Description = TaskDescription;
                newTask.RegistrationInfo.Author = "PelriRia Ltd.";
                if(notXPVista)
                    newTask.Principal.LogonType = Microsoft.Win32.TaskScheduler.TaskLogonType.S4U;
                else
                    newTask.Settings.RunOnlyIfLoggedOn = false;

                Microsoft.Win32.TaskScheduler.Trigger newTrigger;
                if(recyclingInterval.Days > 0)
                    newTrigger = newTask.Triggers.Add(new Microsoft.Win32.TaskScheduler.DailyTrigger((short)recyclingInterval.Days));
                else if(recyclingInterval.Hours > 0) {
                    newTrigger = newTask.Triggers.Add(new Microsoft.Win32.TaskScheduler.DailyTrigger(1));
                    // Repetition runs up to the last whole multiple of the hour step: with Hours =
                    // 5, 24 % 5 = 4, so the window is 20 hours and runs fall 5 hours apart inside
                    // it.
                    newTrigger.Repetition.Duration = TimeSpan.FromHours(24 - 24 % recyclingInterval.Hours);
                    newTrigger.Repetition.Interval = recyclingInterval;
                }
                else
                    throw new InvalidOperationException("Invalid recycling interval");
                // The first run comes one full interval after registration, so starting the
                // service does not restart it straight away.
                newTrigger.StartBoundary = DateTime.Now + recyclingInterval;

                Microsoft.Win32.TaskScheduler.Action newAction;
                // When the recycler is absent, API 1.2 and later get two actions run in order, net
                // stop and then net start; older APIs get a batch file doing the same.
                if(IsRecyclingExecutableExists()) {
                    Microsoft.Win32.TaskScheduler.ExecAction mprtrAction = new Microsoft.Win32.TaskScheduler.ExecAction();
                    mprtrAction.Path = Path.GetFullPath(RecyclerExeName);
                    mprtrAction.Arguments = string.Format("{0} \"{1}\"", serviceName, logPath);
                    newAction = mprtrAction;
                }
                else if(notXPVista) {
                    Microsoft.Win32.TaskScheduler.ExecAction stopAction = new Microsoft.Win32.TaskScheduler.ExecAction();
                    stopAction.Path = "net";
                    stopAction.Arguments = string.Format("stop \"{0}\"", serviceName);
                    newAction = stopAction;
                    // The stop action is added here and the start action after the branch, which
                    // keeps stop ahead of start.
                    newTask.Actions.Add(newAction);
                    Microsoft.Win32.TaskScheduler.ExecAction startAction = new Microsoft.Win32.TaskScheduler.ExecAction();
                    startAction.Path = "net";
                    startAction.Arguments = string.Format("start \"{0}\"", serviceName);
                    newAction = startAction;
                }
                else
                    newAction = new Microsoft.Win32.TaskScheduler.ExecAction(CreateBatchFile(serviceName), null, null);

                newTask.Actions.Add(newAction);
                taskService.RootFolder.RegisterTaskDefinition(fullTaskName, newTask);
            }
        }

        /// <summary>
        /// Writes the batch file relative to the process's working directory only when it is
        /// missing, so an existing file is reused unchanged; the scheduler runs the returned full
        /// path.
        /// </summary>
        private static string CreateBatchFile(string serviceName) {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentException("serviceName is null or empty");
            if(!File.Exists(BatchFileName))
                File.WriteAllText(BatchFileName,
                                  string.Format("net stop \"{0}\" {1} net start \"{0}\"", serviceName, Environment.NewLine));
            return new FileInfo(BatchFileName).FullName;
        }

        public static bool IsRecyclingExecutableExists() {
            return File.Exists(RecyclerExeName);
        }

        /// <summary>
        /// Launches the recycler without waiting for it, passing the service name and the quoted
        /// log path. Returns false when the executable is missing, else the result of
        /// Process.Start. Disposing the Process object only releases its handle, so the recycler
        /// keeps running.
        /// </summary>
        public static bool StartRecyclingProcess(string serviceName, string logPath) {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentException("serviceName is null or empty");
            if (string.IsNullOrEmpty(logPath))
                throw new ArgumentException("logPath is null or empty");
            if(!IsRecyclingExecutableExists())
                return false;

            using(System.Diagnostics.Process recyclingProcess =
                new System.Diagnostics.Process {
                                                   StartInfo = {
                                                                   FileName = Path.GetFullPath(RecyclerExeName),
                                                                   UseShellExecute = false,
                                                                   Arguments = string.Format("{0} \"{1}\"", serviceName, logPath),
                                                                   CreateNoWindow = true
                                                               }
                                               })
                return recyclingProcess.Start();
        }
        #endregion Public methods
    }
}
