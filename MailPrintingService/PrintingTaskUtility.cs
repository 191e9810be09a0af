using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using PelriRia.ExchangeUtils.MailPrintingLib;
using PelriRia.ExchangeUtils.MailPrintingLib.Html;
using PelriRia.ExchangeUtils.MailPrintingLib.Images;
using PelriRia.ExchangeUtils.MailPrintingLib.Office.OpenOffice;
using PelriRia.ExchangeUtils.MailPrintingLib.PDF;

namespace PelriRia.ExchangeUtils.MailPrintingService
{
    /// <summary>
    /// Contains utility methods for serializing and deserializing tasks from and to files
    /// </summary>
    internal static class PrintingTaskUtility
    {
        #region fields

        /// <summary>
        /// Path to the folder with documents
        /// </summary>
        public static string DocBasePath;

        // Map task to file
        private static readonly Dictionary<string, List<IPrintingTask>> s_tasksHash = new Dictionary<string, List<IPrintingTask>>();
        /// <summary>
        /// Together with s_tasksHash this forms a two-way map between task files and tasks;
        /// ReleaseTask and TasksFromXml must update both or the check in TasksFromXml throws.
        /// </summary>
        private static readonly Dictionary<IPrintingTask, string> s_taskFiles = new Dictionary<IPrintingTask, string>();
        /// <summary>
        /// Document file per task; an entry is removed only when its file is deleted.
        /// </summary>
        private static readonly Dictionary<IPrintingTask, string> s_docFiles = new Dictionary<IPrintingTask, string>();

        // Synchronization object for operations with file system
        private static readonly object s_fileLock = new object();
        /// <summary>
        /// These dictionaries are not thread safe, so callers are expected to hold this lock around
        /// calls into this class.
        /// </summary>
        public static object FileLock
        {
            get { return s_fileLock; }
        }

        // Inter thread signal for release file
        private static readonly AutoResetEvent s_unlockIdle = new AutoResetEvent(false);
        
        // MD5 computator for calculating task data hash
        private static readonly MD5 s_md5 = MD5.Create();
        #endregion

        #region methods
        
        /// <summary>
        /// Releases specified task properly. It will delete task's file if it is last task stored in file. It also release document resource if it can (IDisposabe)
        /// </summary>
        /// <param name="task">task to release</param>
        public static void ReleaseTask(IPrintingTask task)
        {
            if(task == null)
                throw new ArgumentNullException("task");
            
            // If task doesn't belong to any file -> exit
            if (!s_taskFiles.ContainsKey(task)) 
                return;

            // Get file name
            var fileName = s_taskFiles[task];

            // If such file doesn't exist -> exit
            if (!s_tasksHash.ContainsKey(fileName)) 
                return;

            // Remove task from the files hash
            if (s_tasksHash[fileName].Contains(task))
                s_tasksHash[fileName].Remove(task);

            // If file don't contains any tasks -> delete it
            if (s_tasksHash[fileName].Count == 0)
            {
                // The file is deleted only after the last task read from it is released, because
                // it still describes tasks that are pending.
                s_tasksHash.Remove(fileName);
                SafeDeleteFile(fileName);
            }            
            
            // The task is unmapped even when it was missing from the file's list, so a later
            // release returns early.
            s_taskFiles.Remove(task);

            // Releases document safely
            ReleaseDocument(task, true);
        }

        /// <summary>
        /// Gets file name where task stored
        /// </summary>
        /// <param name="task">task</param>
        /// <returns>task file name</returns>
        public static string GetTaskFileName(IPrintingTask task)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            if (!s_taskFiles.ContainsKey(task))
                throw new InvalidOperationException(string.Format("Unable to find task file for: '{0}'. Probably task already released.", task.TaskName));

            return s_taskFiles[task];
        }
        
        /// <summary>
        /// Deletes file, retrying every second up to 10 times while it is locked
        /// </summary>
        /// <param name="fileName">document file name</param>
        private static void SafeDeleteFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("fileName is null or empty");

            // Up to 11 attempts in total, because the check tries-- > 0 runs after the first
            // attempt; a file that stays locked is left in place without an error.
            var tries = 10;
            do
            {
                try
                {
                    if (!File.Exists(fileName))
                        break;
                    
                    File.Delete(fileName);
                }
                catch (IOException)
                {
                    // This event is never signalled, so in practice it acts as a one-second sleep
                    // between attempts.
                    s_unlockIdle.WaitOne(TimeSpan.FromSeconds(1), true);
                    continue;
                }
                // Reached after a successful delete; any error other than IOException, such as
                // access denied, is thrown to the caller.
                break;
            } while(tries-- > 0);            
        }
        
        /// <summary>
        /// Disposes docuemnt if it it IDisposable and deletes associated with task document files if it indicated
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="deleteFile">should delete associated document file</param>
        private static void ReleaseDocument(IPrintingTask task, bool deleteFile)
        {
            // Disposes document
            var disposable = task.Document as IDisposable;
            if (disposable != null)
                disposable.Dispose();

            // Deletes document file
            if (deleteFile && s_docFiles.ContainsKey(task) && File.Exists(s_docFiles[task]))
            {
                // If the delete gives up, the entry is still removed, so the file is not tried
                // again.
                SafeDeleteFile(s_docFiles[task]);
                s_docFiles.Remove(task);
            }
        }

        /// <summary>
        /// Reads serialized task from the XmlReader and returns recovered task.
        /// </summary>
        /// <remarks>Corresponding XmlReader node must be Element with name PrintingTask</remarks>
        /// <param name="xr">XmlReader</param>
        /// <returns>recovered task</returns>
        public static IPrintingTask TaskFromXml(XmlReader xr)
        {
            if(xr == null)
                throw new ArgumentNullException("xr");

            if(xr.NodeType != XmlNodeType.Element)
                throw new InvalidOperationException("Parsing XML failed: node is not element");
            
            if(!xr.IsStartElement())
                throw new InvalidOperationException("Parsing XML failed: current element is not starting");

            IDocument doc = null;
            PrintingSettings settings = null;
            MailHeaders headers = null;
            var addParameters = new Dictionary<string, string>();
            
            string docFile = null;
            var docType = DocumentType.HTML;
            var taskName = xr.GetAttribute(XMLConsts.NameXmlAttrName);
            if(String.IsNullOrEmpty(taskName))
                throw new InvalidOperationException("Parsing XML failed: attribute name does not exist");

            // Reads until this task's end tag, so the reader is left on </PrintingTask> for the
            // ReadToNextSibling call in TasksFromXml.
            while (xr.Read() && (xr.NodeType != XmlNodeType.EndElement || xr.Name != XMLConsts.TaskXmlElementName))
            {
                if(xr.NodeType != XmlNodeType.Element)
                    continue;

                #region Document

                if (xr.Name.Equals(XMLConsts.DocumentXmlElementName))
                {
                    docFile = xr.GetAttribute(XMLConsts.FileXmlAttrName);
                    if(String.IsNullOrEmpty(docFile))
                        throw new InvalidOperationException("Parsing XML failed: file attribute does not exist");

                    // With a base path set, the name is relative to it and has to resolve inside
                    // it, so values such as ..\ cannot reach other files.
                    if (!String.IsNullOrEmpty(DocBasePath))
                    {
                        docFile = Path.Combine(DocBasePath, docFile);
                        if (!IsInsideFolder(DocBasePath, docFile))
                            throw new InvalidOperationException("Parsing XML failed: file attribute points outside of the documents folder");
                    }

                    var stype = xr.GetAttribute(XMLConsts.TypeXmlAttrName);
                    if(String.IsNullOrEmpty(stype))
                        throw new InvalidOperationException("Parsing XML failed: type attribute does not exist");
                    // Enum.Parse is case sensitive and throws on unknown names; numeric strings
                    // are also accepted.
                    docType = (DocumentType)Enum.Parse(typeof(DocumentType), stype);

                    // This loads the document at once, so a task that later turns out to be a
                    // duplicate still loads its document and must release it.
                    doc = DocumentUtility.DocumentFromFile(docFile, docType);
                }

                #endregion

                #region PrintingSettings
                if (xr.Name.Equals(XMLConsts.PrintingSettingsXmlElementName))
                    settings = PrintingSettings.FromXml(xr);
                #endregion

                #region MailHeaders
                if (xr.Name.Equals(XMLConsts.HeadersXmlElementName))
                    headers = MailHeaders.FromXml(xr);
                #endregion
                
                #region AdditionalParameters
                // ReadToDescendant returns false for an empty element, so no parameters are added
                // in that case.
                if (xr.Name.Equals(XMLConsts.AdditionalParamsXmlElementName) && xr.ReadToDescendant("AddParameter"))
                {
                    do
                    {
                        var name = xr.GetAttribute("name");
                        var value = xr.GetAttribute("value");

                        // A duplicate parameter name makes Add throw, and parameters with no name
                        // are skipped.
                        if (!String.IsNullOrEmpty(name))
                            addParameters.Add(name, value);

                    } while (xr.ReadToNextSibling("AddParameter"));
                }
                #endregion
            }

            // Check for data invariants
            if(doc == null)
                throw new InvalidOperationException("Parsing XML failed: document element not found");

            if(settings == null)
                throw new InvalidOperationException("Parsing XML failed: PrintingSettings element not found");
            
            // Compute GUID
            var guid = GetGuidForTaskData(docFile, docType, settings, headers);

            // Create task depends on document type
            IPrintingTask task;
            // Switches on the document's own type, which matches docType because DocumentFromFile
            // builds the document from it.
            switch (doc.DocumentType)
            {
                case DocumentType.Image:
                case DocumentType.HTML:
                case DocumentType.RFC822:
                case DocumentType.PlainText:
                    task = new HtmlPrintingTask(taskName, doc, guid);
                    break;
                case DocumentType.PDF:
                    task = new PDFPrintingTask(taskName, (PDFDocument)doc, guid);
                    break;
                case DocumentType.OpenOfficeText:
                case DocumentType.OpenOfficeSpreadsheet:
                    task = new OpenOfficePrintingTask(taskName, (OpenOfficeDocumentBase) doc, guid);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(String.Format("Unsupported DocumentType: {0}", doc.DocumentType));
            }

            task.PrintingSettings = settings;
            task.Headers = headers;
            task.AdditionalParameters = addParameters;

            // Store document file in hash
            s_docFiles[task] = docFile;
            
            return task;
        }

        /// <summary>
        /// Reads serialized tasks from the specified print task file.
        /// </summary>
        /// <remarks>Every task in file must be placed in root task list node - PrintingTasks</remarks>
        /// <param name="path">file path</param>
        /// <returns>list of recovered tasks</returns>
        public static IList<IPrintingTask> TasksFromXml(string path)
        {
            if(string.IsNullOrEmpty(path))
                throw new ArgumentException("path is null or empty");

            if(!File.Exists(path))
                throw new InvalidOperationException(string.Format("File {0} does not exist", path));
            
            var tasks = new List<IPrintingTask>();
            
            // The list is created before parsing starts, so a file that fails to parse still
            // leaves an empty entry here.
            if(!s_tasksHash.ContainsKey(path))
                s_tasksHash[path] = new List<IPrintingTask>();

            using (var sr = new StreamReader(path))
                using (var xr = XmlReader.Create(sr))
                try
                {
                    // If no PrintingTask element exists, TaskFromXml throws because the reader is
                    // not on an element.
                    xr.ReadToFollowing(XMLConsts.TaskXmlElementName);

                    do
                    {
                        var task = TaskFromXml(xr);
                        // This relies on tasks comparing equal by content, for example by their
                        // Guid, so that re-reading the same file finds the tasks already tracked.
                        if (!s_taskFiles.ContainsKey(task) && !s_tasksHash[path].Contains(task))
                        {
                            s_taskFiles.Add(task, path);
                            s_tasksHash[path].Add(task);
                            tasks.Add(task);
                        }
                        else if (s_taskFiles.ContainsKey(task) && s_tasksHash[path].Contains(task))
                        {
                            // Releases document safely
                            ReleaseDocument(task, false);
                        }
                        else
                        {
                            // A task known for a different file, or only half registered, means
                            // the two maps disagree, so processing stops.
                            throw new InvalidOperationException("Task file and task hash does not synchronized");
                        }

                    } while (xr.ReadToNextSibling(XMLConsts.TaskXmlElementName));
                }
                catch
                {
                    // Tasks registered before a later one failed are unregistered again, so the
                    // next read of the file returns them instead of treating them as known.
                    foreach (var registered in tasks)
                    {
                        s_taskFiles.Remove(registered);
                        s_tasksHash[path].Remove(registered);
                        ReleaseDocument(registered, false);
                    }
                    throw;
                }

            return tasks;
        }

        /// <summary>
        /// Checks whether the path resolves to a location inside the specified folder
        /// </summary>
        /// <param name="folder">base folder</param>
        /// <param name="path">path to check</param>
        /// <returns>true if path lies inside folder</returns>
        private static bool IsInsideFolder(string folder, string path)
        {
            // Both paths are made absolute and the base gets a trailing separator, so that
            // C:\docs2 does not count as inside C:\docs.
            var baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;

            // The comparison ignores case because Windows paths ignore case.
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Computes MD5 hash for specified data and transform it into GUID
        /// </summary>
        /// <param name="docFile">document file path</param>
        /// <param name="docType">type</param>
        /// <param name="settings">print settings</param>
        /// <param name="headers">mail headers</param>
        /// <returns>GUID built from the hash</returns>
        private static Guid GetGuidForTaskData(string docFile, DocumentType docType, PrintingSettings settings, MailHeaders headers)
        {
            if(string.IsNullOrEmpty(docFile))
                throw new ArgumentException("docFile is null or empty");

            if(settings == null)
                throw new ArgumentNullException("settings");
            
            // Fields are joined without separators, so two different combinations that give the
            // same string produce the same Guid.
            var sb = new StringBuilder();
            sb.Append(docFile);
            sb.Append(docType.ToString());
            sb.Append(settings.ToString());

            if (headers != null)
            {
                sb.Append(!String.IsNullOrEmpty(headers.From) ? headers.From : "");
                sb.Append(!String.IsNullOrEmpty(headers.To)   ? headers.To   : "");
                sb.Append(!String.IsNullOrEmpty(headers.Subject) ? headers.Subject : "");
                // The "G" format follows the current culture, so the same date can hash
                // differently under another culture setting.
                sb.Append(headers.Date.ToString("G"));
            }

            // The MD5 digest is 16 bytes, exactly the length the Guid constructor requires. One
            // shared MD5 instance is not safe for concurrent use.
            return new Guid(s_md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }
        #endregion
    }
}
