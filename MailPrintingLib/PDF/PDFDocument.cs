/*
 * Pairs a PDF document with a task that prints the file unchanged. The task hands the document's
 * full path to PrintFile of PrintingTaskBase, with no conversion step.
 */
using System;

namespace PelriRia.ExchangeUtils.MailPrintingLib.PDF
{
    /// <summary>
    /// PDF file.
    /// </summary>
    public class PDFDocument : FileDocument
    {
        public PDFDocument(string filePath) : base(filePath)
        {
        }

        public override DocumentType DocumentType
        {
            get { return DocumentType.PDF; }
        }
    }

    /// <summary>
    /// Prints a PDF file as it is.
    /// </summary>
    public class PDFPrintingTask : PrintingTaskBase
    {
        public PDFPrintingTask(string taskName, PDFDocument document, Guid guid) : base(taskName, document, guid)
        {
        }

        public override void Print()
        {
            // The constructor accepts only a PDFDocument, and this cast relies on that.
            PrintFile(((PDFDocument)Document).FilePath);
        }
    }
}
