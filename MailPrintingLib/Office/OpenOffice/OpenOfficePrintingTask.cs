using System;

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
            PrintThroughPdf(((OpenOfficeDocumentBase)Document).FilePath, null, "pdf");
        }
    }
}
