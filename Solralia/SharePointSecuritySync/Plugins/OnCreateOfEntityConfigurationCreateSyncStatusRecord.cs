/*
 * Runs when an entity configuration record is created. It reads the configured entity name and
 * connector from the target, looks up that connector with its linked SharePoint site, and builds a
 * serialized ActionDetails payload. It then reads the configured entity's Read and Write
 * privileges from metadata, writes two privilege ids back onto the triggering configuration
 * record, and creates a sync status record that carries the payload, message type and connector.
 * Execute does this work only when the user-role check returns rows. Every helper appends to one
 * StringBuilder passed by ref and rethrows failures as InvalidPluginExecutionException, which
 * Execute catches and passes to the error log instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using Solralia.SharePointSecuritySync.Plugins.Helper;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Creates the Sync Status record on create of an Entity Configuration.
    /// </summary>    
    public class OnCreateOfEntityConfigurationCreateSyncStatusRecord : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Label that prefixes the trace lines and the error log entry written by this method.
            string _strExecute = "Execute : ";
            PluginConfig config = null;
            // One trace buffer is created per invocation and passed by ref through every helper,
            // so the error log can receive the whole trail of the call chain.
            StringBuilder traceLog = new StringBuilder();
            EntityCollection collection = null;


            try
            {
                // PluginConfig is built from the service provider; its PluginContext and Service
                // are what every helper below reads from and writes through.
                config = new PluginConfig(serviceProvider);
                Utility.SetTrace(string.Format("Inside  {0}", _strExecute), config, ref traceLog);

                //check logged in user role
                collection = Utility.checkedLoggedInUserRole(config, ref traceLog);
                // Work continues only when the role check returns at least one row. A null or
                // empty collection ends the plug-in quietly, without a license check or any record
                // changes.
                if (collection != null && collection.Entities.Count > 0)
                {
                    //validate license
                    Utility.ValidateLicense(config);

                    //call main function
                    InitiateProcess(ref traceLog, config);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Each of the three catch blocks does the same thing. The inner exception's
                // message is used when present, otherwise the exception's own message, and it goes
                // to the error log together with the full trace text.
                Utility.SetTrace(string.Format("Exited from: {0}.", _strExecute), config, ref traceLog);
                var message = ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message :
                                    ex.Message;
                // Nothing is rethrown after logging, so Execute returns normally whenever
                // CreateErrorLog itself completes.
                Utility.CreateErrorLog(_strExecute, message, 2,
                                            traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // The specific exception types are caught before the general Exception so each
                // reaches its own handler; all three handlers behave the same.
                Utility.SetTrace(string.Format("Exited from: {0}.", _strExecute), config, ref traceLog);
                var message = ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message :
                                    ex.Message;
                Utility.CreateErrorLog(_strExecute, message, 2,
                                            traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strExecute), config, ref traceLog);
                var message = ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message :
                                    ex.Message;
                Utility.CreateErrorLog(_strExecute, message, 2,
                                            traceLog.ToString(), config);
            }
        }



        /// <summary>
        /// This function initiate the process.
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            // Label used in this method's trace lines.
            var _strInitiateProcess = "InitiateProcess";

            //Decide message name.
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _strInitiateProcess), config, ref traceLog);

                // The message name is lowercased here for the trace only. The switch in
                // OnCreateEntityConfiguration compares the exact-case name.
                Utility.SetTrace(string.Format("{0} Message Name : ", _strInitiateProcess) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", _strInitiateProcess) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", _strInitiateProcess) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", _strInitiateProcess) + config.PluginContext.Depth, config, ref traceLog);

                // An empty primary entity id means the context carries no record. The method
                // returns without work and without raising an error.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    Utility.SetTrace("No Record Exists", config, ref traceLog);
                    return;
                }

                OnCreateEntityConfiguration(ref traceLog, config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strInitiateProcess), config, ref traceLog);
                // Each level wraps only the message string in a new
                // InvalidPluginExecutionException. The original exception object is not attached,
                // so Execute receives a plain exception carrying the message text.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strInitiateProcess), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strInitiateProcess), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
        }

        #region Helper Methods/Functions

        /// <summary>
        /// This function creates the Sync Status record for the Entity Configuration.
        /// </summary>
        /// <param name="traceLog">Reference</param>
        /// <param name="config">instance object</param>
        private void OnCreateEntityConfiguration(ref StringBuilder traceLog, PluginConfig config)
        {
            var _strOnCreateEntityConfiguration = "OnCreateEntityConfiguration";
            string entityConfigurationName;
            // messageType starts at 99 and keeps that value for any message name that matches none
            // of the six switch cases.
            var messageType = 99;

            //Declare variables for fetching arguments sent from entitytype configuration.
            string entityName = string.Empty;
            // connector and entityName are filled through ref by GetInputParameterValue.
            EntityReference connector = null;
            string entityconfigurationJson = string.Empty;
            EntityCollection connectors = null;
            // siteCollectionId stays Guid.Empty when the connector lookup returns no row, which
            // produces an empty sharepointSiteId in the payload.
            Guid siteCollectionId = Guid.Empty;
            // Status value written as statuscode on the new sync status record.
            var syncStatus = 966620000;
            string connectorName = "";
            
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _strOnCreateEntityConfiguration), config, ref traceLog);

                // The comparison is exact and case-sensitive. For example, "Create" maps to
                // Convert.ToInt32(MessageType.Create), while "create" would leave messageType at
                // 99.
                switch (config.PluginContext.MessageName)
                {
                    case "Create": messageType = Convert.ToInt32(MessageType.Create); break;
                    case "Update": messageType = Convert.ToInt32(MessageType.Update); break;
                    case "Delete": messageType = Convert.ToInt32(MessageType.Delete); break;
                    case "ModifyAccess": messageType = Convert.ToInt32(MessageType.ModifyAccess); break;
                    case "Associate": messageType = Convert.ToInt32(MessageType.Associate); break;
                    case "Disassociate": messageType = Convert.ToInt32(MessageType.Disassociate); break;
                }

                Utility.SetTrace(string.Format("Inside {0} message {1}", _strOnCreateEntityConfiguration, messageType), config, ref traceLog);
                
                // Sets entityName and connector only for a create message whose Target is an
                // Entity; otherwise both keep their initial values.
                GetInputParameterValue(ref entityName, ref connector, ref traceLog, config);
                // Fetches the connector row by id. Only the first returned row is used below, for
                // the site and the connector name.
                connectors = RetrieveConnectorId(connector.Id, ref traceLog, config);

                //Create the Structure for the ActionDetails JSON
                ActionDetails adJSON = new ActionDetails();
                adJSON.entityName = entityName;
                adJSON.connectorId = connector != null ? connector.Id.ToString() : string.Empty;
                // The configuration id is the plug-in's primary entity id, which is the record
                // whose creation triggered this run.
                adJSON.entityConfigurationId = config.PluginContext.PrimaryEntityId.ToString();
                adJSON.parentDocumentLocation = string.Empty;
                adJSON.parentLocRelativeUrl = string.Empty;
                // Role, privilege and parent-location fields are left null or empty because a
                // configuration create has no values for them.
                adJSON.entityAndRoles = null;
                adJSON.privileges = null;
                adJSON.roleId = string.Empty;

                Utility.SetTrace(string.Format("Inside {0} {1}", _strOnCreateEntityConfiguration, connectors.Entities.Count), config, ref traceLog);

                // Only the first row is read. The fetch orders by createdon descending, so this is
                // the newest matching connector.
                if (connectors.Entities.Count > 0)
                {
                    // The connector's SharePoint site lookup supplies the site collection id
                    // placed in the payload.
                    siteCollectionId = connectors.Entities[0].GetAttributeValue<EntityReference>("lorleza_sharepointsite").Id;
                    connectorName = connectors.Entities[0].GetAttributeValue<string>("lorleza_name");
                }

                // An empty Guid becomes an empty string rather than the all-zero Guid text.
                adJSON.sharepointSiteId = siteCollectionId != Guid.Empty ? siteCollectionId.ToString() : string.Empty;
                adJSON.regardingId = string.Empty;

                //Serialize the ActionDetails JSON to store in Sync Status
                entityconfigurationJson = adJSON.Serialize<ActionDetails>();
                Utility.SetTrace(string.Format("Inside {0} entityConfigurationJSON {1} {2}", _strOnCreateEntityConfiguration, entityconfigurationJson, siteCollectionId), config, ref traceLog);

                // Retrieving the ReadId and WriteId of the Record using MetaData
                List<SecurityPrivilegeMetadata> prvData = GetPrivilagesData(entityName, ref traceLog, config);
                Utility.SetTrace(string.Format("prvData {0}  {1}", _strOnCreateEntityConfiguration, prvData.Count), config, ref traceLog);

                // When no privileges were found, the method ends here without updating the
                // configuration or creating a sync status record.
                if (prvData.Count > 0)
                {
                    // Updating the ReadPrivilageId and WritePrivilageId of EntityConfiguration Table.
                    UpdateEntityConfigurationRecord(Convert.ToString(prvData[0].PrivilegeId), Convert.ToString(prvData[1].PrivilegeId), ref traceLog, config);

                    // Create SyncStatus record.
                    entityConfigurationName = string.Format("{0} Action of {1} - {2}", config.PluginContext.MessageName, entityName, connectorName);

                    Utility.SetTrace(string.Format("Inside {0} connector {1} ", _strOnCreateEntityConfiguration, connector.Id), config, ref traceLog);

                    // The entity name stored on the sync status record is the primary entity name
                    // (the configuration entity). The configured entity's name appears only in the
                    // payload and in the action name. The returned sync status id is not used
                    // here.
                    CreateSyncStatusRecord(entityConfigurationName, entityconfigurationJson, messageType, config.PluginContext.PrimaryEntityName,
                                           syncStatus, config.PluginContext.PrimaryEntityId, connector.Id, ref traceLog, config);
                    Utility.SetTrace(string.Format("Inside {0} Sync Status record for {1} document location has been Created.", _strOnCreateEntityConfiguration, entityName), config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strOnCreateEntityConfiguration), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strOnCreateEntityConfiguration), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strOnCreateEntityConfiguration), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This function is used to getting the input paramaters.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="connector"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        public void GetInputParameterValue(ref string entityName, ref EntityReference connector, ref StringBuilder traceLog, PluginConfig config)
        {
            // Label used in this method's trace lines.
            var _strGetInputParameterValues = "GetInputParameterValue";
            Entity entity = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _strGetInputParameterValues), config, ref traceLog);

                // Here the message name is compared in lowercase, so any casing of "create"
                // passes. The switch in OnCreateEntityConfiguration is stricter.
                if (config.PluginContext.MessageName.ToLower() == "create")
                {
                    // A missing Target, or one that is not an Entity, returns early and leaves
                    // both ref outputs unchanged.
                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Utility.SetTrace(string.Format("{0} No Target exists", _strGetInputParameterValues), config, ref traceLog);
                        return;
                    }

                    entity = (Entity)config.PluginContext.InputParameters["Target"];

                    // The configured entity's logical name; an empty string when the attribute is
                    // absent from the target.
                    entityName = entity.Attributes.Contains("lorleza_entityname") ? entity.GetAttributeValue<string>("lorleza_entityname") : string.Empty;

                    Utility.SetTrace(string.Format("Inside{0} entityName {1} ", _strGetInputParameterValues, entityName), config, ref traceLog);

                    // The connector lookup from the target, or null when the attribute is absent.
                    connector = entity.Attributes.Contains("lorleza_connector") ?
                                        entity.GetAttributeValue<EntityReference>("lorleza_connector") : null;

                    Utility.SetTrace(string.Format("Inside{0} connector {1} {2} .", _strGetInputParameterValues, connector, connector.Id), config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strGetInputParameterValues), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strGetInputParameterValues), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strGetInputParameterValues), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Returning the Read and Write privileges of the entity.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected List<SecurityPrivilegeMetadata> GetPrivilagesData(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            // Label and result holder; the list is created inside the try block, so a normal
            // return always hands back a non-null list.
            List<SecurityPrivilegeMetadata> privileges = null;
            var _strGetReadWriteId = "GetPrivilagesData : ";
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", _strGetReadWriteId), config, ref traceLog);
                privileges = new List<SecurityPrivilegeMetadata>();

                // Asks the organization service for the named entity's metadata with its privilege
                // definitions included.
                RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest
                {
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Privileges,
                    LogicalName = entityName
                };

                // Any failure from this call, such as an unknown logical name, is caught below and
                // rewrapped with its message.
                RetrieveEntityResponse retrieveResponse = (RetrieveEntityResponse)config.Service.Execute(retrieveEntityRequest);

                Utility.SetTrace(string.Format("entityMetaData.EntityMetadata.OwnershipType {0}.", retrieveResponse.EntityMetadata.OwnershipType), config, ref traceLog);

                // Only entities whose ownership is neither OrganizationOwned nor None contribute
                // privileges. A user-owned entity such as account qualifies, and its Read and
                // Write privileges are collected.
                if (retrieveResponse.EntityMetadata.OwnershipType != OwnershipTypes.OrganizationOwned && retrieveResponse.EntityMetadata.OwnershipType != OwnershipTypes.None)
                {
                    foreach (SecurityPrivilegeMetadata property in retrieveResponse.EntityMetadata.Privileges)
                    {
                        // Other privilege types, such as Create, Delete, Append, Assign and Share,
                        // are skipped, so at most the Read and Write entries enter the list.
                        if (property.PrivilegeType == PrivilegeType.Write || property.PrivilegeType == PrivilegeType.Read)
                        {
                            privileges.Add(property);
                        }
                    }
                    Utility.SetTrace("Got the read and write id.", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strGetReadWriteId), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strGetReadWriteId), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strGetReadWriteId), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }

            return privileges;
        }

        /// <summary>
        /// This function Creates the Sync Status Record.
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="actionDetails"></param>
        /// <param name="message"></param>
        /// <param name="entityName"></param>
        /// <param name="status"></param>
        /// <param name="entityConfigurationId"></param>
        /// <param name="connectorId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, int status, Guid entityConfigurationId, Guid connectorId, ref StringBuilder traceLog, PluginConfig config, string parentExecuteActionId = "")
        {
            Entity syncStatus = null;
            // Label used in this method's trace lines.
            var _strCreateSyncStatusRecord = "CreateSyncStatusRecord";
            Guid syncStatusId = Guid.Empty;

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", _strCreateSyncStatusRecord), config, ref traceLog);
                // Builds the new sync status row in memory; nothing is saved until Service.Create
                // below.
                syncStatus = new Entity("lorleza_sss_syncstatus");

                syncStatus["lorleza_name"] = actionName;
                syncStatus["lorleza_actiondetails"] = actionDetails;
                // The message type and the status are wrapped as option set values because the
                // target columns are choice fields.
                syncStatus["lorleza_message"] = new OptionSetValue(message);
                syncStatus["lorleza_entityname"] = entityName;
                // Links the sync status record back to the entity configuration that triggered it,
                // and on the next lines to the connector.
                syncStatus["lorleza_entityconfiguration"] = new EntityReference("lorleza_entityconfiguration", entityConfigurationId);
                syncStatus["statuscode"] = new OptionSetValue(status);
                syncStatus["lorleza_connector"] = new EntityReference("lorleza_connector", connectorId);
                // A parent sync status link is set only when a parent id string is supplied. new
                // Guid throws FormatException on malformed text, which the general catch rewraps.
                if (!String.IsNullOrEmpty(parentExecuteActionId))
                {
                    syncStatus["lorleza_syncstatus"] = new EntityReference("lorleza_sss_syncstatus", new Guid(parentExecuteActionId));
                }

                // Service.Create saves the row and returns its new id, which this method returns
                // to the caller.
                syncStatusId = config.Service.Create(syncStatus);
                Utility.SetTrace("Sync Status record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strCreateSyncStatusRecord), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strCreateSyncStatusRecord), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strCreateSyncStatusRecord), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }

            return syncStatusId;
        }

        /// <summary>
        /// This function Update entity configuration record.
        /// </summary>
        /// <param name="readId"></param>
        /// <param name="writeId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        internal void UpdateEntityConfigurationRecord(string readId, string writeId, ref StringBuilder traceLog, PluginConfig config)
        {
            Entity entityConfiguration = null;
            // Label used in this method's trace lines.
            var _strUpdateEntityConfigurationRecord = "UpdateEntityConfigurationRecord";

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", _strUpdateEntityConfigurationRecord), config, ref traceLog);
                // The entity object holds only an Id and two columns, so Update changes just those
                // two fields on the existing record.
                entityConfiguration = new Entity("lorleza_entityconfiguration");
                // Targets the record whose creation started this plug-in, taken from the context
                // rather than from a parameter.
                entityConfiguration.Id = config.PluginContext.PrimaryEntityId;

                // The privilege ids are stored as their Guid string form, as converted by the
                // caller.
                entityConfiguration["lorleza_prvreadid"] = readId;
                entityConfiguration["lorleza_prvwriteid"] = writeId;

                config.Service.Update(entityConfiguration);
                Utility.SetTrace("Entity Configuration record Updated.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strUpdateEntityConfigurationRecord), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strUpdateEntityConfigurationRecord), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strUpdateEntityConfigurationRecord), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Retrieving the SharepointSite Name And Connector Id 
        /// </summary>
        /// <param name="connectorId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveConnectorId(Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Label used in this method's trace lines.
            var _strRetrieveConnectorId = "RetrieveConnectorId : ";
            EntityCollection query = null;
            string fetchXmlQuery = "";
            try
            {
                //Fetching Connector Details from Connector ID
                Utility.SetTrace(string.Format("Inside {0}", _strRetrieveConnectorId), config, ref traceLog);
                // string.Format inserts the connector Guid at {0}; the XML uses no other braces,
                // so no escaping is needed. Rows must match both the connector id and the given
                // status code, and the inner link to sharepointsite drops connectors with no
                // linked site.
                fetchXmlQuery = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='lorleza_connector' >
                                    <attribute name='statuscode' />
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_sharepointsite' />
                                    <attribute name='lorleza_id' />
                                    <attribute name='lorleza_name' />
                                     <attribute name='createdon' />
                                     <attribute name='lorleza_passwordsecret' />
                                    <order attribute='createdon' descending='true' />
                                    <filter type='and' >
                                        <condition attribute='lorleza_connectorid' operator='eq' value='{0}' />
                                        <condition attribute='statuscode' operator='eq' value='966620000' />
                                    </filter>
                                    <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='aq' >
                                    <attribute name = 'absoluteurl' /> 
                                    <attribute name='sharepointsiteid' />
                                    </link-entity>
                                </entity>
                            </fetch>", connectorId);
                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", fetchXmlQuery), config, ref traceLog);
                // RetrieveMultiple runs the fetch and returns a collection that may be empty.
                query = config.Service.RetrieveMultiple(new FetchExpression(fetchXmlQuery));

                // The early return and the final return hand back the same collection, so callers
                // get an empty collection, not null, when no connector matches.
                if (query.Entities.Count > 0)
                {
                    var uniqueId = query.Entities[0].Id;
                    return query;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strRetrieveConnectorId), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strRetrieveConnectorId), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _strRetrieveConnectorId), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                                    ex.InnerException.Message : ex.Message);
            }
            return query;
        }
        #endregion
    }
}
