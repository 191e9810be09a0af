/*
 * Lists the kinds of task provider; a file-based one is the only kind.
 */
namespace PelriRia.ExchangeUtils.MailPrintingService.Configuration
{
    internal enum TaskProviderType
    {
        FileTaskProvider
    }
}
