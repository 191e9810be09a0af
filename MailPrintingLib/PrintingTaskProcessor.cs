/*
 * Prints queued tasks one at a time on the thread that calls Start. Producers call AddTaskToQueue
 * from any thread. Start waits on the shared lock for work and passes each task to ProcessTask,
 * and Stop clears the running flag and wakes the worker so Start returns. A task cancelled by a
 * BeforePrint handler goes to the back of the queue, and the worker pauses up to one second. A
 * task with no container gets one that reads the common settings and forwards logging to the Log
 * event.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Task passed with a processor's event.
    /// </summary>
    public class PrintingTaskEventArgs : EventArgs
    {
        public PrintingTaskEventArgs(IPrintingTask task)
        {
            Task = task;
        }

        public IPrintingTask Task { get; private set; }
    }

    /// <summary>
    /// Task about to print; a handler that sets Cancel sends it back to the queue.
    /// </summary>
    public class PrintingTaskCancelableEventArgs : PrintingTaskEventArgs
    {
        public PrintingTaskCancelableEventArgs(IPrintingTask task) : base(task)
        {
        }

        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Prints queued tasks one at a time on the thread that calls Start, until Stop.
    /// </summary>
    public class PrintingTaskProcessor
    {
        #region Fields
        /// <summary>
        /// Wait before a cancelled task is tried again.
        /// </summary>
        private static readonly TimeSpan CancelledTaskDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// This guards m_queue and m_isRunning. It is also the monitor that Wait and PulseAll use
        /// to wake the worker.
        /// </summary>
        private readonly object m_sync = new object();
        private readonly Queue<IPrintingTask> m_queue = new Queue<IPrintingTask>();
        private bool m_isRunning;
        /// <summary>
        /// Each ProcessorTaskContainer reads this field at each access, so a later
        /// InitCommonSettings call changes what existing containers return.
        /// </summary>
        private CommonTaskSettings m_commonSettings;
        #endregion Fields

        #region Properties
        /// <summary>
        /// Runs each task when set; null prints tasks in this process.
        /// </summary>
        public IPrintingTaskSeparateProcessExecutor SeparateProcessExecutor { get; set; }
        #endregion Properties

        #region Events
        public event EventHandler<LogEventArgs> Log;
        public event EventHandler<PrintingTaskCancelableEventArgs> BeforePrint;
        public event EventHandler<PrintingTaskEventArgs> AfterPrint;
        public event EventHandler<PrintingTaskEventArgs> PrintError;
        #endregion Events

        #region Methods
        /// <summary>
        /// Settings for tasks that come without a container.
        /// </summary>
        public void InitCommonSettings(CommonTaskSettings settings)
        {
            m_commonSettings = settings;
        }

        public void AddTaskToQueue(IPrintingTask task)
        {
            if (task == null)
                throw new ArgumentNullException("task");
            lock (m_sync)
            {
                m_queue.Enqueue(task);
                // PulseAll wakes the worker whether it is waiting for work or sitting out the
                // pause after a cancellation, so a new task ends that pause early.
                Monitor.PulseAll(m_sync);
            }
        }

        /// <summary>
        /// Blocks until Stop.
        /// </summary>
        public void Start()
        {
            lock (m_sync)
            {
                // A second Start throws while the first runs. After Stop the flag is false, so
                // Start may run again, and a Stop made before Start has no effect.
                if (m_isRunning)
                    throw new InvalidOperationException("Processor already started");
                m_isRunning = true;
            }

            while (true)
            {
                IPrintingTask task;
                lock (m_sync)
                {
                    // The loop re-checks after every wakeup. Stop is tested before dequeuing, so
                    // tasks still queued at Stop stay in the queue.
                    while (m_isRunning && m_queue.Count == 0)
                        Monitor.Wait(m_sync);
                    if (!m_isRunning)
                        return;
                    task = m_queue.Dequeue();
                }

                // ProcessTask returns false only on cancellation. A print failure or handler
                // exception counts as done, and the task is not queued again.
                if (ProcessTask(task))
                    continue;

                lock (m_sync)
                {
                    // The task goes to the back, so tasks queued behind it print first. Wait
                    // releases the lock during the pause and returns early on any pulse, including
                    // Stop's.
                    m_queue.Enqueue(task);
                    Monitor.Wait(m_sync, CancelledTaskDelay);
                }
            }
        }

        public void Stop()
        {
            lock (m_sync)
            {
                // The worker sees the cleared flag only when it next takes the lock, so a task
                // being printed finishes first; Stop does not wait for it.
                m_isRunning = false;
                Monitor.PulseAll(m_sync);
            }
        }

        /// <summary>
        /// Returns false when BeforePrint cancelled the task; no exception leaves it.
        /// </summary>
        private bool ProcessTask(IPrintingTask task)
        {
            try
            {
                // BeforePrint runs before a container is attached, so a handler may see
                // task.Container as null.
                var beforePrintArgs = new PrintingTaskCancelableEventArgs(task);
                Raise(BeforePrint, beforePrintArgs);
                if (beforePrintArgs.Cancel)
                    return false;

                // A container is attached only after BeforePrint lets the task through, and only
                // if the task has none, so one set by the caller is kept.
                if (task.Container == null)
                    task.Container = new ProcessorTaskContainer(this);
                try
                {
                    OnLog(string.Format("{0:G} Printing task {1}", DateTime.Now, task.TaskName), LogType.Info, LogLevel.Verbose);
                    // With an executor set, RunTask alone decides how the task prints. An
                    // exception from it is handled like a print failure.
                    if (SeparateProcessExecutor != null)
                        SeparateProcessExecutor.RunTask(task);
                    else
                        task.Print();
                }
                catch (Exception ex)
                {
                    // The inner catch covers only the print step. It marks the task Failed, logs
                    // at LogLevel.None, raises PrintError and returns true so the task is not
                    // queued again.
                    task.Status = PrintingTaskStatus.Failed;
                    OnLog(string.Format("{0:G} Task {1} failed: {2}", DateTime.Now, task.TaskName, ex.Message), LogType.Error, LogLevel.None);
                    Raise(PrintError, new PrintingTaskEventArgs(task));
                    return true;
                }
                task.Status = PrintingTaskStatus.Printed;
                Raise(AfterPrint, new PrintingTaskEventArgs(task));
            }
            catch (Exception ex)
            {
                // The outer catch takes exceptions thrown by BeforePrint, AfterPrint, PrintError
                // or Log handlers. A throwing BeforePrint handler therefore drops the task rather
                // than queuing it again. The log call is guarded itself, so nothing reaches
                // Start's loop.
                try
                {
                    OnLog(string.Format("{0:G} Task {1}: {2}", DateTime.Now, task.TaskName, ex.Message), LogType.Error, LogLevel.None);
                }
                catch
                {
                }
            }
            return true;
        }

        private void OnLog(string message, LogType logType, LogLevel logLevel)
        {
            Raise(Log, new LogEventArgs(message, logType, logLevel));
        }

        /// <summary>
        /// Handlers run synchronously on the worker thread, and one that throws stops the rest of
        /// the invocation list.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
                handler(this, args);
        }
        #endregion Methods

        #region Nested types
        /// <summary>
        /// Container of tasks that come without one: the processor's settings and its Log event.
        /// </summary>
        private class ProcessorTaskContainer : IPrintingTaskContainer, ILogger
        {
            private readonly PrintingTaskProcessor m_processor;

            public ProcessorTaskContainer(PrintingTaskProcessor processor)
            {
                m_processor = processor;
            }

            public CommonTaskSettings CommonTaskSettings
            {
                get { return m_processor.m_commonSettings; }
            }

            public PrintingSettings DefaultPrintingSettings
            {
                // A new instance is built on every access, so a caller may change it without
                // affecting other tasks.
                get { return new PrintingSettings(); }
            }

            public string CurrentPrinterName
            {
                get { return ""; }
            }

            public void Log(string message, LogType logType, LogLevel logLevel)
            {
                // Container logging is raised through the processor's Log event, on whatever
                // thread called it.
                m_processor.OnLog(message, logType, logLevel);
            }
        }
        #endregion Nested types
    }
}
