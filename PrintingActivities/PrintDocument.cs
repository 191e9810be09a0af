/*
 * A workflow step that prints the document at a given URL on a named printer. It copies its Url
 * into the shared DocumentUrl and then runs the base pipeline. That pipeline validates the step,
 * gathers options from enclosing print-option steps and sends the job to the printing service.
 * This step adds only the printer name to the options.
 */
using System.ComponentModel;
using System.Drawing;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using PrintingServiceApplication;

namespace PrintingActivities
{
    [ToolboxBitmap(typeof(Resfinder), "PrintingActivities.Images.PrintDocument.bmp")]
    public class PrintDocument : PrintingActivityBase
    {
        #region Activity Properties
        
        /// <summary>
        /// The value is kept in the activity's dependency-property store, so the designer can bind
        /// it from the workflow definition.
        /// </summary>
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(PrintDocument));
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(PrintingActivities.PrintDocument.__ContextProperty)));
            }
            set
            {
                base.SetValue(PrintingActivities.PrintDocument.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Required in the designer. It is only read in Execute, where it becomes DocumentUrl.
        /// </summary>
        public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(PrintDocument));
        [Description("Url of document")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string Url 
        {
            get
            {
                return (string)base.GetValue(PrintingActivities.PrintDocument.UrlProperty);
            }
            set
            {
                base.SetValue(PrintingActivities.PrintDocument.UrlProperty, value);
            }
        }

        /// <summary>
        /// Copied into the options on every run. No step here checks it for null or empty.
        /// </summary>
        public static readonly DependencyProperty PrinterNameProperty = DependencyProperty.Register("PrinterName", typeof(string), typeof(PrintDocument));
        [Description("Name of printer")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string PrinterName
        {
            get
            {
                return (string)base.GetValue(PrintingActivities.PrintDocument.PrinterNameProperty);
            }
            set
            {
                base.SetValue(PrintingActivities.PrintDocument.PrinterNameProperty, value);
            }
        }

        #endregion

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // This must happen before base.Execute. The base scan calls this step's own
            // ValidateArguments, which reads DocumentUrl; without the copy, validation would throw
            // even when Url is set.
            DocumentUrl = this.Url;

            return base.Execute(executionContext);
        }

        protected override void ValidateArguments()
        {
            // Both null and "" are rejected. The exception is caught, logged and rethrown by the
            // base Execute.
            if (string.IsNullOrEmpty(DocumentUrl))
            {
                throw new System.ArgumentException("Document URL is null or empty");
            }
        }

        /// <summary>
        /// Leaves copies, pages and orientation untouched so values set by SetPrintOptions steps
        /// during the same scan are kept.
        /// </summary>
        protected override void InitPrintOptions(ref PrintingOptions options)
        {
            if (options == null)
                options = new PrintingOptions();
            options.PrinterName = PrinterName;
        }
    }
}
