// Stand-in for Windows' Task Scheduler (namespace Microsoft.Win32.TaskScheduler of the TaskScheduler
// package), which this OS does not have. It runs nothing: each registered task is kept as a readable
// text file under the user's local application data folder, in TaskScheduler/<task path>.task.
using System;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// Registers, finds and deletes tasks kept as files.
    /// </summary>
    public class TaskService : IDisposable
    {
        #region Fields
        private static readonly string s_storePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
        private readonly TaskFolder m_rootFolder = new TaskFolder();
        #endregion Fields

        #region Properties
        /// <summary>
        /// Version 1.2 and later have task folders.
        /// </summary>
        public Version HighestSupportedVersion
        {
            get { return new Version(1, 2); }
        }

        public TaskFolder RootFolder
        {
            get { return m_rootFolder; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// The registered task of that path, or null.
        /// </summary>
        public Task GetTask(string taskPath)
        {
            return File.Exists(GetTaskFile(taskPath)) ? new Task() : null;
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// File of a task path, whose parts are separated by backslashes.
        /// </summary>
        internal static string GetTaskFile(string taskPath)
        {
            if (string.IsNullOrEmpty(taskPath))
                throw new ArgumentException("taskPath is null or empty");
            return Path.Combine(s_storePath, taskPath.Replace('\\', Path.DirectorySeparatorChar) + ".task");
        }

        public void Dispose()
        {
        }
        #endregion Methods
    }

    /// <summary>
    /// Registered task.
    /// </summary>
    public class Task
    {
    }

    /// <summary>
    /// Root folder of the tasks.
    /// </summary>
    public class TaskFolder
    {
        public void DeleteTask(string taskPath)
        {
            File.Delete(TaskService.GetTaskFile(taskPath));
        }

        /// <summary>
        /// Writes the definition to the task's file, replacing an earlier one.
        /// </summary>
        public Task RegisterTaskDefinition(string taskPath, TaskDefinition definition)
        {
            if (definition == null)
                throw new ArgumentNullException("definition");
            string file = TaskService.GetTaskFile(taskPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, string.Format("Task: {0}{1}{2}", taskPath, Environment.NewLine, definition));
            return new Task();
        }
    }
}
