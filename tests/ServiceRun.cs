using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A copy of the built service in a folder of its own, with its settings pointed at a task
    /// folder and a log folder there; printed jobs land in ~/PDF through the cups-pdf queue.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public const string ExeName = "PelriRia.ExchangeUtils.MailPrintingService.exe";
        private static readonly string s_pdfFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");

        public ServiceRun(params XAttribute[] settings)
        {
            Root = Path.Combine(Path.GetTempPath(), "mprt-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Bin = Path.Combine(Root, "bin");
            Spool = Directory.CreateDirectory(Path.Combine(Root, "spool")).FullName;
            Prefix = Path.GetFileName(Root) + "-";
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            string built = Path.GetFullPath(Path.Combine(baseDir, "../../../../MailPrintingService/bin",
                                                         Path.GetFileName(Path.GetDirectoryName(baseDir)), "net48"));
            Directory.CreateDirectory(Bin);
            foreach (var file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(Bin, Path.GetFileName(file)));

            string configPath = Path.Combine(Bin, ExeName + ".config");
            var config = XDocument.Load(configPath);
            var section = config.Root.Element("settings");
            section.SetAttributeValue("logPath", Path.Combine(Root, "log"));
            foreach (var setting in settings)
                section.SetAttributeValue(setting.Name, setting.Value == "" ? null : setting.Value);
            section.Descendants("TaskProvider").Single().SetAttributeValue("parameters", "path=" + Spool);
            config.Save(configPath);
        }

        public string Root { get; private set; }
        public string Bin { get; private set; }
        public string Spool { get; private set; }
        /// <summary>
        /// Starts the task names of this run, so its printed files are told apart.
        /// </summary>
        public string Prefix { get; private set; }

        public string Log
        {
            get
            {
                string path = Path.Combine(Root, "log", "service.log");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        /// <summary>
        /// Copies a test document into the task folder.
        /// </summary>
        public void AddDocument(string name, string content)
        {
            File.WriteAllText(Path.Combine(Spool, name), content);
        }

        /// <summary>
        /// Writes a task file of (name, document, type, settings attributes) tasks and returns its path.
        /// </summary>
        public string WriteTaskFile(params string[][] tasks)
        {
            var file = new XElement("PrintingTasks",
                                    tasks.Select(t => XElement.Parse(string.Format(
                                        "<PrintingTask name='{0}{1}'><Document file='{2}' type='{3}' /><PrintingSettings {4} />{5}</PrintingTask>",
                                        Prefix, t[0], t[1], t[2], t.Length > 3 ? t[3] : "", t.Length > 4 ? t[4] : ""))));
            string path = Path.Combine(Spool, Guid.NewGuid() + ".xml");
            file.Save(path);
            return path;
        }

        public int RunExe(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(Bin, ExeName), arguments))
                                                   {UseShellExecute = false}))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Start()
        {
            // Not through Run: the daemon it leaves would hold a redirected output open.
            using (var process = Process.Start(new ProcessStartInfo("mono-service", string.Format("-l:\"{0}\" -d:\"{1}\" {2}", Path.Combine(Root, "service.lock"), Bin, ExeName))
                                                   {UseShellExecute = false}))
                process.WaitForExit();
            WaitFor(() => Log.Contains("Create recycling task"), "the service's start");
            // mono-service handles SIGTERM only once OnStart has returned.
            string status = "/proc/" + File.ReadAllText(Path.Combine(Root, "service.lock")).Trim() + "/status";
            WaitFor(() => (Convert.ToUInt64(File.ReadAllLines(status).First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 0x4000) != 0,
                    "the service's SIGTERM handler");
        }

        public void Stop()
        {
            Run("kill", File.ReadAllText(Path.Combine(Root, "service.lock")).Trim());
            WaitFor(() => Log.Contains(" stopped ====="), "the service's stop");
        }

        /// <summary>
        /// Waits for the printed file of a task of this run and returns its path.
        /// </summary>
        public string WaitForPrinted(string taskName)
        {
            string file = null;
            WaitFor(() => (file = Directory.Exists(s_pdfFolder)
                                      ? Directory.GetFiles(s_pdfFolder, Prefix + taskName + "*.pdf").FirstOrDefault()
                                      : null) != null,
                    "the printed file of " + taskName);
            Thread.Sleep(500);
            return file;
        }

        /// <summary>
        /// Output of pdftotext, pdfinfo or pdfimages on a file.
        /// </summary>
        public static string Pdf(string tool, string file)
        {
            string arguments = tool == "pdftotext" ? "\"{0}\" -" : tool == "pdfimages" ? "-list \"{0}\"" : "\"{0}\"";
            return Run(tool, string.Format(arguments, file));
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(90);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Runs a program to its end and returns its output.
        /// </summary>
        public static string Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) {UseShellExecute = false, RedirectStandardOutput = true}))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            string lockFile = Path.Combine(Root, "service.lock");
            if (File.Exists(lockFile) && !Log.Contains(" stopped ====="))
                Run("kill", File.ReadAllText(lockFile).Trim());
            Directory.Delete(Root, true);
        }
    }
}
