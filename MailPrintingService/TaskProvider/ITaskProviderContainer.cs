/*
 * Lets a task provider pass exceptions back to the host that owns it.
 */
using System;

namespace PelriRia.ExchangeUtils.MailPrintingService.TaskProvider
{
    internal interface ITaskProviderContainer
    {
        void ProcessException(Exception ex);
    }
}
