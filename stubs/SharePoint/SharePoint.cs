// Stand-in for the SharePoint host (Microsoft.SharePoint and Microsoft.SharePoint.Administration),
// which runs only on a SharePoint server: the objects a feature receiver reaches, and web
// applications whose web.config is a file that ApplyWebConfigModifications writes.
using System;
using System.Collections.ObjectModel;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Context of the services of the current site.
    /// </summary>
    public class SPServiceContext
    {
        private static readonly SPServiceContext s_current = new SPServiceContext();

        public static SPServiceContext Current
        {
            get { return s_current; }
        }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeatureReceiverProperties(SPFeature feature)
        {
            Feature = feature;
        }

        public SPFeature Feature { get; private set; }
    }

    /// <summary>
    /// Activated feature; Parent is the web, site or web application it is scoped to.
    /// </summary>
    public class SPFeature
    {
        public SPFeature(object parent)
        {
            Parent = parent;
        }

        public object Parent { get; private set; }
    }

    public class SPSite
    {
        public SPSite(SPWebApplication webApplication)
        {
            WebApplication = webApplication;
        }

        public SPWebApplication WebApplication { get; private set; }
    }

    public class SPWeb
    {
        public SPWeb(SPSite site)
        {
            Site = site;
        }

        public SPSite Site { get; private set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Web application whose settings live in one web.config file.
    /// </summary>
    public class SPWebApplication
    {
        private readonly Collection<SPWebConfigModification> m_webConfigModifications = new Collection<SPWebConfigModification>();
        // What Update stored; only these reach web.config.
        private SPWebConfigModification[] m_storedModifications = new SPWebConfigModification[0];

        public SPWebApplication(string webConfigPath)
        {
            WebConfigPath = webConfigPath;
            WebService = new SPWebService(this);
        }

        public string WebConfigPath { get; private set; }

        public Collection<SPWebConfigModification> WebConfigModifications
        {
            get { return m_webConfigModifications; }
        }

        public SPWebService WebService { get; private set; }

        public void Update()
        {
            m_storedModifications = new SPWebConfigModification[m_webConfigModifications.Count];
            m_webConfigModifications.CopyTo(m_storedModifications, 0);
        }

        /// <summary>
        /// Adds each stored EnsureChildNode modification to web.config unless its node is there.
        /// </summary>
        internal void ApplyWebConfigModifications()
        {
            var webConfig = new XmlDocument();
            webConfig.Load(WebConfigPath);
            foreach (var modification in m_storedModifications)
            {
                if (modification.Type != SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode)
                    continue;
                var parent = webConfig.SelectSingleNode(modification.Path);
                if (parent == null)
                    throw new InvalidOperationException(string.Format("Node {0} not found in {1}", modification.Path, WebConfigPath));
                if (parent.SelectSingleNode(modification.Name) != null)
                    continue;
                var fragment = webConfig.CreateDocumentFragment();
                fragment.InnerXml = modification.Value;
                parent.AppendChild(fragment);
            }
            webConfig.Save(WebConfigPath);
        }
    }

    public class SPWebService
    {
        private readonly SPWebApplication m_webApplication;

        internal SPWebService(SPWebApplication webApplication)
        {
            m_webApplication = webApplication;
        }

        public void ApplyWebConfigModifications()
        {
            m_webApplication.ApplyWebConfigModifications();
        }
    }

    /// <summary>
    /// Change to web.config: Value is the node to put under the node at Path, Name the XPath that
    /// finds it there.
    /// </summary>
    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode
        }

        public string Name { get; set; }
        public string Owner { get; set; }
        public string Path { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public enum SPWorkflowHistoryEventType
    {
        WorkflowComment,
        WorkflowCompleted,
        WorkflowError
    }

    /// <summary>
    /// SharePoint's service for workflows, here only the history list.
    /// </summary>
    public interface ISharePointService
    {
        void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration,
                              string outcome, string description, string otherData);
    }
}

namespace Microsoft.SharePoint.WorkflowActions
{
    /// <summary>
    /// Site and item a workflow runs on.
    /// </summary>
    public class WorkflowContext
    {
    }
}
