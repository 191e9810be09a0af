/*
 * Holds copy count, page range and orientation for printing steps in the same workflow. Running it
 * prints nothing. Its values are read later, when a printing step's scan finds it among the
 * enclosing activities and calls its ValidateArguments and then its InitPrintOptions. When the
 * scan finds more than one, the step nearest the root sets the final values.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using PrintingServiceApplication;

namespace PrintingActivities
{
    [ToolboxBitmap(typeof(Resfinder), "PrintingActivities.Images.SetPrintOptions.bmp")]
    public class SetPrintOptions : PrintingActivityBase
    {
        #region Activity Properties
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SetPrintOptions));
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(SetPrintOptions.__ContextProperty)));
            }
            set
            {
                base.SetValue(SetPrintOptions.__ContextProperty, value);
            }
        }


        /// <summary>
        /// An int dependency property, so it reads as 0 unless set, and validation rejects 0.
        /// </summary>
        public static readonly DependencyProperty CopiesProperty = DependencyProperty.Register("Copies", typeof(int), typeof(SetPrintOptions));
        [Description("Number of copies")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public int Copies
        {
            get
            {
                return (int)base.GetValue(SetPrintOptions.CopiesProperty);
            }
            set
            {
                base.SetValue(SetPrintOptions.CopiesProperty, value);
            }
        }

        public static readonly DependencyProperty PagesProperty = DependencyProperty.Register("Pages", typeof(string), typeof(SetPrintOptions));
        [Description("Print range")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string Pages
        {
            get
            {
                return (string)base.GetValue(SetPrintOptions.PagesProperty);
            }
            set
            {
                base.SetValue(SetPrintOptions.PagesProperty, value);
            }
        }

        /// <summary>
        /// Stored as a plain int and mapped onto PrintOrientation only after validation confirms it
        /// is a defined value.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(int), typeof(SetPrintOptions));
        [Description("Print orientation")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public int Orientation
        {
            get
            {
                return (int)base.GetValue(SetPrintOptions.OrientationProperty);
            }
            set
            {
                base.SetValue(SetPrintOptions.OrientationProperty, value);
            }
        }

        #endregion

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Only records the context; options are applied when a printing step scans, not here.
            ExecutionContext = executionContext;

            return ActivityExecutionStatus.Closed;
        }

        protected override void InitPrintOptions(ref PrintingOptions options)
        {
            if (options == null)
                options = new PrintingOptions();
            options.Copies = Copies;
            // Parses again even though validation already did, so the format rules in
            // PagesCollection.Parse apply in both places.
            options.Pages = PagesCollection.Parse(Pages);
            // The cast accepts any int. It is ValidateArguments, called first by the scan, that
            // rejects undefined values.
            options.Orientation = (PrintOrientation)Orientation;
            ULS.Information(ULS.LogCategory.CoreServices, string.Format("Copies: {0}, Pages: {1}, Orientation: {2} ", options.Copies, options.Pages,options.Orientation));
        }

        protected override void ValidateArguments()
        {
            // For example, 0 or -2 is rejected and 1 is accepted.
            if (Copies < 1)
            {
                throw new ArgumentException("Copies parameter must be more or equal 1");
            }

            try
            {
                PagesCollection.Parse(Pages); 
            }
            catch (System.FormatException)
            {
                throw new ArgumentException("Invalid Pages parameter");
            }

            if(!Enum.IsDefined(typeof(PrintOrientation),Orientation))
            {
                throw new ArgumentException("Invalid Orientation parameter");
            }
        }
    }

    /// <summary>
    /// An empty type whose only use is as the anchor for the ToolboxBitmap attributes. Its assembly
    /// is where the embedded toolbox images are looked up.
    /// </summary>
    internal class Resfinder
    {
    }
}
