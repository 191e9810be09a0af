using System;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Describes the machine the service runs on.
    /// </summary>
    public static class OSInfo
    {
        /// <summary>
        /// One line with the OS, the runtime version, the bitness and the processor count.
        /// </summary>
        public static string GetFullInfoString()
        {
            return string.Format("OS: {0}, runtime: {1}, {2} bit, processors: {3}",
                                 Environment.OSVersion,
                                 Environment.Version,
                                 Environment.Is64BitProcess ? 64 : 32,
                                 Environment.ProcessorCount);
        }
    }
}
