using System;
using System.Diagnostics;
using System.IO;

namespace PelriRia.ExchangeUtils.MailPrintingLib.Office.Base
{
    /// <summary>
    /// Makes PDF files through OpenOffice or LibreOffice, run headless as soffice.
    /// </summary>
    public class OpenOfficeHost
    {
        #region Fields
        private const string OfficeProcessName = "soffice";
        private static readonly OpenOfficeHost s_current = new OpenOfficeHost();
        private readonly object m_sync = new object();
        private Process m_process;
        #endregion Fields

        #region Properties
        public static OpenOfficeHost Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// True while an soffice process that this host started is running.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (m_sync)
                    return m_process != null && !HasExited(m_process);
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Converts the file into a PDF in the settings' temporary folder and returns its path.
        /// </summary>
        /// <param name="settings">settings with the temporary folder and the office folder</param>
        /// <param name="sourcePath">file to convert</param>
        /// <param name="inputFilter">import filter, or null for the one that fits the file</param>
        /// <param name="convertTo">soffice's --convert-to value</param>
        internal string ConvertToPdf(CommonTaskSettings settings, string sourcePath, string inputFilter, string convertTo)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentException("sourcePath is null or empty");

            string outDir = Path.GetFullPath(settings.TempFilesPath);
            string pdfPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(sourcePath) + ".pdf");
            string office = string.IsNullOrEmpty(settings.OpenOfficeBasePath)
                                ? OfficeProcessName
                                : Path.Combine(settings.OpenOfficeBasePath, "program", OfficeProcessName);
            // A profile of its own keeps the conversion apart from any office the user has open.
            string profile = new Uri(Path.Combine(outDir, "office-profile")).AbsoluteUri;
            string arguments = string.Format("-env:UserInstallation={0} --headless --norestore {1}--convert-to {2} --outdir {3} {4}",
                                             PrintingTaskBase.Quote(profile),
                                             inputFilter == null ? "" : string.Format("--infilter={0} ", PrintingTaskBase.Quote(inputFilter)),
                                             PrintingTaskBase.Quote(convertTo),
                                             PrintingTaskBase.Quote(outDir),
                                             PrintingTaskBase.Quote(Path.GetFullPath(sourcePath)));
            if (File.Exists(pdfPath))
                File.Delete(pdfPath);
            string output;
            try
            {
                output = ProcessRunner.Run(office, arguments, process => { lock (m_sync) m_process = process; });
            }
            finally
            {
                lock (m_sync)
                    m_process = null;
            }
            if (!File.Exists(pdfPath))
                throw new InvalidOperationException(string.Format("Unable to convert {0} to PDF: {1}", sourcePath, output.Trim()));
            return pdfPath;
        }

        /// <summary>
        /// Ends the soffice process this host started; true when none is left running.
        /// </summary>
        public bool TryToDisconnect()
        {
            lock (m_sync)
            {
                if (m_process == null || HasExited(m_process))
                    return true;
                try
                {
                    m_process.Kill();
                    return m_process.WaitForExit(5000);
                }
                catch (Exception)
                {
                    return HasExited(m_process);
                }
            }
        }

        /// <summary>
        /// Ends every soffice process of the machine.
        /// </summary>
        public static void KillAllOOInstances()
        {
            foreach (var name in new[] {OfficeProcessName, OfficeProcessName + ".bin"})
                foreach (var process in Process.GetProcessesByName(name))
                    using (process)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                            // The process may have ended meanwhile.
                        }
                    }
        }

        private static bool HasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
        #endregion Methods
    }
}
