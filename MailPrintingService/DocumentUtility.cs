/*
 * Builds an IDocument from a file on disk, picking the concrete document class from the
 * DocumentType value. HTML, RFC822 and plain-text types are read into memory as text first, while
 * image, PDF and OpenOffice types are given the path. Every failure during construction, including
 * an unknown type, is rethrown as InvalidOperationException wrapping the cause.
 */
using System;
using System.IO;
using PelriRia.ExchangeUtils.MailPrintingLib;
using PelriRia.ExchangeUtils.MailPrintingLib.Html;
using PelriRia.ExchangeUtils.MailPrintingLib.Images;
using PelriRia.ExchangeUtils.MailPrintingLib.Office.OpenOffice;
using PelriRia.ExchangeUtils.MailPrintingLib.PDF;

namespace PelriRia.ExchangeUtils.MailPrintingService
{
    /// <summary>
    /// Class contains utility methods for working with documents
    /// </summary>
    internal static class DocumentUtility
    {
        /// <summary>
        /// Creates Document object from file based on document type
        /// </summary>
        /// <param name="path">document file path</param>
        /// <param name="type">document type</param>
        /// <returns>Document</returns>
        public static IDocument DocumentFromFile(string path, DocumentType type)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path is null or empty");

            // A missing file is reported here, outside the try, so it is not wrapped as a creation
            // error.
            if(!File.Exists(path))
                throw new InvalidOperationException(string.Format("File {0} does not exist", path));
            
            IDocument doc;
            try
            {
                switch (type)
                {
                    case DocumentType.Image:
                        doc = new FreeImageDocument(path);
                        break;
                    case DocumentType.HTML:
                        // HTML is always laid out with the A4 portrait template, and the file's
                        // text is passed rather than its path.
                        doc = new HtmlDocument(File.ReadAllText(path), PrintTemplateType.A4Portrait);
                        break;
                    case DocumentType.RFC822:
                        doc = new RFC822Document(File.ReadAllText(path));
                        break;
                    case DocumentType.PDF:
                        doc = new PDFDocument(path);
                        break;
                    case DocumentType.OpenOfficeText:
                        doc = new OpenOfficeTextDocument(path);
                        break;
                    case DocumentType.OpenOfficeSpreadsheet:
                        doc = new OpenOfficeSpreadsheetDocument(path);
                        break;
                    case DocumentType.PlainText:
                        doc =  new SimpleTextDocument(File.ReadAllText(path));
                        break;
                    default:
                        // An unlisted type throws inside the try, so callers see it wrapped by the
                        // catch below rather than as ArgumentOutOfRangeException.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception exc)
            {
                // The original exception is kept as InnerException, and its message is appended to
                // the text.
                throw new InvalidOperationException(string.Format("Document creating error: {0}",exc.Message), exc);
            }

            return doc;
        }
    }
}
