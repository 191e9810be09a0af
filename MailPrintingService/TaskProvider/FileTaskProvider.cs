using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PelriRia.ExchangeUtils.MailPrintingLib;

namespace PelriRia.ExchangeUtils.MailPrintingService.TaskProvider {
    /// <summary>
    /// Reads XML task files from one configured directory, both in full scans and when file-system
    /// notifications arrive, and passes each task on through the base class's NewTask event. The
    /// constructor checks the "path" parameter, points PrintingTaskUtility.DocBasePath at that
    /// directory and prepares a watcher for *.xml files; StartListenInternal scans once and then
    /// turns the watcher on, and the watcher's Created and Changed events each trigger a rescan. A
    /// scan holds PrintingTaskUtility.FileLock, takes only GUID-shaped file names, and skips files
    /// that earlier failed for reasons other than locking.
    /// </summary>
    internal class FileTaskProvider : TaskProviderBase {
        #region Constructor
        public FileTaskProvider(ITaskProviderContainer container, Dictionary<string, string> parameters) : base(container, parameters) {
            if(!parameters.ContainsKey("path"))
                throw new InvalidOperationException("Parameters does not contains path");
            string directoryPath = parameters["path"];
            if(string.IsNullOrEmpty(m_path = directoryPath))
                throw new InvalidOperationException("path is null or empty");
            if(!Directory.Exists(directoryPath))
                throw new DirectoryNotFoundException(string.Format("Directory {0} not found", directoryPath));
            // DocBasePath is set on the type, not on this instance, so the last provider
            // constructed decides it.
            PrintingTaskUtility.DocBasePath = directoryPath;

            m_fsWatcher = new FileSystemWatcher(directoryPath, "*.xml") {NotifyFilter = NotifyFilters.LastWrite};
            m_fsWatcher.Created += m_fsWatcher_Created;
            // Created and Changed share one handler, so writing a single file can trigger several
            // full rescans.
            m_fsWatcher.Changed += m_fsWatcher_Created;
        }

        private void m_fsWatcher_Created(object sender, FileSystemEventArgs e) {
            if(e.ChangeType != WatcherChangeTypes.Created && e.ChangeType != WatcherChangeTypes.Changed)
                return;
            try {
                ProcessNewTasks();
            }
                // error handling
            catch(Exception ex) {
                // Errors are passed to the container rather than thrown back into the watcher's
                // event.
                Container.ProcessException(ex);
            }
        }
        #endregion Constructor
        #region Fields
        private readonly FileSystemWatcher m_fsWatcher;
        private readonly string m_path;
        /// <summary>
        /// Never signalled, so the wait in GetNewTasksInternal always runs the full second.
        /// </summary>
        private readonly AutoResetEvent m_unlockIdle = new AutoResetEvent(false);
        /// <summary>
        /// Full paths of files that failed to parse; the list is never cleared, so such files stay
        /// skipped for this provider's lifetime.
        /// </summary>
        private readonly List<string> m_filesWithErrors = new List<string>();
        #endregion Fields
        #region Methods

        protected override void StartListenInternal() {
            ProcessNewTasks();
            m_fsWatcher.EnableRaisingEvents = true;
        }

        protected override void StopListenInternal() {
            m_fsWatcher.EnableRaisingEvents = false;
        }

        protected override IEnumerable<IPrintingTask> GetNewTasksInternal() {
            List<IPrintingTask> tasks = new List<IPrintingTask>();
            // The shared FileLock keeps the start-up scan and watcher rescans from reading files
            // while other PrintingTaskUtility users hold it.
            lock(PrintingTaskUtility.FileLock) {
                string[] taskFilePaths = Directory.GetFiles(m_path, "????????-????-????-????-????????????.xml");
                foreach(string taskFilePath in taskFilePaths) {
                    if(m_filesWithErrors.Contains(taskFilePath))
                        continue;
                    try {
                        tasks.AddRange(PrintingTaskUtility.TasksFromXml(taskFilePath));
                    }
                        // If file is locked add task by second attempt
                    catch(IOException) {
                        // A locked file gets one retry after about a second; if it fails again the
                        // error is reported and the scan goes on, and a file still locked is tried
                        // again on the next scan.
                        m_unlockIdle.WaitOne(TimeSpan.FromSeconds(1), true);
                        try {
                            tasks.AddRange(PrintingTaskUtility.TasksFromXml(taskFilePath));
                        }
                        catch(Exception ex) {
                            // A failure other than I/O on the retry marks the file as bad in the
                            // same way a first-attempt parse error does.
                            if(!(ex is IOException))
                                m_filesWithErrors.Add(taskFilePath);
                            Container.ProcessException(ex);
                        }
                    }
                        // error handling
                    catch(Exception ex) {
                        m_filesWithErrors.Add(taskFilePath);
                        Container.ProcessException(ex);
                    }
                }
            }
            return tasks;
        }
        #endregion Methods
    }
}
