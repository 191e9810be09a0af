/*
 * Tests the SharePoint workflow print activities and their feature receiver. RunWorkflow puts the
 * given steps into one composite workflow and runs it on a WorkflowRuntime whose history service
 * records event types. It captures console output as the ULS text and also keeps it in a static
 * field, so a test whose run throws can still read it. The feature test activates the receiver on
 * a web application and then on a web of one of its sites, and checks web.config ends with one
 * authorizedType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using PrintingActivities;
using PrintingActivities.Features.Activities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The workflow steps run by the stand-in workflow runtime, and the feature's activation.
    /// </summary>
    public class PrintingActivitiesTests
    {
        [Fact]
        public void PrintDocument_SendsRequestWithOptionsOfSetPrintOptions()
        {
            var history = new List<SPWorkflowHistoryEventType>();
            // SetPrintOptions comes before PrintDocument, and its options should reach the
            // request, with orientation 1 shown as Landscape.
            string uls = RunWorkflow(history, new SetPrintOptions {Copies = 2, Pages = "1-3,5", Orientation = 1},
                                     new PrintDocument {Url = "http://intranet/report.docx", PrinterName = "PDF"});

            Assert.Contains("Print request: url=http://intranet/report.docx, printer=PDF, copies=2, pages=1-3,5, orientation=Landscape", uls);
            // A successful run writes nothing to the history list.
            Assert.Empty(history);
        }

        [Fact]
        public void TwoPrintDocumentSteps_EachPrintsItsOwnDocumentOnItsOwnPrinter()
        {
            var history = new List<SPWorkflowHistoryEventType>();
            // Both PrintDocument steps follow one SetPrintOptions.
            string uls = RunWorkflow(history, new SetPrintOptions {Copies = 1, Pages = "ALL", Orientation = 0},
                                     new PrintDocument {Url = "http://intranet/a.docx", PrinterName = "A"},
                                     new PrintDocument {Url = "http://intranet/b.docx", PrinterName = "B"});

            // The trailing comma keeps printer=A from matching a longer printer name.
            Assert.Contains("url=http://intranet/a.docx, printer=A,", uls);
            Assert.Contains("url=http://intranet/b.docx, printer=B,", uls);
            Assert.Empty(history);
        }

        [Theory]
        [InlineData(0, "1-3", 0, "Copies parameter")]
        [InlineData(1, "1-", 0, "Invalid Pages parameter")]
        [InlineData(1, "ALL", 2, "Invalid Orientation parameter")]
        public void SetPrintOptions_BadValue_FaultsRunWithoutPrintRequest(int copies, string pages, int orientation, string message)
        {
            var history = new List<SPWorkflowHistoryEventType>();
            // The ArgumentException is expected to leave the run after one WorkflowError entry
            // reaches the history list.
            var error = Assert.Throws<ArgumentException>(() => RunWorkflow(
                history,
                new SetPrintOptions {Copies = copies, Pages = pages, Orientation = orientation},
                new PrintDocument {Url = "http://intranet/report.docx", PrinterName = "PDF"}));

            Assert.Contains(message, error.Message);
            Assert.Equal(SPWorkflowHistoryEventType.WorkflowError, Assert.Single(history));
            // The console text is read from s_lastOutput because RunWorkflow threw before
            // returning; its finally block stored the text first.
            Assert.DoesNotContain("Print request", s_lastOutput);
        }

        [Fact]
        public void FeatureActivation_OnWebApplicationOrSite_AddsAuthorizedTypeOnce()
        {
            string folder = Path.Combine(Path.GetTempPath(), "web-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string webConfig = Path.Combine(folder, "web.config");
            // The file starts with an empty authorizedTypes element for the receiver to fill.
            File.WriteAllText(webConfig, "<configuration><System.Workflow.ComponentModel.WorkflowCompiler><authorizedTypes /></System.Workflow.ComponentModel.WorkflowCompiler></configuration>");
            var webApplication = new SPWebApplication(webConfig);
            var receiver = new ActivitiesEventReceiver();

            receiver.FeatureActivated(new SPFeatureReceiverProperties(new SPFeature(webApplication)));
            // The second activation reaches the same web.config through a site of that web
            // application, and the count of 1 below shows it adds no duplicate.
            receiver.FeatureActivated(new SPFeatureReceiverProperties(new SPFeature(new SPWeb(new SPSite(webApplication)))));

            var document = new XmlDocument();
            document.Load(webConfig);
            var types = document.SelectNodes("configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/authorizedType");
            Assert.Equal(1, types.Count);
            // The entry must name this assembly with its actual version.
            Assert.StartsWith("PrintingActivities, Version=" + typeof(PrintDocument).Assembly.GetName().Version + ",",
                              types[0].Attributes["Assembly"].Value);
        }

        /// <summary>
        /// xUnit runs the tests of one class one after another, so this shared field is not
        /// overwritten by a concurrent run.
        /// </summary>
        private static string s_lastOutput;

        /// <summary>
        /// Runs the steps as one workflow and returns what ULS wrote.
        /// </summary>
        private static string RunWorkflow(List<SPWorkflowHistoryEventType> history, params Activity[] steps)
        {
            var workflow = new CompositeActivity("Workflow");
            foreach (var step in steps)
                workflow.Activities.Add(step);
            var runtime = new WorkflowRuntime();
            runtime.AddService(new HistoryList(history));
            var output = new StringWriter();
            var console = Console.Out;
            // The redirection captures the ULS text written during the run. The finally block
            // restores the console even when the run throws.
            Console.SetOut(output);
            try
            {
                runtime.RunWorkflow(workflow);
            }
            finally
            {
                Console.SetOut(console);
                s_lastOutput = output.ToString();
            }
            return s_lastOutput;
        }

        private class HistoryList : ISharePointService
        {
            private readonly List<SPWorkflowHistoryEventType> m_entries;

            public HistoryList(List<SPWorkflowHistoryEventType> entries)
            {
                m_entries = entries;
            }

            public void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration,
                                         string outcome, string description, string otherData)
            {
                // Only the event type is recorded; the other arguments are ignored.
                m_entries.Add(eventId);
            }
        }
    }
}
