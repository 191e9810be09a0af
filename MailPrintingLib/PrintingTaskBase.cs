/*
 * Holds what every printing task shares: the document, its settings and a container that supplies
 * common settings, defaults and the current printer. Subclasses implement Print and reach the
 * printer through PrintFile, which builds an lp command line, or through PrintThroughPdf, which
 * first has OpenOfficeHost convert the file and deletes the PDF afterwards. ProcessRunner runs
 * both lp and soffice, reading both output streams and turning a non-zero exit code into an
 * exception. A Container must be set before printing, since settings and the printer name come
 * from it; log messages are dropped unless the container is also an ILogger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using PelriRia.ExchangeUtils.MailPrintingLib.Office.Base;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Printing task that sends its output to CUPS through lp; tasks compare equal by the Guid they
    /// are built with.
    /// </summary>
    public abstract class PrintingTaskBase : IPrintingTask
    {
        #region Fields
        private readonly Guid m_guid;
        #endregion Fields

        #region Constructor
        protected PrintingTaskBase(string taskName, IDocument document, Guid guid)
        {
            if (string.IsNullOrEmpty(taskName))
                throw new ArgumentException("taskName is null or empty");
            if (document == null)
                throw new ArgumentNullException("document");

            TaskName = taskName;
            Document = document;
            m_guid = guid;
            AdditionalParameters = new Dictionary<string, string>();
        }
        #endregion Constructor

        #region Properties
        public string TaskName { get; private set; }
        public IDocument Document { get; private set; }
        public PrintingTaskStatus Status { get; set; }
        public PrintingSettings PrintingSettings { get; set; }
        public MailHeaders Headers { get; set; }
        public Dictionary<string, string> AdditionalParameters { get; set; }
        public IPrintingTaskContainer Container { get; set; }

        /// <summary>
        /// The task's settings, else the container's defaults.
        /// </summary>
        protected PrintingSettings EffectiveSettings
        {
            // Throws through GetContainer when the task has no settings of its own and no
            // container.
            get { return PrintingSettings ?? GetContainer().DefaultPrintingSettings; }
        }
        #endregion Properties

        #region Methods
        public abstract void Print();

        protected IPrintingTaskContainer GetContainer()
        {
            if (Container == null)
                throw new InvalidOperationException(string.Format("Task {0} has no container", TaskName));
            return Container;
        }

        protected void Log(string message, LogType logType, LogLevel logLevel)
        {
            // A container that is not an ILogger, or no container at all, drops the message
            // silently.
            var logger = Container as ILogger;
            if (logger != null)
                logger.Log(message, logType, logLevel);
        }

        /// <summary>
        /// Prints a PDF or other file CUPS takes on the task's printer, else the container's
        /// current printer, else the default destination.
        /// </summary>
        protected void PrintFile(string filePath)
        {
            var settings = EffectiveSettings;
            // An empty PrinterName in the task's settings counts as unset; with no name from
            // either source, -d is left out and lp prints to its default destination.
            var printerName = !string.IsNullOrEmpty(settings.PrinterName) ? settings.PrinterName : GetContainer().CurrentPrinterName;

            var arguments = new StringBuilder();
            if (!string.IsNullOrEmpty(printerName))
                arguments.AppendFormat("-d {0} ", Quote(printerName));
            arguments.AppendFormat("-n {0} ", settings.Copies);
            // A null page range or one covering all pages adds no option; otherwise the range's
            // string form goes into page-ranges unquoted.
            if (settings.Pages != null && !settings.Pages.IsAll)
                arguments.AppendFormat("-o page-ranges={0} ", settings.Pages);
            if (settings.Orientation == PrintingSettings.PrintOrientation.Landscape)
                arguments.Append("-o landscape ");
            // The -- ends lp's options, so a file path starting with a dash is still read as a
            // file; the job title is the task name.
            arguments.AppendFormat("-t {0} -- {1}", Quote(TaskName), Quote(filePath));

            // A non-zero exit of lp throws from ProcessRunner, so the log line below is only
            // written on success, at Verbose level.
            string output = ProcessRunner.Run("lp", arguments.ToString());
            Log(string.Format("{0:G} Task {1}: {2}", DateTime.Now, TaskName, output.Trim()), LogType.Info, LogLevel.Verbose);
        }

        /// <summary>
        /// Prints the PDF that OpenOffice makes of a file; see OpenOfficeHost.ConvertToPdf.
        /// </summary>
        protected void PrintThroughPdf(string sourcePath, string inputFilter, string convertTo)
        {
            // Conversion happens before the try, so a failed conversion leaves no PDF to delete.
            string pdfPath = OpenOfficeHost.Current.ConvertToPdf(GetContainer().CommonTaskSettings, sourcePath, inputFilter, convertTo);
            try
            {
                PrintFile(pdfPath);
            }
            finally
            {
                // The PDF is removed whether lp succeeded or threw.
                File.Delete(pdfPath);
            }
        }

        internal static string Quote(string argument)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again; e.g. the text a"b becomes "a\"b".
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public override bool Equals(object obj)
        {
            var other = obj as PrintingTaskBase;
            // Any object that is not a PrintingTaskBase, including null, is unequal.
            return other != null && other.m_guid == m_guid;
        }

        public override int GetHashCode()
        {
            return m_guid.GetHashCode();
        }
        #endregion Methods
    }

    /// <summary>
    /// Runs a program to its end and gives its output; a non-zero exit code is an exception with
    /// the program's message.
    /// </summary>
    internal static class ProcessRunner
    {
        public static string Run(string fileName, string arguments)
        {
            return Run(fileName, arguments, null);
        }

        /// <summary>
        /// started, when given, gets the process as soon as it runs.
        /// </summary>
        public static string Run(string fileName, string arguments, Action<Process> started)
        {
            using (var process = new Process
                                     {
                                         StartInfo =
                                             {
                                                 FileName = fileName,
                                                 Arguments = arguments,
                                                 UseShellExecute = false,
                                                 RedirectStandardOutput = true,
                                                 RedirectStandardError = true,
                                                 CreateNoWindow = true
                                             }
                                     })
            {
                process.Start();
                // The callback runs before any output is read, so OpenOfficeHost can record the
                // process and kill it while this call is still blocked reading.
                if (started != null)
                    started(process);
                // Standard error is read on another thread, so neither pipe can fill up and stall
                // the program.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // On failure the message puts standard error before standard output, trimmed.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(string.Format("{0} failed with exit code {1}: {2}",
                                                                      fileName, process.ExitCode, (error.Result + output).Trim()));
                // On success the two streams are joined with standard output first.
                return output + error.Result;
            }
        }
    }
}
