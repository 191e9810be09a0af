/*
 * Element and attribute names used in printing task XML, covering the task, document, printing
 * settings, mail headers and additional parameters, plus name, file and type attributes.
 */
namespace PelriRia.ExchangeUtils.MailPrintingService
{
    internal static class XMLConsts
    {
        public const string TaskXmlElementName = "PrintingTask";
        public const string DocumentXmlElementName = "Document";
        public const string PrintingSettingsXmlElementName = "PrintingSettings";
        public const string HeadersXmlElementName = "MailHeaders";
        public const string AdditionalParamsXmlElementName = "AdditionalParameters";
        public const string NameXmlAttrName = "name";
        public const string FileXmlAttrName = "file";
        public const string TypeXmlAttrName = "type";
    }
}
