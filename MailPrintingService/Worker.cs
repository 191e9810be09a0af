/*
 * Connects task providers to a printing task processor. Each provider's NewTask event queues its
 * task, and the processor runs on its own thread, which Run starts. Pause stops the providers
 * listening, and while paused BeforePrint flags each task as cancelled; Resume starts listening
 * again. After printing succeeds or fails, the task is released under a shared file lock, and then
 * TaskCompleted is raised with the task's status. Errors from event handlers and from the worker
 * thread go to the container instead of propagating.
 */
using System;
using PelriRia.ExchangeUtils.MailPrintingService.TaskProvider;
using PelriRia.ExchangeUtils.MailPrintingLib;

namespace PelriRia.ExchangeUtils.MailPrintingService
{
    internal class Worker
    {
        /// <summary>
        /// Guards both state flags and the read of the TaskCompleted delegate, which are touched by
        /// both the caller's thread and the processor thread.
        /// </summary>
        private readonly object m_sync = new object();

        private bool m_isRunning;
        private bool m_isPaused;
        private readonly PrintingTaskProcessor m_printingTaskProcessor;

        public IWorkerContainer Container { get; private set; }

        public bool IsRunning
        {
            get
            {
                lock (m_sync)
                {
                    return m_isRunning;
                }
            }
            private set
            {
                lock (m_sync)
                {
                    m_isRunning = value;
                }
            }
        }

        public bool IsPaused
        {
            get
            {
                lock (m_sync)
                {
                    return m_isPaused;
                }
            }
            private set
            {
                lock (m_sync)
                {
                    m_isPaused = value;
                }
            }
        }

        /// <summary>
        /// Configures the processor fully and then subscribes to every provider's NewTask, so the
        /// processor is ready before any task can arrive; providers only start listening in Run.
        /// </summary>
        public Worker(IWorkerContainer container)
        {
            if (container == null)
                throw new ArgumentNullException("container");

            this.Container = container;

            m_printingTaskProcessor = new PrintingTaskProcessor();
            m_printingTaskProcessor.InitCommonSettings(this.Container.CommonTaskSettings);
            m_printingTaskProcessor.Log += new EventHandler<LogEventArgs>(m_printingTaskProcessor_Log);
            m_printingTaskProcessor.BeforePrint += new EventHandler<PrintingTaskCancelableEventArgs>(m_printingTaskProcessor_BeforePrint);
            m_printingTaskProcessor.AfterPrint += new EventHandler<MailPrintingLib.PrintingTaskEventArgs>(m_printingTaskProcessor_AfterPrint);
            m_printingTaskProcessor.PrintError += new EventHandler<MailPrintingLib.PrintingTaskEventArgs>(m_printingTaskProcessor_PrintError);
            m_printingTaskProcessor.SeparateProcessExecutor = this.Container.SeparateProcessExecutor;

            foreach (var taskProvider in this.Container.TaskProviders)
                taskProvider.NewTask += new EventHandler<TaskProvider.PrintingTaskEventArgs>(taskProvider_NewTask);
        }

        void m_printingTaskProcessor_BeforePrint(object sender, PrintingTaskCancelableEventArgs e)
        {
            // Runs for each task about to print: paused means cancelled, and running unpaused
            // clears the flag.
            e.Cancel = this.IsPaused;
        }

        void m_printingTaskProcessor_PrintError(object sender, MailPrintingLib.PrintingTaskEventArgs e)
        {
            // Release comes first, so TaskCompleted handlers run only after the task was released
            // or its release failure was logged.
            ReleaseTask(e.Task);

            // notificate about error
            OnTaskCompleted(new TaskCompletedEventArgs(e.Task.Status));
        }

        void m_printingTaskProcessor_AfterPrint(object sender, MailPrintingLib.PrintingTaskEventArgs e)
        {
            ReleaseTask(e.Task);

            // notificate about success
            OnTaskCompleted(new TaskCompletedEventArgs(e.Task.Status));
        }

        /// <summary>
        /// Releases a finished task and logs the outcome; exceptions are caught here and not
        /// rethrown to the processor that raised the event.
        /// </summary>
        private void ReleaseTask(IPrintingTask task)
        {
            try
            {
                // Serialises the release with any other code that locks the same shared FileLock
                // object.
                lock (PrintingTaskUtility.FileLock)
                {
                    PrintingTaskUtility.ReleaseTask(task);
                }

                Container.Log(string.Format("{0:G} Task {1} released.", DateTime.Now, task.TaskName),
                              LogType.Info, LogLevel.None);
            }
            catch (System.IO.IOException)
            {
                // An I/O failure during release is logged as an error rather than sent to
                // ProcessException.
                Container.Log(string.Format("{0:G} Task {1} was spooled successfully, but didn't fully released.", DateTime.Now, task.TaskName), LogType.Error, LogLevel.None);
            }
            catch (Exception ex)
            {
                Container.ProcessException(ex);
            }
        }

        void m_printingTaskProcessor_Log(object sender, LogEventArgs e)
        {
            try
            {
                // Forwards processor log entries to the container; a failing logger is routed to
                // ProcessException so the error does not escape into the processor.
                Container.Log(e.LogMessage, e.LogType, e.LogLevel);
            }
            catch (Exception ex)
            {
                Container.ProcessException(ex);
            }
        }

        void taskProvider_NewTask(object sender, TaskProvider.PrintingTaskEventArgs e)
        {
            try
            {
                // Queue failures go to the container rather than back to the provider that raised
                // the event.
                m_printingTaskProcessor.AddTaskToQueue(e.Task);
            }
            catch (Exception ex)
            {
                Container.ProcessException(ex);
            }
        }

        /// <summary>
        /// Throws if already running. The processor thread starts before the providers listen, and
        /// IsRunning is set last, so if a StartListen call throws, the worker stays marked as not
        /// running.
        /// </summary>
        public void Run()
        {
            if (IsRunning)
                throw new InvalidOperationException("Worker already running");

            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // the processor's Start returns.
            var newThread = new System.Threading.Thread(DoWork) { Name = "PrintingTaskProcessor" };
            newThread.Start();

            foreach (var taskProvider in this.Container.TaskProviders)
                taskProvider.StartListen();

            IsRunning = true;
        }

        /// <summary>
        /// Has no state check. Providers stop first so no new tasks arrive, then the processor is
        /// stopped; IsPaused is left unchanged.
        /// </summary>
        public void Stop()
        {
            foreach (var taskProvider in this.Container.TaskProviders)
                taskProvider.StopListen();

            m_printingTaskProcessor.Stop();
            IsRunning = false;
        }

        /// <summary>
        /// Requires running and not paused. Only the providers stop; the processor keeps running,
        /// and tasks reaching BeforePrint are flagged cancelled.
        /// </summary>
        public void Pause()
        {   
            if (!IsRunning)
                throw new InvalidOperationException("Unable to pause. Worker doesn't running.");

            if (IsPaused)
                throw new InvalidOperationException("Worker already paused.");

            foreach (var taskProvider in this.Container.TaskProviders)
                taskProvider.StopListen();

            Container.Log(string.Format("{0:G} Worker is paused", DateTime.Now), LogType.Info, LogLevel.None);
            IsPaused = true;
        }

        /// <summary>
        /// Requires running and paused; providers listen again before the paused flag is cleared.
        /// </summary>
        public void Resume()
        {
            if (!IsRunning)
                throw new InvalidOperationException("Unable to resume. Worker doesn't running.");

            if (!IsPaused)
                throw new InvalidOperationException("Unable to resume. Worker doesn't paused.");

            foreach (var taskProvider in this.Container.TaskProviders)
                taskProvider.StartListen();

            Container.Log(string.Format("{0:G} Worker is resumed", DateTime.Now), LogType.Info, LogLevel.None);
            IsPaused = false;
        }

        /// <summary>
        /// Thread body: runs the processor's Start, and any exception it throws ends the thread and
        /// is handed to the container.
        /// </summary>
        private void DoWork()
        {
            try
            {
                m_printingTaskProcessor.Start();
            }
            catch (Exception ex)
            {
                Container.ProcessException(ex);
            }
        }

        /// <summary>
        /// Raised on whatever thread raised AfterPrint or PrintError.
        /// </summary>
        public event EventHandler<TaskCompletedEventArgs> TaskCompleted;
        public class TaskCompletedEventArgs : EventArgs
        {
            public PrintingTaskStatus Status { get; private set; }

            public TaskCompletedEventArgs(PrintingTaskStatus status)
            {
                this.Status = status;
            }
        }

        /// <summary>
        /// Copies the delegate under the lock and invokes it outside it, so handlers don't hold
        /// m_sync and an unsubscribe can't null the field between the check and the call.
        /// </summary>
        protected virtual void OnTaskCompleted(TaskCompletedEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");

            EventHandler<TaskCompletedEventArgs> handler;

            lock (m_sync)
            {
                handler = TaskCompleted;
            }

            if (handler != null)
                handler(this, e);
        }
    }
}
