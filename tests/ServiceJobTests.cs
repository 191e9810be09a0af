/*
 * Runs end-to-end tests of the mail printing service through the ServiceRun helper. The helper
 * writes documents and task files into a spool folder, starts and stops the service or runs the
 * exe once, and waits for each task's printed PDF. The output is checked with pdftotext, pdfinfo
 * and pdfimages, and office inputs are made with soffice. The tests cover task files present at
 * start or dropped later, command-line exit codes, printing in a child process, every document
 * type, the recycling task registered with Task Scheduler, and the .recycler pause.
 */
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using PelriRia.ExchangeUtils.MailPrintingService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The mail printing service's jobs, run through the built exe as its users start it.
    /// </summary>
    public class ServiceJobTests
    {
        /// <summary>
        /// The heading text is what the asserts look for in the printed PDF.
        /// </summary>
        private const string Html = "<html><body><h1>Quarterly Heading</h1><p>HTML paragraph alpha.</p></body></html>";

        [Fact]
        public void Service_PrintsTaskFilesAtStartAndDroppedLater_AndStopsOnSigterm()
        {
            using (var run = new ServiceRun())
            {
                run.AddDocument("doc.html", Html);
                run.AddDocument("doc.txt", "Plain text line one");
                // Each array is one task: name, document file, document type, then optionally
                // attribute text and child XML, as the headers task further down uses.
                string htmlTask = run.WriteTaskFile(new[] {"html", "doc.html", "HTML"});
                // This names a file that was never added, so the task must fail and its task file
                // must stay.
                string badTask = run.WriteTaskFile(new[] {"bad", "missing.txt", "PlainText"});
                run.Start();

                Assert.Contains("Quarterly Heading", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("html")));
                // This file is written after Start to show that a task file dropped while the
                // service runs is picked up.
                string textTask = run.WriteTaskFile(new[] {"text", "doc.txt", "PlainText"});
                Assert.Contains("Plain text line one", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("text")));
                // The task file may be released after its PDF appears, so the test waits until it
                // is gone.
                ServiceRun.WaitFor(() => !File.Exists(textTask), "the released task file");

                // Printed tasks leave neither their task file nor their document behind.
                Assert.False(File.Exists(htmlTask) || File.Exists(Path.Combine(run.Spool, "doc.html")) || File.Exists(Path.Combine(run.Spool, "doc.txt")));
                Assert.True(File.Exists(badTask));
                Assert.Contains("missing.txt does not exist", run.Log);
                // The log shows each task's name with run.Prefix in front of it.
                Assert.Contains(string.Format("Task {0}html released.", run.Prefix), run.Log);
                Assert.Contains(string.Format("Task {0}text released.", run.Prefix), run.Log);
                run.Stop();
            }
        }

        [Fact]
        public void CommandLine_PrintsGoodTaskFile_AndExitsWithTwoOnBadOne()
        {
            using (var run = new ServiceRun())
            {
                run.AddDocument("doc.txt", "Command line text");
                string good = run.WriteTaskFile(new[] {"cl", "doc.txt", "PlainText"});
                // Word is not a type this exe prints, so the run exits with 2 and the log quotes
                // the type.
                string bad = run.WriteTaskFile(new[] {"unknown", "doc.txt", "Word"});

                // The path is quoted so that a space in the temp folder stays inside one argument.
                Assert.Equal(0, run.RunExe('"' + good + '"'));
                Assert.Contains("Command line text", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("cl")));
                Assert.Equal(2, run.RunExe('"' + bad + '"'));
                Assert.Contains("'Word'", run.Log);
            }
        }

        [Fact]
        public void SeparateProcess_PrintsTaskInChildProcessOfExe()
        {
            // taskInSeparateProcess set to true makes the task print in a child process, whose
            // start and end the log reports.
            using (var run = new ServiceRun(new XAttribute("taskInSeparateProcess", "true")))
            {
                run.AddDocument("doc.txt", "Child process text");
                run.WriteTaskFile(new[] {"child", "doc.txt", "PlainText"});
                run.Start();

                Assert.Contains("Child process text", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("child")));
                // Waiting for the release gives the log time to hold the child's start and end
                // lines checked below.
                ServiceRun.WaitFor(() => run.Log.Contains("released."), "the task's release");
                Assert.Contains("Task process started. PID:", run.Log);
                Assert.Contains("Task process ended.", run.Log);
                run.Stop();
            }
        }

        /// <summary>
        /// Every document type of a task file, with mail headers above an HTML-printed document and
        /// the task's copies, pages and orientation reaching the printer.
        /// </summary>
        [Fact]
        public void EveryDocumentType_Prints()
        {
            using (var run = new ServiceRun())
            {
                run.AddDocument("doc.html", Html);
                run.AddDocument("doc.txt", "Plain <text> & more");
                run.AddDocument("mail.eml", "From: a@example.com\r\nTo: b@example.com\r\nSubject: S\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>Mail body bravo</p>\r\n");
                // A PDF of two pages, made by printing an HTML task.
                run.AddDocument("pages.html", "<p>Page one alpha</p><p style='page-break-before: always'>Page two beta</p>");
                // Printing this two-page HTML first gives a real PDF, which serves as both the PDF
                // task's input and the image source.
                Assert.Equal(0, run.RunExe("\"" + run.WriteTaskFile(new[] {"pre", "pages.html", "HTML"}) + "\""));
                File.Copy(run.WaitForPrinted("pre"), Path.Combine(run.Spool, "doc.pdf"));
                // Each pair is a source extension and a target format: the text file becomes odt
                // and the csv becomes ods.
                foreach (var office in new[] {"txt odt", "csv ods"}.Select(o => o.Split(' ')))
                {
                    run.AddDocument("office." + office[0], "Office cell " + office[1]);
                    ServiceRun.Run("soffice", string.Format("--headless --convert-to {0} --outdir \"{1}\" \"{1}/office.{2}\"", office[1], run.Spool, office[0]));
                }
                string pngBase = Path.Combine(run.Spool, "image");
                // This renders the first page of that PDF at 20 dpi into image.png; -singlefile
                // keeps only that page and leaves no page-number suffix.
                ServiceRun.Run("pdftoppm", string.Format("-png -r 20 -singlefile \"{0}\" \"{1}\"", Path.Combine(run.Spool, "doc.pdf"), pngBase));

                // The headers passed in the task should print above the HTML body, which is
                // checked below by where Greetings falls.
                string headers = "<MailHeaders from='alice@example.com' to='bob@example.com' subject='Greetings' date='2026-12-14T10:00:00' />";
                // The pdf task asks for two copies of page 2, so page two's text should appear
                // twice and page one's not at all.
                string taskFile = run.WriteTaskFile(new[] {"html", "doc.html", "HTML", "", headers},
                                                    new[] {"text", "doc.txt", "PlainText"},
                                                    new[] {"mail", "mail.eml", "RFC822", "orientation='Landscape'"},
                                                    new[] {"image", "image.png", "Image"},
                                                    new[] {"pdf", "doc.pdf", "PDF", "copies='2' pages='2'"},
                                                    new[] {"odt", "office.odt", "OpenOfficeText"},
                                                    new[] {"ods", "office.ods", "OpenOfficeSpreadsheet"});
                Assert.Equal(0, run.RunExe('"' + taskFile + '"'));

                string html = ServiceRun.Pdf("pdftotext", run.WaitForPrinted("html"));
                Assert.True(html.IndexOf("Greetings") >= 0 && html.IndexOf("Greetings") < html.IndexOf("Quarterly Heading"));
                Assert.Contains("Plain <text> & more", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("text")));
                string mail = run.WaitForPrinted("mail");
                Assert.Contains("Mail body bravo", ServiceRun.Pdf("pdftotext", mail));
                // Landscape shows in pdfinfo as a page rotation other than 0.
                Assert.DoesNotMatch(@"Page rot:\s+0\n", ServiceRun.Pdf("pdfinfo", mail));
                string pdf = run.WaitForPrinted("pdf");
                Assert.Equal(new[] {"Page two beta", "Page two beta"},
                             ServiceRun.Pdf("pdftotext", pdf).Split('\n').Select(l => l.Trim('\f')).Where(l => l.StartsWith("Page ")));
                Assert.Contains("Office cell odt", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("odt")));
                Assert.Contains("Office cell ods", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("ods")));
                // The pattern expects a row for page 1, image 0, of type image: one picture
                // embedded on the first page.
                Assert.Matches(@"\n\s+1\s+0\s+image\s", ServiceRun.Pdf("pdfimages", run.WaitForPrinted("image")));
            }
        }

        [Fact]
        public void Start_RegistersRestartTaskForOneDay_ThatRestartsInstalledService()
        {
            // Even an empty serviceRecyclingInterval registers the recycling task, with a one-day
            // trigger and no repetition.
            using (var run = new ServiceRun(new XAttribute("serviceRecyclingInterval", "")))
            {
                run.Start();
                run.Stop();
            }
            // The registered task is read back as text laid out like TaskDefinition.ToString,
            // hence the Trigger: and Action: prefixes.
            string task = File.ReadAllText(RecyclingTaskFile);
            var installer = new MailPrintingServiceInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Contains("Trigger: daily every 1 day(s), starting", task);
            Assert.DoesNotContain("repeated", task);
            // The action stops the installed service by the name its ServiceInstaller gives.
            Assert.Contains(string.Format("Action: net stop \"{0}\"", installer.ServiceName), task);
        }

        [Fact]
        public void RecyclerFile_AfterNthTask_PausesWorkerAndTriesRecycler()
        {
            using (var run = new ServiceRun())
            {
                // A .recycler file holding 2 asks for recycling after the second task. With no
                // recycler to start, the attempt fails and is logged.
                File.WriteAllText(Path.Combine(run.Bin, ".recycler"), "2");
                run.AddDocument("one.txt", "Recycled one");
                run.AddDocument("two.txt", "Recycled two");
                run.WriteTaskFile(new[] {"r1", "one.txt", "PlainText"});
                run.WriteTaskFile(new[] {"r2", "two.txt", "PlainText"});
                run.Start();

                ServiceRun.WaitFor(() => run.Log.Contains("Unable to start recycling process"), "the recycling");
                Assert.Contains("Recycling after 2 tasks", run.Log);
                Assert.Contains("Worker is paused", run.Log);

                // Without the recycler the worker resumes and prints what is dropped later.
                run.AddDocument("three.txt", "Recycled three");
                run.WriteTaskFile(new[] {"r3", "three.txt", "PlainText"});
                Assert.Contains("Recycled three", ServiceRun.Pdf("pdftotext", run.WaitForPrinted("r3")));
                run.Stop();
            }
        }

        /// <summary>
        /// This is where the recycling test expects the registered task's text, under local
        /// application data.
        /// </summary>
        internal static string RecyclingTaskFile
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                                    "TaskScheduler", "PelriRia Ltd", "FenmeBex Printing Service Recycling Task.task");
            }
        }
    }
}
