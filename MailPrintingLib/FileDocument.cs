/*
 * Checks at construction that the file exists, and keeps its full path for printing, so every
 * later use works on an absolute path. Subclasses only supply the DocumentType.
 */
using System;
using System.IO;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Document that is printed from its file.
    /// </summary>
    public abstract class FileDocument : IDocument
    {
        protected FileDocument(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("filePath is null or empty");
            if (!File.Exists(filePath))
                throw new FileNotFoundException(string.Format("File {0} does not exist", filePath), filePath);
            // This resolves against the current directory at construction time, so a relative path
            // that is later used from elsewhere still names the same file.
            FilePath = Path.GetFullPath(filePath);
        }

        public string FilePath { get; private set; }

        public abstract DocumentType DocumentType { get; }
    }
}
