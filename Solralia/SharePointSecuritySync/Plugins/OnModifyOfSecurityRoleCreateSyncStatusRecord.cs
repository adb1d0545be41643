/*
 * Records a security-role change on the platform by creating one sync status record, after a
 * license check call and only when the logged-in user's role check returns at least one record.
 * Execute builds a PluginConfig from the service provider and passes it down through
 * InitiateProcess and OnModifyOfSecurityRole to CreateSyncStatusRecord. A single StringBuilder
 * trace log travels with it by reference. Each inner method rethrows any failure as
 * InvalidPluginExecutionException, using the inner exception's message when there is one. Execute
 * catches these and writes an error log. The other helpers read privilege names and read/write
 * privilege metadata, load active entity configurations joined to their connector and SharePoint
 * site, and build an SPService from the first such record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Solralia.SharePointSecuritySync.Plugins.Helper;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata;
using System.Security.Cryptography;
using System.Security.Claims;
using System.ServiceModel;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Plugin development guide: http://go.microsoft.com/fwlink/?LinkID=397200
    /// Best practices and guidance: http://go.microsoft.com/fwlink/?LinkId=398528
    /// </summary>
    public class OnModifyOfSecurityRoleCreateSyncStatusRecord : IPlugin
    {
        /// <summary>
        /// Entry point for each registered step. None of its catch blocks rethrows: every failure,
        /// including the InvalidPluginExecutionException raised by the helpers below, is written
        /// with CreateErrorLog at level 2 together with the accumulated trace. The triggering
        /// operation therefore proceeds even when no sync record could be created.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Used only as a prefix in trace and error-log text, so the log shows which method a
            // failure passed through.
            string methodName = "Execute : ";
            PluginConfig config = null;
            // One buffer is shared by reference with every helper, so the error log written in the
            // catch blocks holds every step traced up to the failure.
            StringBuilder traceLog = new StringBuilder();
            EntityCollection entityConfiguration = null;
            bool isValidLicense = false;

            try
            {
                // Every trace and error-log call below, including those in the catch blocks,
                // receives this config. If this constructor throws, the catch blocks receive
                // config as null.
                config = new PluginConfig(serviceProvider);

                IPluginExecutionContext context = (IPluginExecutionContext)
                    serviceProvider.GetService(typeof(IPluginExecutionContext));

                Utility.SetTrace(string.Format("Inside  {0}", methodName), config, ref traceLog);

                // Writes every input parameter key and value to the trace, so the error log shows
                // what the request carried when something fails.
                foreach (KeyValuePair<string, object> item in config.PluginContext.InputParameters)
                {
                    Utility.SetTrace(string.Format("item.Key  {0} item.Value {1}", item.Key, item.Value), config, ref traceLog);
                }

                // Nothing is read back from this call here, so it can only stop processing by
                // throwing, which the catch blocks below turn into an error log.
                Utility.ValidateLicense(config);

                // Processing continues only for a non-null collection with at least one entity. A
                // null or empty result skips the sync record silently, and no error log is
                // written.
                entityConfiguration = Utility.checkedLoggedInUserRole(config, ref traceLog);
                if (entityConfiguration != null && entityConfiguration.Entities.Count > 0)
                {
                    InitiateProcess(ref traceLog, config);
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // Prefers the inner exception's message and falls back to the outer one. For
                // example, a fault wrapping an inner exception whose message is "timeout" is
                // logged as "timeout".
                string message = (ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message;
                Utility.CreateErrorLog(methodName, message, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // An InvalidPluginExecutionException thrown by InitiateProcess is built from a
                // message string only, so it has no inner exception and its own message is logged.
                string message = (ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message;
                Utility.CreateErrorLog(methodName, message, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // Catches every other exception type and logs it the same way at the same level.
                string message = (ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message;
                Utility.CreateErrorLog(methodName, message, 2, traceLog.ToString(), config);
            }
        }

        #region of Others Methods

        /// <summary>
        /// Traces the request's message name, primary entity id and name, and depth, then hands off
        /// to OnModifyOfSecurityRole. Nothing here filters on any of these values.
        /// </summary>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "InitiateProcess";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // MessageName is lowercased only for the trace. The dispatch in
                // OnModifyOfSecurityRole compares it with exact casing.
                Utility.SetTrace(string.Format("{0} Message Name : ", methodName) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", methodName) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", methodName) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", methodName) + config.PluginContext.Depth, config, ref traceLog);

                OnModifyOfSecurityRole(ref traceLog, config);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // Rewrapping keeps only the message text. The original exception type, stack and
                // inner exception do not travel upward, and every helper in this class repeats
                // this pattern at its own level.
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // An InvalidPluginExecutionException from OnModifyOfSecurityRole carries no inner
                // exception, so it is rethrown with its own message unchanged.
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// To get the Privilege name on the base of the guid
        /// </summary>
        /// <param name="config"></param>
        /// <param name="guidPrivilegeId"></param>
        /// <returns></returns>
        private string GetPrivilegeName(PluginConfig config, Guid guidPrivilegeId)
        {
            Entity privilegeEntity = null;
            string PrivilegeName = string.Empty;

            // Get the name of the privilege            
            privilegeEntity = config.Service.Retrieve("privilege", guidPrivilegeId, new ColumnSet("name"));
            if (privilegeEntity != null)
            {
                PrivilegeName = privilegeEntity.GetAttributeValue<string>("name");
            }
            // The name comes back lowercased, so a privilege named prvReadAccount is returned as
            // prvreadaccount. Callers must compare against lowercase names.
            return PrivilegeName.ToLower();
        }

        /// <summary>
        /// Method to create the sync status record for the modified security role
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void OnModifyOfSecurityRole(ref StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "OnModifyOfSecurityRole";

            EntityCollection entityConfigCollection = null;
            string sharepointSiteId = string.Empty;
            EntityReference sharepointSiteReference = null;
            Guid sharepointSiteGuid = Guid.Empty;
            string currentSolutionId = "";
            string actionDetails = string.Empty;
            // Keeps -1 when the message name matches none of the branches below, and that -1 is
            // passed on unchanged as the option value of the record.
            int message = -1;
            string actionName = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // Matching is exact and case-sensitive against the platform message names. Each
                // known name maps to the corresponding MessageType member converted to its integer
                // value, for example "Update" becomes the integer of MessageType.Update.
                if (config.PluginContext.MessageName == "Create")
                {
                    message = Convert.ToInt32(MessageType.Create);
                }
                else if (config.PluginContext.MessageName == "Update")
                {
                    message = Convert.ToInt32(MessageType.Update);
                }
                else if (config.PluginContext.MessageName == "Delete")
                {
                    message = Convert.ToInt32(MessageType.Delete);
                }
                else if (config.PluginContext.MessageName == "ModifyAccess")
                {
                    message = Convert.ToInt32(MessageType.ModifyAccess);
                }
                else if (config.PluginContext.MessageName == "Associate")
                {
                    message = Convert.ToInt32(MessageType.Associate);
                }
                else if (config.PluginContext.MessageName == "Disassociate")
                {
                    message = Convert.ToInt32(MessageType.Disassociate);
                }
                else if (config.PluginContext.MessageName == "ReplacePrivilegesRole")
                {
                    message = Convert.ToInt32(MessageType.ReplacePrivilege);
                }

                // The serialized details carry only the target entity name, the same literal that
                // is also passed as the record's entity name.
                ActionDetails actionDetailsObj = new ActionDetails();
                actionDetailsObj.entityName = "lorleza_entityconfigurationmodifyrole";
                actionDetails = actionDetailsObj.Serialize<ActionDetails>();
                // actionName has not been assigned since its declaration, so the record is created
                // with an empty name.
                CreateSyncStatusRecord(actionName, actionDetails, message, "lorleza_entityconfigurationmodifyrole", ref traceLog, config);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
        }


        /// <summary>
        /// To get the metadata value on the basis of the entity name 
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected List<SecurityPrivilegeMetadata> GetPrivilagesData(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the read and write privilege definitions of the given entity, taken from its
            // metadata.
            string methodName = "GetPrivilagesData : ";
            List<SecurityPrivilegeMetadata> privilegeMetadataCollection = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);
                // Created before the request, so a successful call that finds no read or write
                // privilege returns an empty list rather than null.
                privilegeMetadataCollection = new List<SecurityPrivilegeMetadata>();

                // Asking only for the Privileges filter limits the metadata response to the
                // entity's privilege definitions. An unknown logical name makes the service fault,
                // and that fault is rethrown as InvalidPluginExecutionException.
                RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest
                {                    
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Privileges,
                    LogicalName = entityName
                };

                // returns RetrieveEntityResponse
                RetrieveEntityResponse retrieveDocumentLocationEntityResponse =
                    (RetrieveEntityResponse)config.Service.Execute(retrieveEntityRequest);
                foreach (SecurityPrivilegeMetadata item in retrieveDocumentLocationEntityResponse.EntityMetadata.Privileges)
                {
                    // Read and write privilege
                    if (item.PrivilegeType == PrivilegeType.Write || item.PrivilegeType == PrivilegeType.Read)
                    {
                        privilegeMetadataCollection.Add(item);
                    }
                }
                Utility.SetTrace("Got the read and write id.", config, ref traceLog);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            // Reached only on success, since every catch block above rethrows.
            return privilegeMetadataCollection;
        }

        /// <summary>
        /// Method to get the SPService object for the sharepoint site
        /// </summary>
        /// <param name="entityConfigCollection"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        protected SPService InitializeSPServiceObject(EntityCollection entityConfigCollection, PluginConfig config, ref StringBuilder traceLog)
        {
            // Builds an SPService from the aliased connector and site columns of the first record
            // in the collection.
            string methodName = "InitializeSPServiceObject";
            string sharepointID = string.Empty;
            string passwordSecret = string.Empty;
            string sharepoinSiteUrl = string.Empty;
            AliasedValue aliasValue = null;
            SPService sharePointService = null;
            try
            {
                // Returns null when the collection is null or empty, so callers must check the
                // result before using it.
                if (entityConfigCollection != null && entityConfigCollection.Entities.Count > 0)
                {
                    Utility.SetTrace("Inside " + entityConfigCollection.Entities.Count, config, ref traceLog);

                    // Only the first record is read. For a collection from
                    // RetrieveEntityConfigurations, that is the most recently created
                    // configuration. The "connector." prefix is that query's link-entity alias,
                    // and linked columns arrive as AliasedValue, so the value is unwrapped. A
                    // missing column yields an empty id.
                    sharepointID = entityConfigCollection.Entities[0].Attributes.Contains("connector.lorleza_id") ? ((AliasedValue)entityConfigCollection.Entities[0].Attributes["connector.lorleza_id"]).Value.ToString() : string.Empty;
                    Utility.SetTrace(string.Format("Inside {0}: SharePoint ID {1}", methodName, sharepointID), config, ref traceLog);

                    passwordSecret = entityConfigCollection.Entities[0].Attributes.Contains("connector.lorleza_passwordsecret") ? ((AliasedValue)entityConfigCollection.Entities[0].Attributes["connector.lorleza_passwordsecret"]).Value.ToString() : string.Empty;
                    // Only the fact that the secret was read is traced, never its value.
                    Utility.SetTrace(string.Format("Inside {0}: password retrieved", methodName), config, ref traceLog);

                    // Unlike the two reads above, this one uses the indexer without a Contains
                    // check. A record lacking the sharepoint.absoluteurl column raises
                    // KeyNotFoundException. A present but null value leaves aliasValue null, and
                    // reading aliasValue.Value then throws NullReferenceException. The generic
                    // catch rethrows either as InvalidPluginExecutionException.
                    aliasValue = entityConfigCollection.Entities[0].Attributes["sharepoint.absoluteurl"] != null ? (AliasedValue)entityConfigCollection.Entities[0].Attributes["sharepoint.absoluteurl"] : null;
                    sharepoinSiteUrl = Convert.ToString(aliasValue.Value);

                    Utility.SetTrace(string.Format("Inside {0}: SharePoint site Url : {1}", methodName, sharepoinSiteUrl), config, ref traceLog);

                    // The id, secret and URL are passed exactly as read, including empty strings
                    // for columns that were missing.
                    sharePointService = new SPService(sharepointID, passwordSecret, sharepoinSiteUrl);
                    Utility.SetTrace(string.Format("Inside {0} SpService object has been Initialized", methodName), config, ref traceLog);
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            return sharePointService;
        }

        /// <summary>
        /// Method to retrieve all active EntityConfiguration linked with Connector and SharePoint
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveEntityConfigurations(ref StringBuilder traceLog, PluginConfig config)
        {
            // Loads the active entity configurations together with the connector and SharePoint
            // site columns that InitializeSPServiceObject reads.
            string methodName = "RetrieveEntityConfigurations : ";
            EntityCollection entityConfigurationsEntityCollection = null;
            string fetchXML = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The query keeps only active configurations (statecode 0) that have a connector.
                // It inner-joins the connector under the alias "connector" and that connector's
                // SharePoint site under the alias "sharepoint", and sorts newest first by
                // createdon. Because the joins are inner, a configuration whose connector has no
                // site is left out.
                fetchXML = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_entityconfiguration'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_folderpathschema' />
                                <attribute name='lorleza_folderpath' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_automoveattachments' />
                                <attribute name='lorleza_entityconfigurationid' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                <condition attribute='lorleza_connector' operator='not-null' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' link-type='inner' alias='connector'>
                                <attribute name='lorleza_id' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_sharepointsite' />
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='sharepoint'>
                                <attribute name='absoluteurl' />                                 
                                <attribute name='sharepointsiteid' />  
                                  </link-entity>
                                </link-entity>
                              </entity>
                            </fetch>";

                // The full query text is traced so the exact filter used appears in any error log.
                Utility.SetTrace(string.Format("Retrieve EntityConfiguration entity records  Fetch XML {0}", fetchXML), config, ref traceLog);

                entityConfigurationsEntityCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchXML));

                // An empty result is returned as null rather than as an empty collection, so
                // callers must test for null.
                if (entityConfigurationsEntityCollection.Entities.Count != 0)
                {
                    Guid entityConfigurationId = entityConfigurationsEntityCollection.Entities[0].Id;
                }
                else
                {
                    return null;
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            return entityConfigurationsEntityCollection;
        }



        #endregion

        /// <summary>
        /// Fills the ref arguments from the request's input parameters, but only for the
        /// ReplacePrivilegesRole message, compared case-insensitively through ToLower. For any
        /// other message the ref values stay as the caller passed them. Only roleId is assigned
        /// here, and roleName keeps its incoming value.
        /// </summary>
        public void GetInputParameterValue(ref Guid roleId, ref string roleName,
                            ref StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "GetInputParameterValue";
            Entity entityMostRecentImage = null;
            Entity entity = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // REPLACE PRIVILEGE
                if (config.PluginContext.MessageName.ToLower() == "replaceprivilegesrole")
                {
                    // RoleId is read before the Target check, so it is already set when the method
                    // returns early below. The cast throws InvalidCastException if the parameter
                    // does not hold a Guid, and the catch below rewraps that.
                    if (config.PluginContext.InputParameters.Contains("RoleId"))
                    {
                        roleId = (Guid)config.PluginContext.InputParameters["RoleId"];
                    }

                    // A missing Target, or a Target that is not an Entity, ends the method with a
                    // trace entry only. No exception is thrown.
                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Utility.SetTrace(string.Format("{0} No Target exists", methodName), config, ref traceLog);
                        return;
                    }
                    entity = (Entity)config.PluginContext.InputParameters["Target"];
                }
                
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
        }


        /// <summary>
        /// Builds one lorleza_sss_syncstatus record from the four values and creates it through the
        /// organization service. The message value is wrapped in an OptionSetValue, so it must be
        /// defined for that option set column; otherwise the create faults and the fault is
        /// rethrown as InvalidPluginExecutionException.
        /// </summary>
        internal void CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            Entity record = null;
            string methodName = "CreateSyncStatusRecord";

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                record = new Entity("lorleza_sss_syncstatus");
                record["lorleza_name"] = actionName;
                record["lorleza_actiondetails"] = actionDetails;
                record["lorleza_message"] = new OptionSetValue(message);
                record["lorleza_entityname"] = entityName;

                // The id returned by Create is not kept, so the caller learns of success only by
                // the absence of an exception.
                config.Service.Create(record);
                Utility.SetTrace("Sync Status record created.", config, ref traceLog);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null || ex.InnerException.Message == null) ? ex.Message : ex.InnerException.Message);
            }
        }
    }
}
