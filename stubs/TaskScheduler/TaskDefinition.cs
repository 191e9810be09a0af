// Stand-in for Windows' Task Scheduler (namespace Microsoft.Win32.TaskScheduler of the TaskScheduler
// package): a task's definition, written out as text lines by TaskFolder.RegisterTaskDefinition.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType
    {
        /// <summary>
        /// This enum holds only S4U, whereas the library's TaskLogonType also has members such as
        /// Password and InteractiveToken.
        /// </summary>
        S4U
    }

    public class TaskDefinition
    {
        /// <summary>
        /// In the library a definition comes from TaskService.NewTask; this stub is built with new
        /// and creates every part itself.
        /// </summary>
        public TaskDefinition()
        {
            RegistrationInfo = new TaskRegistrationInfo();
            Principal = new TaskPrincipal();
            Settings = new TaskSettings();
            Triggers = new TriggerCollection();
            Actions = new ActionCollection();
        }

        public TaskRegistrationInfo RegistrationInfo { get; private set; }
        public TaskPrincipal Principal { get; private set; }
        public TaskSettings Settings { get; private set; }
        public TriggerCollection Triggers { get; private set; }
        public ActionCollection Actions { get; private set; }

        public override string ToString()
        {
            var text = new StringBuilder();
            text.AppendLine("Description: " + RegistrationInfo.Description);
            text.AppendLine("Author: " + RegistrationInfo.Author);
            foreach (var trigger in Triggers)
                text.AppendLine("Trigger: " + trigger);
            foreach (var action in Actions)
                text.AppendLine("Action: " + action);
            return text.ToString();
        }
    }

    public class TaskRegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskLogonType LogonType { get; set; }
    }

    public class TaskSettings
    {
        public bool RunOnlyIfLoggedOn { get; set; }
    }

    public class TriggerCollection : List<Trigger>
    {
        public new Trigger Add(Trigger trigger)
        {
            base.Add(trigger);
            return trigger;
        }
    }

    public class ActionCollection : List<Action>
    {
    }

    public class RepetitionPattern
    {
        public TimeSpan Duration { get; set; }
        public TimeSpan Interval { get; set; }
    }

    public abstract class Trigger
    {
        protected Trigger()
        {
            Repetition = new RepetitionPattern();
        }

        public RepetitionPattern Repetition { get; private set; }
        public DateTime StartBoundary { get; set; }

        /// <summary>
        /// This text is the stub's own, while the library's Trigger.ToString gives a localized
        /// description.
        /// </summary>
        public override string ToString()
        {
            string text = "starting " + StartBoundary.ToString("s", CultureInfo.InvariantCulture);
            if (Repetition.Interval != TimeSpan.Zero)
                text += string.Format(CultureInfo.InvariantCulture, ", repeated every {0} for {1}", Repetition.Interval, Repetition.Duration);
            return text;
        }
    }

    /// <summary>
    /// Runs every DaysInterval days.
    /// </summary>
    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; private set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "daily every {0} day(s), {1}", DaysInterval, base.ToString());
        }
    }

    public abstract class Action
    {
    }

    /// <summary>
    /// Starts a program.
    /// </summary>
    public class ExecAction : Action
    {
        public ExecAction()
        {
        }

        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Arguments) ? Path : Path + " " + Arguments;
        }
    }
}
