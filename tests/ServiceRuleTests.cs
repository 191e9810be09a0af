/*
 * Checks the mail printing service's rules with xUnit facts. Settings text becomes dictionaries
 * and enum values, task files become printing tasks under a documents folder, and a file task
 * provider scans that folder and reports failures to its container. Restart intervals become
 * scheduled triggers. NewFolder sets the static PrintingTaskUtility.DocBasePath, so every task
 * file test must call it before reading, and no other test may change that path meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelriRia.ExchangeUtils.MailPrintingLib;
using PelriRia.ExchangeUtils.MailPrintingService;
using PelriRia.ExchangeUtils.MailPrintingService.Configuration;
using PelriRia.ExchangeUtils.MailPrintingService.TaskProvider;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's rules: its settings converters, its task files and its restart schedule.
    /// </summary>
    public class ServiceRuleTests
    {
        [Fact]
        public void StringDictionaryTypeConverter_ReadsPairsAndRejectsMalformedOnes()
        {
            var converter = new StringDictionaryTypeConverter();
            // The empty segment between ';;' is skipped, and the later path value replaces /in.
            // The expected output keeps path first, so a replaced key keeps its place, and every
            // pair ends with ';'.
            var parameters = (Dictionary<string, string>)converter.ConvertFrom(null, null, "path=/in;mask=*.xml;;path=/spool");

            Assert.Equal(new Dictionary<string, string> {{"path", "/spool"}, {"mask", "*.xml"}}, parameters);
            Assert.Equal("path=/spool;mask=*.xml;", converter.ConvertTo(null, null, parameters, typeof(string)));
            // A pair needs exactly one '=' with text on both sides; extra signs, an empty side or
            // no sign all throw.
            foreach (var malformed in new[] {"a=b=c", "a=", "=b", "a"})
                Assert.Throws<InvalidOperationException>(() => converter.ConvertFrom(null, null, malformed));
        }

        [Fact]
        public void EnumConverters_ReadNamesAndRejectUnknownOnes()
        {
            Assert.Equal(LogLevel.Verbose, new LogLevelConverter().ConvertFrom(null, null, "Verbose"));
            Assert.Equal(TaskProviderType.FileTaskProvider, new TaskProviderTypeConverter().ConvertFrom(null, null, "FileTaskProvider"));
            // Unknown names throw ArgumentException, while converting a value back to a string
            // throws InvalidOperationException.
            Assert.Throws<ArgumentException>(() => new LogLevelConverter().ConvertFrom(null, null, "Loud"));
            Assert.Throws<ArgumentException>(() => new TaskProviderTypeConverter().ConvertFrom(null, null, "MailTaskProvider"));
            Assert.Throws<InvalidOperationException>(() => new LogLevelConverter().ConvertTo(null, null, "Verbose", typeof(string)));
        }

        [Fact]
        public void TaskFile_DocumentOutsideFolder_IsRefused()
        {
            string folder = NewFolder();
            // The spool folder sits inside a unique parent, so '../outside.txt' lands in that
            // parent rather than in the shared temp folder.
            File.WriteAllText(Path.Combine(folder, "../outside.txt"), "secret");
            string taskFile = WriteTaskFile(folder, "t1", "../outside.txt");

            var error = Assert.Throws<InvalidOperationException>(() => PrintingTaskUtility.TasksFromXml(taskFile));
            Assert.Contains("outside of the documents folder", error.Message);
        }

        [Fact]
        public void TaskFile_ReadTwice_QueuesItsTasksOnce_AndIsDeletedAfterItsLastTaskIsReleased()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "one.txt"), "one");
            File.WriteAllText(Path.Combine(folder, "two.txt"), "two");
            string taskFile = WriteTaskFile(folder, "t1", "one.txt", "t2", "two.txt");

            IList<IPrintingTask> tasks = PrintingTaskUtility.TasksFromXml(taskFile);
            Assert.Equal(2, tasks.Count);
            // Its tasks are already queued, so a second read of the same file returns nothing.
            Assert.Empty(PrintingTaskUtility.TasksFromXml(taskFile));

            // Releasing a task deletes its document at once, but the task file stays until its
            // last task is released.
            PrintingTaskUtility.ReleaseTask(tasks[0]);
            Assert.True(File.Exists(taskFile));
            Assert.False(File.Exists(Path.Combine(folder, "one.txt")));
            PrintingTaskUtility.ReleaseTask(tasks[1]);
            Assert.False(File.Exists(taskFile));
            Assert.False(File.Exists(Path.Combine(folder, "two.txt")));
        }

        [Fact]
        public void TaskFile_LaterTaskFails_ItsEarlierTasksAreReturnedWhenReadAgain()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "one.txt"), "one");
            string taskFile = WriteTaskFile(folder, "t1", "one.txt", "t2", "two.txt");

            // two.txt does not exist yet, so reading throws; t1 is not left queued, which lets the
            // later read return both tasks.
            Assert.Throws<InvalidOperationException>(() => PrintingTaskUtility.TasksFromXml(taskFile));
            File.WriteAllText(Path.Combine(folder, "two.txt"), "two");
            Assert.Equal(2, PrintingTaskUtility.TasksFromXml(taskFile).Count);
        }

        /// <summary>
        /// A task file locked through its retry is reported and the scan goes on; a start whose scan
        /// fails can be tried again.
        /// </summary>
        [Fact]
        public void FileTaskProvider_LockedFileOrFailedStart_LosesNoOtherTasks()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "one.txt"), "one");
            File.WriteAllText(Path.Combine(folder, "two.txt"), "two");
            string locked = WriteTaskFile(folder, "t1", "one.txt");
            WriteTaskFile(folder, "t2", "two.txt");
            var errors = new List<Exception>();
            var provider = new FileTaskProvider(new ProviderContainer(errors), new Dictionary<string, string> {{"path", folder}});
            var received = new List<string>();
            provider.NewTask += (sender, e) => received.Add(e.Task.TaskName);

            // FileShare.None makes the provider's read of this file fail with an IOException,
            // which goes to ProcessException while the scan still delivers t2.
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                provider.StartListen();
            Assert.Equal(new[] {"t2"}, received);
            Assert.IsAssignableFrom<IOException>(Assert.Single(errors));

            provider.StopListen();
            // While the folder is moved away, StartListen throws. After the folder is back, the
            // next start still reads t1 and does not send t2 again.
            Directory.Move(folder, folder + ".moved");
            Assert.Throws<DirectoryNotFoundException>(() => provider.StartListen());
            Directory.Move(folder + ".moved", folder);
            provider.StartListen();
            Assert.Equal(new[] {"t2", "t1"}, received);
            provider.StopListen();
        }

        [Fact]
        public void Recycling_DayIntervalRepeatsDaily_HourIntervalRepeatsWithinDay()
        {
            // Two days and five hours gives a trigger every two days; the leftover hours add no
            // repetition.
            ServiceRecyclingUtility.ApplyRecycling(TimeSpan.FromDays(2) + TimeSpan.FromHours(5), "svc", "/tmp/service.log");
            string task = File.ReadAllText(ServiceJobTests.RecyclingTaskFile);
            Assert.Contains("Trigger: daily every 2 day(s), starting", task);
            Assert.DoesNotContain("repeated", task);

            // Under a day, the trigger runs daily and repeats every five hours for twenty hours,
            // which is four whole intervals, since a fifth would reach 25 hours.
            ServiceRecyclingUtility.ApplyRecycling(TimeSpan.FromHours(5), "svc", "/tmp/service.log");
            task = File.ReadAllText(ServiceJobTests.RecyclingTaskFile);
            Assert.Contains("Trigger: daily every 1 day(s), starting", task);
            Assert.Contains("repeated every 05:00:00 for 20:00:00", task);
            // Only one trigger line remains, so applying again replaces the earlier trigger
            // instead of adding one.
            Assert.Single(task.Split('\n'), line => line.StartsWith("Trigger:"));

            Assert.Throws<InvalidOperationException>(() => ServiceRecyclingUtility.ApplyRecycling(TimeSpan.FromMinutes(30), "svc", "/tmp/service.log"));
        }

        private static string NewFolder()
        {
            // A unique parent keeps parallel or repeated runs from sharing files.
            string folder = Path.Combine(Path.GetTempPath(), "mprt-rules-" + Guid.NewGuid().ToString("N"), "spool");
            Directory.CreateDirectory(folder);
            PrintingTaskUtility.DocBasePath = folder;
            return folder;
        }

        /// <summary>
        /// Collects every exception the provider passes to ProcessException, so a test can check
        /// what failed during a scan.
        /// </summary>
        private class ProviderContainer : ITaskProviderContainer
        {
            private readonly List<Exception> m_errors;

            public ProviderContainer(List<Exception> errors)
            {
                m_errors = errors;
            }

            public void ProcessException(Exception ex)
            {
                m_errors.Add(ex);
            }
        }

        /// <summary>
        /// Writes a task file of (name, document) pairs of plain text documents.
        /// </summary>
        private static string WriteTaskFile(string folder, params string[] tasks)
        {
            var xml = "<PrintingTasks>";
            // Entries alternate name and document, so an odd count throws IndexOutOfRangeException
            // on the missing document.
            for (int i = 0; i < tasks.Length; i += 2)
                xml += string.Format("<PrintingTask name='{0}'><Document file='{1}' type='PlainText' /><PrintingSettings /></PrintingTask>", tasks[i], tasks[i + 1]);
            // A fresh GUID name keeps several task files in one folder apart.
            string path = Path.Combine(folder, Guid.NewGuid() + ".xml");
            File.WriteAllText(path, xml + "</PrintingTasks>");
            return path;
        }
    }
}
