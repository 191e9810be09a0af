/*
 * Turns the task's document into one HTML page, writes it to a uniquely named file in the shared
 * temporary folder, and hands that file to the base class, which has OpenOffice's Writer import
 * make a PDF and sends the PDF to lp. GetHtml picks the page by the document's runtime type: HTML
 * as given, plain text and text-only mail in a pre block, and images as an img tag pointing at the
 * file's URI. When the task has mail headers, a table of them is inserted right after the body
 * tag.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PelriRia.ExchangeUtils.MailPrintingLib.Images;

namespace PelriRia.ExchangeUtils.MailPrintingLib.Html
{
    /// <summary>
    /// Prints HTML, text, mail and image documents as one HTML page, with the task's mail headers
    /// above the document, through a PDF that OpenOffice makes of the page.
    /// </summary>
    public class HtmlPrintingTask : PrintingTaskBase
    {
        #region Fields
        private static readonly Regex s_bodyStart = new Regex("<body[^>]*>", RegexOptions.IgnoreCase);
        #endregion Fields

        public HtmlPrintingTask(string taskName, IDocument document, Guid guid) : base(taskName, document, guid)
        {
        }

        #region Methods
        public override void Print()
        {
            // A fresh Guid as the name keeps concurrent tasks from sharing a file; the PDF takes
            // the same base name, since ConvertToPdf names its output after the source.
            string htmlPath = Path.Combine(GetContainer().CommonTaskSettings.TempFilesPath, Guid.NewGuid() + ".html");
            File.WriteAllText(htmlPath, GetHtml(), Encoding.UTF8);
            try
            {
                // Writer's own HTML import keeps the whole page on the pages that are printed.
                PrintThroughPdf(htmlPath, "HTML (StarWriter)", "pdf:writer_pdf_Export");
            }
            finally
            {
                // Deleted even when conversion or printing throws; the PDF itself is deleted by
                // PrintThroughPdf.
                File.Delete(htmlPath);
            }
        }

        /// <summary>
        /// The page to print: the document as HTML with the mail headers at the top of its body.
        /// </summary>
        private string GetHtml()
        {
            string html;
            if (Document is HtmlDocument)
                html = ((HtmlDocument)Document).Html;
            else if (Document is SimpleTextDocument)
                html = TextPage(((SimpleTextDocument)Document).Text);
            else if (Document is RFC822Document)
            {
                var message = ((RFC822Document)Document).Message;
                // A mail with neither body prints as an empty pre block.
                html = message.HtmlBody ?? TextPage(message.TextBody ?? "");
            }
            else if (Document is FreeImageDocument)
                html = Page(string.Format("<img src=\"{0}\" />",
                                          WebUtility.HtmlEncode(new Uri(((FreeImageDocument)Document).FilePath).AbsoluteUri)));
            else
                throw new InvalidOperationException(string.Format("Unsupported DocumentType: {0}", Document.DocumentType));

            if (Headers == null)
                return html;
            var headers = new StringBuilder("<table>");
            AppendHeader(headers, "From", Headers.From);
            AppendHeader(headers, "To", Headers.To);
            AppendHeader(headers, "Subject", Headers.Subject);
            AppendHeader(headers, "Date", Headers.Date.ToString("G"));
            headers.Append("</table><hr />");

            var bodyStart = s_bodyStart.Match(html);
            // Insertion goes just past the first body tag found, e.g. a 16-character <body
            // class="x"> at index 40 gives 56; with no body tag the table goes before everything.
            int index = bodyStart.Success ? bodyStart.Index + bodyStart.Length : 0;
            return html.Insert(index, headers.ToString());
        }

        private static void AppendHeader(StringBuilder headers, string name, string value)
        {
            // Values are HTML-encoded, and a null value prints as an empty cell.
            headers.AppendFormat("<tr><td><b>{0}:</b></td><td>{1}</td></tr>", name, WebUtility.HtmlEncode(value ?? ""));
        }

        private static string TextPage(string text)
        {
            return Page("<pre>" + WebUtility.HtmlEncode(text) + "</pre>");
        }

        private static string Page(string body)
        {
            return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /></head><body>" + body + "</body></html>";
        }
        #endregion Methods
    }
}
