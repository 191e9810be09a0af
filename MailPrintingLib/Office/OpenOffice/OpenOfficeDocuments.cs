/*
 * Defines two OpenOffice document kinds, text and spreadsheet, on a shared abstract base that adds
 * nothing to FileDocument. Each reports only its fixed DocumentType.
 */
namespace PelriRia.ExchangeUtils.MailPrintingLib.Office.OpenOffice
{
    /// <summary>
    /// OpenOffice document file.
    /// </summary>
    public abstract class OpenOfficeDocumentBase : FileDocument
    {
        /// <summary>
        /// The path goes straight to FileDocument, so a null, empty or absent path throws there,
        /// before any subclass code runs.
        /// </summary>
        protected OpenOfficeDocumentBase(string filePath) : base(filePath)
        {
        }
    }

    public class OpenOfficeTextDocument : OpenOfficeDocumentBase
    {
        public OpenOfficeTextDocument(string filePath) : base(filePath)
        {
        }

        public override DocumentType DocumentType
        {
            // This value is fixed for every instance, whatever the file's extension or content.
            get { return DocumentType.OpenOfficeText; }
        }
    }

    public class OpenOfficeSpreadsheetDocument : OpenOfficeDocumentBase
    {
        public OpenOfficeSpreadsheetDocument(string filePath) : base(filePath)
        {
        }

        public override DocumentType DocumentType
        {
            get { return DocumentType.OpenOfficeSpreadsheet; }
        }
    }
}
