using System;
using System.IO;
using PelriRia.ExchangeUtils.MailPrintingLib.Office.Base;

namespace PelriRia.ExchangeUtils.MailPrintingLib.Office.OpenOffice
{
    /// <summary>
    /// Prints an OpenOffice document through a PDF that OpenOffice makes of it.
    /// </summary>
    public class OpenOfficePrintingTask : PrintingTaskBase
    {
        public OpenOfficePrintingTask(string taskName, OpenOfficeDocumentBase document, Guid guid) : base(taskName, document, guid)
        {
        }

        public override void Print()
        {
            var document = (OpenOfficeDocumentBase)Document;
            string pdfPath = OpenOfficeHost.Current.ConvertToPdf(GetContainer().CommonTaskSettings, document.FilePath, null, "pdf");
            try
            {
                PrintFile(pdfPath);
            }
            finally
            {
                File.Delete(pdfPath);
            }
        }
    }
}
