// Stand-in for the printing service application of the SharePoint farm (namespace
// PrintingServiceApplication), a server that commands printers: the client only records each
// request it gets in the ULS log, and ULS writes its lines to standard output.
using System;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace PrintingServiceApplication
{
    public enum PrintOrientation
    {
        Portrait,
        Landscape
    }

    /// <summary>
    /// Pages to print: ALL or ranges such as 1-3,5.
    /// </summary>
    public class PagesCollection
    {
        private static readonly Regex s_format = new Regex(@"^\s*(ALL|\d+(-\d+)?(\s*,\s*\d+(-\d+)?)*)\s*$", RegexOptions.IgnoreCase);
        private readonly string m_pages;

        private PagesCollection(string pages)
        {
            m_pages = pages;
        }

        public static PagesCollection Parse(string pages)
        {
            if (pages == null || !s_format.IsMatch(pages))
                throw new FormatException(string.Format("Invalid page range: '{0}'", pages));
            return new PagesCollection(pages.Trim());
        }

        public override string ToString()
        {
            return m_pages;
        }
    }

    public class PrintingOptions
    {
        public string PrinterName { get; set; }
        public int Copies { get; set; }
        public PagesCollection Pages { get; set; }
        public PrintOrientation Orientation { get; set; }
    }

    /// <summary>
    /// Sends print requests to the printing service application.
    /// </summary>
    public class PrintingServiceClient
    {
        public PrintingServiceClient(SPServiceContext serviceContext)
        {
            if (serviceContext == null)
                throw new ArgumentNullException("serviceContext");
        }

        public void PrintDocument(string url)
        {
            PrintDocument(url, new PrintingOptions());
        }

        public void PrintDocument(string url, PrintingOptions options)
        {
            ULS.Information(ULS.LogCategory.CoreServices,
                            string.Format("Print request: url={0}, printer={1}, copies={2}, pages={3}, orientation={4}",
                                          url, options.PrinterName, options.Copies, options.Pages, options.Orientation));
        }
    }

    /// <summary>
    /// SharePoint's unified log, written to standard output.
    /// </summary>
    public static class ULS
    {
        public enum LogCategory
        {
            CoreServices
        }

        public static void Information(LogCategory category, string message)
        {
            Write(category, "Information", message);
        }

        public static void High(LogCategory category, string message)
        {
            Write(category, "High", message);
        }

        public static void Error(LogCategory category, Exception exception)
        {
            Write(category, "Error", exception.ToString());
        }

        private static void Write(LogCategory category, string level, string message)
        {
            Console.WriteLine("ULS {0} {1}: {2}", category, level, message);
        }
    }
}
