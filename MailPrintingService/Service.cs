/*
 * Hosts the printing worker as a Windows service and acts as the worker's container for settings,
 * logging and out-of-process execution. The constructor builds a Worker bound to this instance;
 * OnStart logs, registers the scheduled recycling task, reads an optional task-count marker and
 * then runs the worker, and OnStop stops the worker and closes the logging mutex. Each completed
 * task raises TaskCompleted, which counts tasks and, at every multiple of the marker's count,
 * pauses the worker and launches the recycler. Messages go to a log file guarded by a named mutex,
 * which other processes opening that name share, and to the Event Log. When separate-process
 * execution is on, RunTask starts this same executable with a task file path and judges the
 * outcome by its exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using PelriRia.ExchangeUtils.MailPrintingLib;
using PelriRia.ExchangeUtils.MailPrintingLib.Office.Base;
using PelriRia.ExchangeUtils.MailPrintingLib.Office.OpenOffice;
using PelriRia.ExchangeUtils.MailPrintingService.Configuration;
using PelriRia.ExchangeUtils.MailPrintingService.TaskProvider;

namespace PelriRia.ExchangeUtils.MailPrintingService {
    public class Service : ServiceBase, IPrintingTaskSeparateProcessExecutor, IPrintingTaskContainer, ILogger, IWorkerContainer, ITaskProviderContainer {
        #region Constructor
        public Service() {
            InitializeComponent();
            InitWorker();
        }
        /// <summary>
        /// Any failure building the worker is logged and then rethrown by RegisterCriticalError, so
        /// the constructor fails rather than leaving m_worker null.
        /// </summary>
        private void InitWorker() {
            try {
                m_worker = new Worker(this);
                m_worker.TaskCompleted += m_worker_TaskCompleted;
            }
            // error handling
            catch(Exception ex) {
                RegisterCriticalError(ex);
            }
        }

        /// <summary>
        /// The count is incremented and read together under m_sync, so each completion sees its own
        /// number. A restart count of 0 turns recycling off; with a count of 50 the recycler is
        /// started after tasks 50, 100, 150 and so on.
        /// </summary>
        private void m_worker_TaskCompleted(object sender, Worker.TaskCompletedEventArgs e) {
            try {
                int curProcTaskCount;
                lock(m_sync)
                    curProcTaskCount = m_processedTaskCount = m_processedTaskCount + 1;
                
                if(m_restartServiceAfterTasksCount == 0 || curProcTaskCount % m_restartServiceAfterTasksCount != 0)
                    return;

                SaveLogLoyal(
                    string.Format("{0:G} Recycling after {1} tasks", DateTime.Now, curProcTaskCount),
                    EventLogEntryType.Information);
                // The worker is paused before the recycler starts so no new task begins while the
                // service is being restarted; it resumes when the recycler can't be started.
                m_worker.Pause();
                if(!ServiceRecyclingUtility.StartRecyclingProcess(ServiceName, FullLogPath)) {
                    SaveLogLoyal(string.Format("{0:G} Unable to start recycling process", DateTime.Now),
                                 EventLogEntryType.Warning);
                    m_worker.Resume();
                }
            }
                // error handling
            catch(Exception ex) {
                ProcessException(ex);
            }
        }
        #endregion Constructor

        #region Fields
        private const string RestartMarkerFileName = ".recycler";
        /// <summary>
        /// Guards m_processedTaskCount.
        /// </summary>
        private readonly object m_sync = new object();
        private PrintingSettings m_defaultPrintingSettings;
        private int m_processedTaskCount;
        /// <summary>
        /// A named system mutex, so every process that opens this name, including child task
        /// processes, serialises its appends to the same log file.
        /// </summary>
        private const string LogMutexName = "835024A9-ADFA-4117-875E-5EABB09336DE_MPRT_ServiceLog";
        private const string LogFileName = "service.log";
        private static string s_currentDirectory;
        private static string s_serviceExePath;
        /// <summary>
        /// Created when the type initialises, not owned by the creating thread; WriteLogToFile
        /// takes and releases it around each append.
        /// </summary>
        private static Mutex s_loggingMutex = new Mutex(false, LogMutexName);
        #endregion Fields

        #region Properties
        /// <summary>
        /// This full file path is what the recycler receives as its log argument.
        /// </summary>
        private string FullLogPath {
            get { return Path.Combine(LogPath, LogFileName); }
        }

        /// <summary>
        /// Directory of the executing assembly, cached after the first read; recycler, cidfmap and
        /// marker paths are resolved against it, not against the working directory.
        /// </summary>
        internal static string CurrentDirectory {
            get {
                if(string.IsNullOrEmpty(s_currentDirectory))
                    s_currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return s_currentDirectory;
            }
        }

        internal static string ServiceExePath {
            get {
                if(string.IsNullOrEmpty(s_serviceExePath))
                    s_serviceExePath = Assembly.GetExecutingAssembly().Location;
                return s_serviceExePath;
            }
        }

        /// <summary>
        /// Both settings are read from configuration on each access rather than cached.
        /// </summary>
        private LogLevel ServiceLogLevel {
            get { return ServiceSettingsSection.GetSection().LogLevel; }
        }

        private string LogPath {
            get { return ServiceSettingsSection.GetSection().LogPath; }
        }
        #endregion Properties

        #region Service methods
        /// <summary>
        /// The marker is read before the worker runs, so the restart count is already set when the
        /// first task completes. AddRecyclingTask logs its own errors, so a scheduling failure does
        /// not stop the start.
        /// </summary>
        protected override void OnStart(string[] args) {
            try {
                SaveLogLoyal(
                    string.Format("===== {0} v.{1} started =====",
                                  Globals.ProductName,
                                  Assembly.GetExecutingAssembly().GetName().Version),
                    EventLogEntryType.Information);
                SaveLogLoyal(OSInfo.GetFullInfoString(), EventLogEntryType.Information);
                AddRecyclingTask();
                ReadAdditionalRecyclingSettings();
                m_worker.Run();
            }
            catch(TaskProviderException tpe) {
                ProcessException(tpe);
            }
                // error handling
            catch(Exception ex) {
                RegisterCriticalError(ex);
            }
        }

        protected override void OnStop() {
            try {
                m_worker.Stop();
                SaveLogLoyal(
                    string.Format("===== {0} v.{1} stopped =====",
                                  Globals.ProductName,
                                  Assembly.GetExecutingAssembly().GetName().Version),
                    EventLogEntryType.Information);
            }
            catch(TaskProviderException tpe) {
                ProcessException(tpe);
            }
                // error handling
            catch(Exception ex) {
                RegisterCriticalError(ex);
            }
            finally {
                // Closed in finally so the handle is released even when stopping throws.
                s_loggingMutex.Close();
                s_loggingMutex = null;
            }
        }
        #endregion Service methods

        #region Private service methods
        private void AddRecyclingTask() {
            try {
                TimeSpan recyclingInterval = ServiceSettingsSection.GetSection().ServiceRecyclingInterval;
                // Zero means the interval is not configured, and the default interval is used
                // instead.
                if(recyclingInterval == TimeSpan.Zero)
                    recyclingInterval = ServiceSettingsSection.DefaultServiceRecyclingInterval;
                SaveLogLoyal(string.Format("Create recycling task for every {0}", recyclingInterval),
                             EventLogEntryType.Information);
                ServiceRecyclingUtility.ApplyRecycling(recyclingInterval, ServiceName, FullLogPath);
            }
                // error handling
            catch(Exception ex) {
                ProcessException(ex);
            }
        }

        /// <summary>
        /// The marker file beside the executable holds a task count; a missing file, text that does
        /// not parse, or a value of 0 or less leaves recycling by count off. For example, a file
        /// containing "100" recycles the service after every 100 tasks.
        /// </summary>
        private void ReadAdditionalRecyclingSettings() {
            string restartMarkerFilePath = Path.Combine(CurrentDirectory, RestartMarkerFileName);
            if(!File.Exists(restartMarkerFilePath))
                return;

            try {
                string markerContent = File.ReadAllText(restartMarkerFilePath).Trim();
                int restartAfterTasksCount;
                // TryParse yields 0 on failure, which the > 0 check then ignores.
                int.TryParse(markerContent, out restartAfterTasksCount);
                if(restartAfterTasksCount > 0)
                    m_restartServiceAfterTasksCount = restartAfterTasksCount;
            }
                // error handling
            catch(Exception ex) {
                ProcessException(ex);
            }
        }

        /// <summary>
        /// Сохранение ошибок службы и остановка её работы
        /// </summary>
        /// <param name="ex">Исключение</param>
        private void RegisterCriticalError(Exception ex) {
            // запись ошибки
            SaveLogLoyal(
                string.Format("Critical error: {0}\r\n Stack trace: {1}", ex.Message, ex.StackTrace),
                EventLogEntryType.Error);
            // Rethrows after logging, so the caller still fails: in the constructor this aborts
            // creating the service, and in OnStart it fails the start.
            throw ex;
        }

        /// <summary>
        /// Логирование ошибин
        /// </summary>
        /// <param name="ex">Исключение</param>
        private void ProcessException(Exception ex) {
            /// errors must not raise additional errors
            string message = string.Format("{0:G} Service error: Type: {1}, Message: {2}\r\n Stack trace: {3}",
                                           DateTime.Now,
                                           ex.GetType().Name,
                                           ex.Message,
                                           ex.StackTrace);
            SaveLogLoyal(message, EventLogEntryType.Error);
        }

        private void Log(string message, LogType logType, LogLevel logLevel) {
            // A message is dropped when its level is above the configured ServiceLogLevel in the
            // enum's order, so verbose messages need a level set at least that high. An unknown
            // LogType throws.
            if(logLevel > ServiceLogLevel)
                return;

            EventLogEntryType eventLogType;
            switch(logType) {
                case LogType.Info:
                    eventLogType = EventLogEntryType.Information;
                    break;
                case LogType.Warning:
                    eventLogType = EventLogEntryType.Warning;
                    break;
                case LogType.Error:
                    eventLogType = EventLogEntryType.Error;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            SaveLogLoyal(message, eventLogType);
        }

        /// <summary>
        /// Builds a new settings object on each read; GetTempFilesPath creates the temp directory
        /// as a side effect, and the cidfmap file is expected beside the executable.
        /// </summary>
        private CommonTaskSettings CommonTaskSettings {
            get {
                CommonTaskSettings commonSettings = new CommonTaskSettings {
                                                                               TempFilesPath = GetTempFilesPath(),
                                                                               GhostLibPath =
                                                                                   ServiceSettingsSection.GetSection().
                                                                                   GhostLibPath,
                                                                               OpenOfficeBasePath =
                                                                                   ServiceSettingsSection.GetSection().
                                                                                   OpenOfficeBasePath,
                                                                               PdfCidFontMapPath =
                                                                                   Path.Combine(CurrentDirectory,
                                                                                                "cidfmap")
                                                                           };
                return commonSettings;
            }
        }

        #region Log help methods
        /// <summary>
        /// Запись лога в файл и в Event Log
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="type">Тип записи</param>
        private void SaveLogLoyal(string message, EventLogEntryType type) {
            WriteLogToFile(message);
            try{
                EventLog.WriteEntry(message, type);
            }
            catch{}
        }
        #endregion Log help methods

        private void WriteLogToFile(string message) {
            if(string.IsNullOrEmpty(message))
                throw new ArgumentException("message is null or empty");
            try {
                string logPath = LogPath;
                // An empty configured log path turns file logging off without any notice.
                if(string.IsNullOrEmpty(logPath))
                    return;

                if(!Directory.Exists(logPath))
                    Directory.CreateDirectory(logPath);
                logPath = Path.Combine(logPath, LogFileName);

                // The wait is unbounded, so one process holding the mutex delays every other
                // writer until it releases it.
                s_loggingMutex.WaitOne();
                try {
                    using(StreamWriter sw = new StreamWriter(logPath, true))
                        sw.WriteLine(message);
                } finally {
                    s_loggingMutex.ReleaseMutex();
                }
            }
                // error handling
            catch(Exception ex) {
                try {
                    EventLog.WriteEntry(
                        string.Format("Unable to write log into file. Error message: {0}", ex.Message),
                        EventLogEntryType.Error);
                }
                catch{}
            }
        }
        #endregion Private service methods
        #region IPrintingTaskSeparateProcessExecutor Members

        /// <summary>
        /// Loads every task in the XML file and prints each in order with this service as its
        /// container. After each task the OpenOffice connection is closed, or all its instances are
        /// killed when disconnecting fails. An exception stops the remaining tasks, is logged and
        /// returns false, which Main turns into exit code 2.
        /// </summary>
        public bool ExecuteTaskFromFile(string taskPath) {
            try {
                IList<IPrintingTask> tasks = PrintingTaskUtility.TasksFromXml(taskPath);
                foreach(var task in tasks) {
                    try {
                        task.Container = this;
                        task.Print();
                    }
                    finally {
                        if(OpenOfficeHost.Current.IsConnected)
                            if(!OpenOfficeHost.Current.TryToDisconnect())
                                OpenOfficeHost.KillAllOOInstances();
                    }
                }
                return true;
            }
                // error handling
            catch(Exception ex) {
                ProcessException(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs a task in a fresh copy of this executable, passing the task file path; a timeout or
        /// non-zero exit code becomes an exception for the caller.
        /// </summary>
        void IPrintingTaskSeparateProcessExecutor.RunTask(IPrintingTask task) {
            if(task == null)
                throw new ArgumentNullException("task");
            string taskPath = PrintingTaskUtility.GetTaskFileName(task);

            using(Process taskProcess = new Process {StartInfo = {
                                                                     FileName = Path.GetFullPath(ServiceExePath),
                                                                     Arguments = string.Format("\"{0}\"", taskPath), 
                                                                     ErrorDialog = false, 
                                                                     RedirectStandardError = true, 
                                                                     RedirectStandardOutput = true,
                                                                     CreateNoWindow = true,
                                                                     UseShellExecute = false
                                                                 }}) {
                // Zero means no timeout is configured and the default applies. The value is
                // converted to whole milliseconds, so it must stay under int.MaxValue ms, about
                // 24.8 days, or Convert.ToInt32 throws.
                TimeSpan executionTimeout = ServiceSettingsSection.GetSection().TaskExecutionTimeout;
                if(executionTimeout == TimeSpan.Zero) executionTimeout = ServiceSettingsSection.DefaultTaskExecutionTimeout;
                if(!taskProcess.Start())
                    throw new InvalidOperationException("Unable to start task process.");
                Log(string.Format("{0:G} Task process started. PID: {1}.", DateTime.Now, taskProcess.Id), LogType.Info, LogLevel.Verbose);
                if(!taskProcess.WaitForExit(Convert.ToInt32(executionTimeout.TotalMilliseconds))) {
                    // Kill is only attempted when the child has not already exited in the moment
                    // after the wait ended.
                    if(!taskProcess.HasExited)
                        taskProcess.Kill();
                    throw new System.TimeoutException("Task process was terminated by timeout.");
                }
                // Any non-zero exit code counts as failure: Main uses 1 for missing arguments and
                // 2 for a failed task, and a crashed or killed child gives others.
                if(taskProcess.ExitCode != 0)
                    throw new InvalidOperationException(
                        string.Format("Task process was terminated with error. Exit code {0}", taskProcess.ExitCode));
                Log(string.Format("{0:G} Task process ended.", DateTime.Now), LogType.Info, LogLevel.Verbose);
            }
        }

        #endregion

        #region IPrintingTaskContainer Members

        CommonTaskSettings IPrintingTaskContainer.CommonTaskSettings {
            get { return CommonTaskSettings; }
        }

        /// <summary>
        /// Built once on first use and then reused: 40 for each margin, one copy, all pages,
        /// portrait orientation, and an empty printer name.
        /// </summary>
        PrintingSettings IPrintingTaskContainer.DefaultPrintingSettings {
            get {
                return m_defaultPrintingSettings ?? (m_defaultPrintingSettings = new PrintingSettings {
                    BottomMargin = 40,
                    Copies = 1,
                    LeftMargin = 40,
                    Pages = PrintingSettings.PagesCollection.Parse("ALL"),
                    PrinterName = "",
                    RightMargin = 40,
                    TopMargin = 40,
                    Orientation = PrintingSettings.PrintOrientation.Portrait,
                    DisableFooter = false
                });
            }
        }

        /// <summary>
        /// Always empty, so no current printer is reported to tasks.
        /// </summary>
        string IPrintingTaskContainer.CurrentPrinterName {
            get { return ""; }
        }

        void ILogger.Log(string message, LogType logType, LogLevel logLevel) {
            Log(message, logType, logLevel);
        }
        #endregion
        #region IWorkerContainer Members
        private Worker m_worker;

        /// <summary>
        /// Stays 0, with recycling by count off, unless ReadAdditionalRecyclingSettings finds a
        /// positive value.
        /// </summary>
        private int m_restartServiceAfterTasksCount;
        private IEnumerable<TaskProviderBase> m_taskProviders;

        /// <summary>
        /// Providers are created from configuration on first access and cached, each receiving this
        /// service as its ITaskProviderContainer.
        /// </summary>
        IEnumerable<TaskProviderBase> IWorkerContainer.TaskProviders {
            get { return m_taskProviders ?? (m_taskProviders = ServiceSettingsSection.GetSection().TaskProviders.GetTaskProviders(this)); }
        }

        void IWorkerContainer.ProcessException(Exception ex) {
            ProcessException(ex);
        }

        void IWorkerContainer.Log(string message, LogType logType, LogLevel logLevel) {
            Log(message, logType, logLevel);
        }

        CommonTaskSettings IWorkerContainer.CommonTaskSettings {
            get { return CommonTaskSettings; }
        }

        /// <summary>
        /// The setting is read on every access; when it is off the worker gets null instead of this
        /// executor.
        /// </summary>
        IPrintingTaskSeparateProcessExecutor IWorkerContainer.SeparateProcessExecutor {
            get { return ServiceSettingsSection.GetSection().TaskInSeparateProcess ? this : null; }
        }

        #endregion
        #region Private methods
        /// <summary>
        /// Builds LocalApplicationData\&lt;company&gt;\&lt;product&gt;\Temp\ with a trailing
        /// separator and creates it if it is missing.
        /// </summary>
        private string GetTempFilesPath() {
            string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string resultPath = Path.Combine(commonAppDataPath,
                                             string.Format(@"{0}\{1}\Temp\", Globals.CompanyName, Globals.ProductName));
            if(!Directory.Exists(resultPath))
                Directory.CreateDirectory(resultPath);
            return resultPath;
        }
        #endregion

        #region ITaskProviderContainer Members

        void ITaskProviderContainer.ProcessException(Exception ex) {
            ProcessException(ex);
        }

        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            // 
            // Service
            // 
            ServiceName = "PelriRia Mail Printing Service";

        }

        #endregion
    }
}
