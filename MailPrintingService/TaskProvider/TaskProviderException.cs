/*
 * Exception type for task provider errors, carrying a message and optionally the exception that
 * caused it.
 */
using System;

namespace PelriRia.ExchangeUtils.MailPrintingService.TaskProvider
{
    /// <summary>
    /// Exception class for task provider implementation
    /// </summary>
    internal class TaskProviderException : Exception
    {
        public TaskProviderException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException.
        /// </summary>
        public TaskProviderException(string message, Exception innerException) : base(message, innerException)
        {
            
        }
    }
}
