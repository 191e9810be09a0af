/*
 * Registers a web.config change when the feature is activated. The change adds a workflow-compiler
 * authorizedType entry for every type in the PrintingActivities namespace of this assembly, so
 * workflows can use these activities. The entry is first saved on the web application and then
 * written out to the web.config files.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace PrintingActivities.Features.Activities
{
    [Guid("a04eb3ee-a6eb-4792-bba3-2dc9fc8dbaca")]
    public class ActivitiesEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var parent = properties.Feature.Parent;
            // A web-scoped feature is mapped to the web application that contains its site; any
            // other parent is cast straight to SPWebApplication.
            SPWebApplication webApp = (parent is SPWeb) ? ((SPWeb)(parent)).Site.WebApplication : (SPWebApplication)(parent);
            // Name is the XPath that EnsureChildNode uses to find an existing node, and Value is
            // the node it writes; both embed the running assembly's version so the entry matches
            // the deployed build. Owner tags the change so it can be found again by that owner
            // string.
            SPWebConfigModification mod = new SPWebConfigModification()
                                          {
                                              Name = string.Format(
                                                  @"authorizedType[@Assembly='PrintingActivities, Version={0}, Culture=neutral, PublicKeyToken=1cb3c7aaf96c040d']",
                                                  typeof (ActivitiesEventReceiver).Assembly.GetName().Version),
                                              Owner = "HarePoint.Activities",
                                              Path = "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes",
                                              Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                                              Value =
                                                  string.Format(
                                                      @"<authorizedType Assembly=""PrintingActivities, Version={0}, Culture=neutral, PublicKeyToken=1cb3c7aaf96c040d"" Namespace=""PrintingActivities"" TypeName=""*"" Authorized=""True"" />",
                                                      typeof (ActivitiesEventReceiver).Assembly.GetName().Version)
                                          };
            webApp.WebConfigModifications.Add(mod);
            // Update saves the added modification on the web application; without it the apply
            // call below would have nothing new to write.
            webApp.Update();
            webApp.WebService.ApplyWebConfigModifications();
        }
    }
}
