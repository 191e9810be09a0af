using System;
using PelriRia.ExchangeUtils.MailPrintingLib;

namespace PelriRia.ExchangeUtils.MailPrintingService.TaskProvider
{
    /// <summary>
    /// Printing task event arguments provides task for declared event
    /// </summary>
    internal class PrintingTaskEventArgs : EventArgs
    {
        /// <summary>
        /// Printing task
        /// </summary>
        public IPrintingTask Task
        {
            get { return _task; }
            set { _task = value; }
        }

        /// <summary>
        /// Printing task
        /// </summary>
        private IPrintingTask _task;
    }
}
