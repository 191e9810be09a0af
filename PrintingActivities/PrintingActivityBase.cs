/*
 * Provides the run pipeline that the printing workflow steps share. Execute stores the execution
 * context and creates fresh options. It then walks the enclosing activities so each printing step
 * found validates itself and writes into those options. Finally it sends DocumentUrl and the
 * options to the printing service client. ExecutionContext is set only while Execute runs, and the
 * logging helpers and both search methods read it. Subclasses provide validation and their part of
 * the options.
 */
using System;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;
using PrintingServiceApplication;

using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;


namespace PrintingActivities
{
    public abstract class PrintingActivityBase : Activity
    {
        /// <summary>
        /// Set at the start of Execute and cleared in its finally block. Outside that window, the
        /// logging and search helpers would dereference null.
        /// </summary>
        protected ActivityExecutionContext ExecutionContext;
        /// <summary>
        /// Passed by ref to each step's InitPrintOptions, so all steps write into one shared
        /// instance.
        /// </summary>
        protected PrintingOptions PrintingOptions;

        /// <summary>
        /// Should throw when the step's inputs are unusable. Called by ScanForPrintingOptions
        /// before InitPrintOptions for the same step.
        /// </summary>
        protected abstract void ValidateArguments();
        /// <summary>
        /// By ref so an implementation can create the object when it is null.
        /// </summary>
        protected abstract void InitPrintOptions(ref PrintingOptions options);

        /// <summary>
        /// Activity constructor.
        /// </summary>
        protected PrintingActivityBase()
            : base()
        {
        }

        protected PrintingActivityBase(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Empty unless a subclass assigns it before base.Execute runs.
        /// </summary>
        protected string DocumentUrl { get; set; }

        #region Activity Methods
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            try
            {
                ExecutionContext = executionContext;

                // A new instance on every run, so options from an earlier run are not carried
                // over.
                PrintingOptions = new PrintingOptions();

                ULS.Information(ULS.LogCategory.CoreServices, "Scanning for print options activites.");
                ScanForPrintingOptions();

                ULS.Information(ULS.LogCategory.CoreServices, string.Format("Printing document at {0}", DocumentUrl));
                PrintDocument();

            }
            catch (Exception e)
            {
                // The error is logged to ULS and, if available, to the workflow history, then
                // rethrown so the workflow sees the failure.
                LogException(e);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            // Printing is done synchronously, so the step closes at once.
            return ActivityExecutionStatus.Closed;
        }


        protected virtual void PrintDocument()
        {
            PrintingServiceClient client = 
                new PrintingServiceClient(Microsoft.SharePoint.SPServiceContext.Current);
            // The overload without options is used only when PrintingOptions has been left null.
            if(PrintingOptions!=null)
                client.PrintDocument(DocumentUrl, PrintingOptions);
            else
                client.PrintDocument(DocumentUrl);
        }


        #endregion

        /// <summary>
        /// A null exception is ignored. The other Log helpers throw ArgumentNullException on null
        /// instead.
        /// </summary>
        protected void LogException(Exception e)
        {
            if (e == null)
                return ;

            ULS.Error(ULS.LogCategory.CoreServices, e);

            // When the SharePoint workflow service is not available, the message goes only to ULS.
            ISharePointService sps = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
            if (sps != null)
            {
                sps.LogToHistoryList(base.WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowError,
                    0, TimeSpan.MinValue, this.GetType().Name, e.ToString(), "");
            }
        }

        protected void LogResult(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");

            ULS.Information(ULS.LogCategory.CoreServices, str);

            ISharePointService sps = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
            if (sps != null)
            {
                // Logs with the WorkflowCompleted event type. LogError uses WorkflowError and
                // ULS.High instead.
                sps.LogToHistoryList(base.WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowCompleted,
                    0, TimeSpan.MinValue, this.GetType().Name, str, "");
            }
        }

        protected void LogError(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");

            ULS.High(ULS.LogCategory.CoreServices, str);

            ISharePointService sps = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
            if (sps != null)
            {
                sps.LogToHistoryList(base.WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowError,
                        0, TimeSpan.MinValue, this.GetType().Name, str, "");
            }
        }

        protected void LogComment(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");

            ULS.Information(ULS.LogCategory.CoreServices, str);

            ISharePointService sps = ExecutionContext.GetService(typeof(ISharePointService)) as ISharePointService;
            if (sps != null)
            {
                sps.LogToHistoryList(base.WorkflowInstanceId, SPWorkflowHistoryEventType.WorkflowComment,
                        0, TimeSpan.MinValue, this.GetType().Name, str, "");
            }
        }

        /// <summary>
        /// Walks from the immediate parent up to the root, visiting every enabled child at each
        /// level, including steps placed after this one and this activity itself, but no other step
        /// of this activity's own type. Later matches overwrite earlier values in the shared
        /// options, so the step nearest the root wins.
        /// </summary>
        protected void ScanForPrintingOptions()
        {
            for (CompositeActivity current = this.ExecutionContext.Activity.Parent; current != null; current = current.Parent)
            {
                Debug.Assert(current.EnabledActivities.Count > 0, "Current composite activity does not have any enabled activities.");
                foreach (Activity activity in current.EnabledActivities)
                {
                    var act = activity as PrintingActivityBase;
                    // Other steps of this step's own type are skipped, so a second PrintDocument
                    // elsewhere cannot change this one's printer.
                    if (act != null && (act == this || act.GetType() != GetType()))
                    {
                        var type = act.GetType().Name;
                        ULS.Information(ULS.LogCategory.CoreServices, String.Format("Validating arguments for {0}.", type));
                        // The first invalid step throws and ends the scan, so the document is not
                        // printed.
                        act.ValidateArguments();
                        ULS.Information(ULS.LogCategory.CoreServices, String.Format("Initialize print options for {0}.", type));
                        act.InitPrintOptions(ref PrintingOptions);
                    }
                }
            }
        }


        /// <summary>
        /// Returns the nearest step of type T that comes before this step. At each level it stops
        /// at the child on this step's path, so steps after it are not seen. The last match within
        /// a level wins, and the search ends at the first level that has a match. For example, with
        /// children [T a, this, T b], it returns a.
        /// </summary>
        protected bool FindActivityOptions<T>(out T options) where T : PrintingActivityBase
        {
            options = null;
            bool foundFormCredActivity = false;
            CompositeActivity parent;
            Activity current = this;

            for (parent = this.ExecutionContext.Activity.Parent; ((parent != null) && !foundFormCredActivity); parent = parent.Parent)
            {
                foreach (Activity act in parent.EnabledActivities)
                {
                    // The type check runs before the break, so the child on the path can itself be
                    // returned if it is a T.
                    if (act is T)
                    {
                        options = act as T;
                        foundFormCredActivity = true;
                    }
                    if (act == current)
                        break;
                }
                // The next level up stops at this container, the branch that holds this step.
                current = parent;
            }
            return foundFormCredActivity;
        }
    }
}
