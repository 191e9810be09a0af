using System;
using System.Collections.Generic;
using System.ComponentModel;
using PelriRia.ExchangeUtils.MailPrintingLib;

namespace PelriRia.ExchangeUtils.MailPrintingService.TaskProvider {
    /// <summary>
    /// Base for task sources: it checks the container and parameters, tracks whether listening is
    /// on, and turns each batch of new tasks into NewTask events. Subclasses supply start, stop and
    /// fetch; StartListen and StopListen wrap the first two to keep IsListening correct under
    /// m_sync, and ProcessNewTasks pulls one batch from GetNewTasksInternal and raises NewTask once
    /// per task, in order.
    /// </summary>
    internal abstract class TaskProviderBase {
        #region Fields
        private bool m_isListening;
        private readonly object m_sync = new object();
        #endregion Fields
        #region Constructor
        public TaskProviderBase(ITaskProviderContainer container, Dictionary<string, string> parameters) {
            // A null container or null parameters throw ArgumentNullException.
            if((Container = container) == null)
                throw new ArgumentNullException("container");
            if((Parameters = parameters) == null)
                throw new ArgumentNullException("parameters");
        }
        #endregion Constructor

        #region Properties
        protected ITaskProviderContainer Container {
            get;
            private set;
        }

        public bool IsListening {
            get {
                lock(m_sync)
                    return m_isListening;
            }
            private set {
                lock(m_sync)
                    m_isListening = value;
            }
        }
        #endregion Properties
        #region StartListen/StopListen
        /// <summary>
        /// The flag is set before the internal start, so a second call during start-up also throws;
        /// a start that fails clears it again.
        /// </summary>
        public void StartListen() {
            if (IsListening)
                throw new TaskProviderException("Listening already started");
            IsListening = true;
            try {
                StartListenInternal();
            }
            catch {
                IsListening = false;
                throw;
            }
        }

        /// <summary>
        /// Not guarded by IsListening; the flag is cleared only after StopListenInternal returns,
        /// so a stop that throws leaves it set.
        /// </summary>
        public void StopListen() {
            StopListenInternal();
            IsListening = false;
        }

        protected abstract void StartListenInternal();

        protected abstract void StopListenInternal();
        #endregion StartListen/StopListen
        #region Specific task-providers methods
        public Dictionary<string, string> Parameters { get; private set;}

        protected abstract IEnumerable<IPrintingTask> GetNewTasksInternal();
        #endregion Specific task-providers methods
        #region Task-handling methods
        protected virtual void ProcessNewTasks() {
            IEnumerable<IPrintingTask> tasks = GetNewTasksInternal();
            // A null batch throws; an exception from a NewTask handler abandons the rest of the
            // batch.
            if (tasks == null) throw new InvalidOperationException("tasks is null");
            foreach (IPrintingTask task in tasks)
                OnNewTask(task);
        }

        protected virtual void OnNewTask(IPrintingTask task) {
            if (task == null)
                throw new ArgumentNullException("task");
            EventHandler<PrintingTaskEventArgs> lcEventNewTask;
            // The delegate is copied to a local, so the null check and the call use the same
            // handler list.
            lock (m_sync)
                lcEventNewTask = NewTask;
            if(lcEventNewTask != null)
                lcEventNewTask(this, new PrintingTaskEventArgs { Task = task });
        }

        public event EventHandler<PrintingTaskEventArgs> NewTask;
        #endregion Task-handling methods
    }
}
