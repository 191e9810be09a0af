/*
 * Runs a print workflow built from the five command-line arguments, then activates the activities
 * feature on a web application whose web.config is a temporary file, and prints that file. The
 * runtime executes the workflow's children in the order they were added, and HistoryList is its
 * only service, so history entries go to the console. Feature activation runs whether or not the
 * workflow faulted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using PrintingActivities.Features.Activities;

namespace PrintingActivities.Example
{
    /// <summary>
    /// Does the SharePoint host's part through the stand-ins: runs a workflow of a Set Print Options
    /// step and a Print Document step, then activates the feature on a web application.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Usage: PrintingActivitiesExample.exe <url> <printer> <copies> <pages> <orientation: 0 portrait, 1 landscape>");
                // A wrong argument count returns 1 before anything runs.
                return 1;
            }

            var workflow = new CompositeActivity("PrintWorkflow");
            // A non-numeric copies or orientation argument throws FormatException here, outside
            // the try below.
            workflow.Activities.Add(new SetPrintOptions
                                        {
                                            Copies = int.Parse(args[2], CultureInfo.InvariantCulture),
                                            Pages = args[3],
                                            Orientation = int.Parse(args[4], CultureInfo.InvariantCulture)
                                        });
            workflow.Activities.Add(new PrintDocument {Url = args[0], PrinterName = args[1]});

            var runtime = new WorkflowRuntime();
            runtime.AddService(new HistoryList());
            int exitCode = 0;
            try
            {
                // An exception from any activity ends the run, so activities after it are skipped,
                // and the exit code becomes 2.
                runtime.RunWorkflow(workflow);
                Console.WriteLine("Workflow completed");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Workflow faulted: {0}", ex.Message);
                exitCode = 2;
            }

            string folder = Path.Combine(Path.GetTempPath(), "PrintingActivitiesExample");
            Directory.CreateDirectory(folder);
            string webConfigPath = Path.Combine(folder, "web.config");
            // Rewritten on every run, so activation always starts from an empty authorizedTypes
            // node.
            File.WriteAllText(webConfigPath,
                              "<configuration><System.Workflow.ComponentModel.WorkflowCompiler><authorizedTypes /></System.Workflow.ComponentModel.WorkflowCompiler></configuration>");
            // The feature's parent is the web application itself, which is the object the receiver
            // gets from the feature.
            new ActivitiesEventReceiver().FeatureActivated(
                new SPFeatureReceiverProperties(new SPFeature(new SPWebApplication(webConfigPath))));
            Console.WriteLine("{0} after feature activation:", webConfigPath);
            Console.WriteLine(File.ReadAllText(webConfigPath));
            return exitCode;
        }

        /// <summary>
        /// Workflow history list that prints its entries.
        /// </summary>
        private class HistoryList : ISharePointService
        {
            public void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration,
                                         string outcome, string description, string otherData)
            {
                // Only the event type, outcome and description are printed; the other arguments
                // are ignored.
                Console.WriteLine("History {0} {1}: {2}", eventId, outcome, description);
            }
        }
    }
}
