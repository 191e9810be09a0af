using System.Collections.Generic;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Kinds of document a printing task can print; the names are those of task files.
    /// </summary>
    public enum DocumentType
    {
        HTML,
        Image,
        RFC822,
        PDF,
        OpenOfficeText,
        OpenOfficeSpreadsheet,
        PlainText
    }

    /// <summary>
    /// State of a printing task in the processor.
    /// </summary>
    public enum PrintingTaskStatus
    {
        Pending,
        Printed,
        Failed
    }

    /// <summary>
    /// Document to be printed.
    /// </summary>
    public interface IDocument
    {
        DocumentType DocumentType { get; }
    }

    /// <summary>
    /// Document with its printing settings; tasks built with the same Guid are equal.
    /// </summary>
    public interface IPrintingTask
    {
        string TaskName { get; }
        IDocument Document { get; }
        PrintingTaskStatus Status { get; set; }
        PrintingSettings PrintingSettings { get; set; }
        MailHeaders Headers { get; set; }
        Dictionary<string, string> AdditionalParameters { get; set; }
        /// <summary>
        /// Gives the task its settings; a container that is also an ILogger gets its messages.
        /// </summary>
        IPrintingTaskContainer Container { get; set; }
        void Print();
    }

    /// <summary>
    /// Host of printing tasks.
    /// </summary>
    public interface IPrintingTaskContainer
    {
        CommonTaskSettings CommonTaskSettings { get; }
        PrintingSettings DefaultPrintingSettings { get; }
        string CurrentPrinterName { get; }
    }

    /// <summary>
    /// Runs a task outside the processor's process.
    /// </summary>
    public interface IPrintingTaskSeparateProcessExecutor
    {
        void RunTask(IPrintingTask task);
    }

    /// <summary>
    /// Settings shared by all tasks of a host.
    /// </summary>
    public class CommonTaskSettings
    {
        /// <summary>
        /// Folder for the files a task makes before it prints them.
        /// </summary>
        public string TempFilesPath { get; set; }
        public string GhostLibPath { get; set; }
        /// <summary>
        /// Installation folder of OpenOffice or LibreOffice; empty means soffice from PATH.
        /// </summary>
        public string OpenOfficeBasePath { get; set; }
        public string PdfCidFontMapPath { get; set; }
    }
}
