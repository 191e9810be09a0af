/*
 * Holds fixed company and product name strings shared by the service.
 */
namespace PelriRia.ExchangeUtils.MailPrintingService.Configuration
{
    internal static class Globals
    {
        public const string CompanyName = "PelriRia Ltd";
        public const string ProductName = "FenmeBex Printing Service";
    }
}
