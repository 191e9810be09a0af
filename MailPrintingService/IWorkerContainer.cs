/*
 * Describes what a Worker needs from its host: task providers to subscribe to and start, shared
 * task settings, logging, exception handling and the executor for separate-process printing.
 */
using System;
using System.Collections.Generic;
using PelriRia.ExchangeUtils.MailPrintingService.TaskProvider;
using PelriRia.ExchangeUtils.MailPrintingLib;

namespace PelriRia.ExchangeUtils.MailPrintingService
{
    internal interface IWorkerContainer
    {
        IEnumerable<TaskProviderBase> TaskProviders { get; }
        CommonTaskSettings CommonTaskSettings { get; }
        void ProcessException(Exception ex);
        void Log(string message, LogType logType, LogLevel logLevel);
        IPrintingTaskSeparateProcessExecutor SeparateProcessExecutor { get; }
    }
}
