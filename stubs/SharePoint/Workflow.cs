// Stand-in for the workflow engine that SharePoint hosts (System.Workflow.ComponentModel and
// System.Workflow.Runtime; Mono's assemblies of those names are empty): activities with dependency
// properties, and a runtime that executes a workflow's activities in order.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus
    {
        Closed
    }

    /// <summary>
    /// Property of an activity, stored by the activity under this key.
    /// </summary>
    public class DependencyProperty
    {
        private DependencyProperty(string name, Type propertyType)
        {
            Name = name;
            PropertyType = propertyType;
        }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty(name, propertyType);
        }
    }

    public class Activity
    {
        private readonly Dictionary<DependencyProperty, object> m_values = new Dictionary<DependencyProperty, object>();

        public Activity()
        {
        }

        public Activity(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public CompositeActivity Parent { get; internal set; }
        protected internal Guid WorkflowInstanceId { get; internal set; }

        /// <summary>
        /// An unset property reads as null, or as its type's default for a value type.
        /// </summary>
        public object GetValue(DependencyProperty property)
        {
            object value;
            if (m_values.TryGetValue(property, out value))
                return value;
            return property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
        }

        public void SetValue(DependencyProperty property, object value)
        {
            m_values[property] = value;
        }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    /// <summary>
    /// Activity made of others, which are executed in order.
    /// </summary>
    public class CompositeActivity : Activity
    {
        private readonly ActivityCollection m_activities;

        public CompositeActivity()
        {
            m_activities = new ActivityCollection(this);
        }

        public CompositeActivity(string name) : base(name)
        {
            m_activities = new ActivityCollection(this);
        }

        public IList<Activity> Activities
        {
            get { return m_activities; }
        }

        public ReadOnlyCollection<Activity> EnabledActivities
        {
            get { return new ReadOnlyCollection<Activity>(m_activities); }
        }

        private class ActivityCollection : Collection<Activity>
        {
            private readonly CompositeActivity m_owner;

            public ActivityCollection(CompositeActivity owner)
            {
                m_owner = owner;
            }

            protected override void InsertItem(int index, Activity item)
            {
                item.Parent = m_owner;
                base.InsertItem(index, item);
            }
        }
    }

    /// <summary>
    /// The activity being executed and the services of its runtime.
    /// </summary>
    public class ActivityExecutionContext : IServiceProvider
    {
        private readonly IServiceProvider m_services;

        internal ActivityExecutionContext(Activity activity, IServiceProvider services)
        {
            Activity = activity;
            m_services = services;
        }

        public Activity Activity { get; private set; }

        public object GetService(Type serviceType)
        {
            return m_services.GetService(serviceType);
        }
    }
}

namespace System.Workflow.ComponentModel.Compiler
{
    public enum ValidationOption
    {
        Required
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValidationOptionAttribute : Attribute
    {
        public ValidationOptionAttribute(ValidationOption validationOption)
        {
            ValidationOption = validationOption;
        }

        public ValidationOption ValidationOption { get; private set; }
    }
}

namespace System.Workflow.Runtime
{
    using System.Workflow.ComponentModel;

    /// <summary>
    /// Runs workflows with the services added to it.
    /// </summary>
    public class WorkflowRuntime : IServiceProvider
    {
        private readonly List<object> m_services = new List<object>();

        public void AddService(object service)
        {
            if (service == null)
                throw new ArgumentNullException("service");
            m_services.Add(service);
        }

        public object GetService(Type serviceType)
        {
            return m_services.Find(serviceType.IsInstanceOfType);
        }

        /// <summary>
        /// Executes each enabled activity in order, each with a context of its own; an exception
        /// ends the run and is thrown to the caller.
        /// </summary>
        public void RunWorkflow(CompositeActivity workflow)
        {
            if (workflow == null)
                throw new ArgumentNullException("workflow");
            Run(workflow, Guid.NewGuid());
        }

        private void Run(Activity activity, Guid instanceId)
        {
            activity.WorkflowInstanceId = instanceId;
            var composite = activity as CompositeActivity;
            if (composite == null)
            {
                activity.Execute(new ActivityExecutionContext(activity, this));
                return;
            }
            foreach (var child in composite.EnabledActivities)
                Run(child, instanceId);
        }
    }
}
