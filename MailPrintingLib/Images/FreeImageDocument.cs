namespace PelriRia.ExchangeUtils.MailPrintingLib.Images
{
    /// <summary>
    /// Image file, printed as a page that shows it.
    /// </summary>
    public class FreeImageDocument : FileDocument
    {
        public FreeImageDocument(string filePath) : base(filePath)
        {
        }

        public override DocumentType DocumentType
        {
            get { return DocumentType.Image; }
        }
    }
}
