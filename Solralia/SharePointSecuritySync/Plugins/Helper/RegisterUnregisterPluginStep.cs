using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.ServiceModel;

namespace Solralia.SharePointSecuritySync.Plugins.Helper
{
    /// <summary>
    /// Registers and unregisters the step of this assembly's record plug-in on a configured entity, as CRM's plug-in
    /// registration does: an sdkmessageprocessingstep for the message and the entity's message filter.
    /// </summary>
    internal static class RegisterUnregisterPluginStep
    {
        /// <summary>The plug-in type whose steps follow the entity configuration.</summary>
        internal const string PluginTypeName = "Solralia.SharePointSecuritySync.Plugins.OnRecordShareCreateSyncStatusRecord";

        internal static void RegisterStep(int stage, ref IOrganizationService service, ref ITracingService tracing, string entityName, string entitySchemaName, string messageName, EntityReference owningUser, IPluginExecutionContext context)
        {
            string strClassName = "RegisterStep ";
            try
            {
                int stepStage = stage == 0 ? (int)SdkPlugins.Stage.PreOperation : (int)SdkPlugins.Stage.PostOperation;
                string stepName = StepName(entitySchemaName, messageName, stepStage);
                if (RetrieveSteps(service, stepName).Entities.Count > 0)
                {
                    tracing.Trace("Step already registered: " + stepName);
                    return;
                }

                Guid messageId = RetrieveId(service, "sdkmessage", "name", messageName);
                Entity step = new Entity("sdkmessageprocessingstep");
                step["name"] = stepName;
                step["description"] = stepName;
                step["plugintypeid"] = new EntityReference("plugintype", RetrieveId(service, "plugintype", "typename", PluginTypeName));
                step["sdkmessageid"] = new EntityReference("sdkmessage", messageId);
                step["sdkmessagefilterid"] = new EntityReference("sdkmessagefilter", RetrieveMessageFilterId(service, messageId, entityName));
                step["stage"] = new OptionSetValue(stepStage);
                step["mode"] = new OptionSetValue((int)SdkPlugins.Mode.Synchronous);
                step["rank"] = 1;
                step["supporteddeployment"] = new OptionSetValue(0);
                step["invocationsource"] = new OptionSetValue((int)SdkPlugins.InvocationSource.Parent);
                step["impersonatinguserid"] = owningUser;
                step["configuration"] = context.OrganizationName;
                Guid stepId = service.Create(step);
                tracing.Trace("Registered step " + stepName + ": " + stepId);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> FaultException:>> " + e.Detail.Message);
            }
        }

        internal static void UnRegisterStep(ref IOrganizationService service, ref ITracingService tracing, string entityName, string entitySchemaName, string messageName, EntityReference owningUser)
        {
            string strClassName = "UnRegisterStep ";
            try
            {
                foreach (int stepStage in new[] { (int)SdkPlugins.Stage.PreOperation, (int)SdkPlugins.Stage.PostOperation })
                {
                    foreach (Entity step in RetrieveSteps(service, StepName(entitySchemaName, messageName, stepStage)).Entities)
                    {
                        service.Delete("sdkmessageprocessingstep", step.Id);
                        tracing.Trace("Unregistered step " + step.GetAttributeValue<string>("name"));
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> FaultException:>> " + e.Detail.Message);
            }
        }

        private static string StepName(string entitySchemaName, string messageName, int stage)
        {
            return string.Format("{0}: {1} of {2} ({3})", PluginTypeName, messageName, entitySchemaName, stage);
        }

        private static EntityCollection RetrieveSteps(IOrganizationService service, string stepName)
        {
            QueryExpression query = new QueryExpression("sdkmessageprocessingstep") { ColumnSet = new ColumnSet("name") };
            query.Criteria.AddCondition("name", ConditionOperator.Equal, stepName);
            return service.RetrieveMultiple(query);
        }

        private static Guid RetrieveId(IOrganizationService service, string entityName, string attributeName, string value)
        {
            QueryExpression query = new QueryExpression(entityName) { ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition(attributeName, ConditionOperator.Equal, value);
            EntityCollection found = service.RetrieveMultiple(query);
            if (found.Entities.Count == 0)
                throw new InvalidPluginExecutionException("No " + entityName + " named " + value + ".");
            return found.Entities[0].Id;
        }

        private static Guid RetrieveMessageFilterId(IOrganizationService service, Guid messageId, string entityName)
        {
            QueryExpression query = new QueryExpression("sdkmessagefilter") { ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition("sdkmessageid", ConditionOperator.Equal, messageId);
            query.Criteria.AddCondition("primaryobjecttypecode", ConditionOperator.Equal, entityName);
            EntityCollection found = service.RetrieveMultiple(query);
            if (found.Entities.Count == 0)
                throw new InvalidPluginExecutionException("The message " + messageId + " has no filter for " + entityName + ".");
            return found.Entities[0].Id;
        }
    }
}
