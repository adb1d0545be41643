/*
 * Creates a SharePoint group whenever a group record is created in CRM, then writes the new
 * SharePoint group id and a matching permission id back onto that record. Execute checks the
 * calling user's roles and the license, then hands off to InitiateProcess, which calls
 * CreateGroupInSP. CreateGroupInSP reads the group name, business unit and entity configuration
 * from the Target, loads the newest matching connector and its SharePoint site URL, calls
 * Core.CreateGroup, picks a permission by name, and updates the record. Every method appends to
 * one shared StringBuilder trace passed by ref, so Execute can attach the whole trace to any error
 * log it writes.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using System.ServiceModel;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Microsoft.Xrm.Sdk.Query;
using System.Runtime.Serialization.Json;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Plugin entry class; keeps no instance state, and everything a run needs travels through the
    /// PluginConfig and trace arguments.
    /// </summary>
    public class OnCreateGroupCreateGroupInSP : IPlugin
    {
        /// <summary>
        /// This function responses actions that will be taken on Execute Event
        /// <param name="serviceProvider">Service Provider which contains Services</param>        
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Prefix used in trace lines and as the source label for the error log.
            string LogText = "Execute : ";
            // Declared outside the try so the catch blocks can still pass it to SetTrace and
            // CreateErrorLog; it stays null if the PluginConfig constructor throws.
            PluginConfig config = null;
            StringBuilder traceLog = new StringBuilder();
            EntityCollection userRoleECol = null;
            try
            {
                config = new PluginConfig(serviceProvider);
                Utility.SetTrace(string.Format("Inside  {0}", LogText), config, ref traceLog);
                // The sync runs only when this call returns at least one role row for the
                // logged-in user; a null or empty result ends Execute silently.
                userRoleECol = Utility.checkedLoggedInUserRole(config, ref traceLog);
                if (userRoleECol != null && userRoleECol.Entities.Count > 0)
                {
                    // The license check runs before any CRM or SharePoint work, so a failure here
                    // skips InitiateProcess and lands in the catch blocks below.
                    Helper.Utility.ValidateLicense(config);
                    InitiateProcess(config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> orgEx)
            {
                // Each catch in Execute logs and does not rethrow, so a failure in the shown code
                // does not surface as a plugin exception from this method.
                Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);

                // Helper methods rethrow as a new InvalidPluginExecutionException that carries
                // only a message and no inner exception, so at this level the Message holds the
                // original text and is what gets logged.
                string strLogException = orgEx.InnerException != null && orgEx.InnerException.Message != null
                    ? orgEx.InnerException.Message : orgEx.Message;

                // Writes the error with severity code 2 and the full trace collected so far; all
                // three catch blocks log the same way.
                Utility.CreateErrorLog(LogText, strLogException, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException invalidPluginEx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);

                string strLogException = invalidPluginEx.InnerException != null && invalidPluginEx.InnerException.Message != null
                    ? invalidPluginEx.InnerException.Message : invalidPluginEx.Message;

                Utility.CreateErrorLog(LogText, strLogException, 2, traceLog.ToString(), config);
            }
            catch (Exception exception)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);

                string strLogException = exception.InnerException != null && exception.InnerException.Message != null
                    ? exception.InnerException.Message : exception.Message;

                Utility.CreateErrorLog(LogText, strLogException, 2, traceLog.ToString(), config);
                
            }
        }

        /// <summary>
        /// Initiate the process of check if PrimaryId is greater, than Empty.
        /// </summary>
        /// <param name="config">Configuration</param>
        /// <param name="traceLog">Logging object</param>
        private void InitiateProcess(PluginConfig config, ref StringBuilder traceLog)
        {
            // InitiateProcess logs the context, guards against a missing record id and delegates
            // to CreateGroupInSP.
            string LogText = "InitiateProcess : ";
            try
            {
                Helper.Utility.SetTrace(string.Format("Inside {0}", LogText), config, ref traceLog);
                // The lowered message name is only traced here; the create check itself happens in
                // GetInputParameterValue.
                Helper.Utility.SetTrace(string.Format("{0} Message Name : ", LogText) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Helper.Utility.SetTrace(string.Format("{0} Primary EntityId : ", LogText) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Helper.Utility.SetTrace(string.Format("{0} Primary Entity Name : ", LogText) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Helper.Utility.SetTrace(string.Format("{0} Depth : ", LogText) + config.PluginContext.Depth, config, ref traceLog);

                {  // If PrimaryId is Equal to Empty        
                    // Without a record id there is nothing to write the SharePoint group id back
                    // to, so the method stops before contacting SharePoint.
                    if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                    {
                        Helper.Utility.SetTrace("No Record Exists", config, ref traceLog);
                        return;
                    }

                    //Check weather connector record exist or not, if exist then CreateSiteGroup in SharePoint.
                    Helper.Utility.SetTrace(" Create Group in SP" , config, ref traceLog);
                    CreateGroupInSP(config, ref traceLog);
                    
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                // The inner exception's message is preferred when present. The new exception has
                // no inner exception, so the same text passes unchanged through each caller's
                // identical catch up to Execute.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// CreateGroup in SharePoint.
        /// </summary>
        /// <param name="config">Configuration</param>
        /// <param name="traceLog">Logging object</param>
        public void CreateGroupInSP(PluginConfig config, ref StringBuilder traceLog)
        {
            // Locals collected here feed the Connector object and the final update of the group
            // record.
            string LogText = "CreateGroupInSP";
            string groupName = string.Empty;
            string buName = string.Empty;
            EntityReference entityConfig = null;
            EntityCollection colConnector = null;
            string siteUrl = string.Empty;
            string userId = string.Empty;
            string userPwd = string.Empty;
            string note = "";
            AliasedValue aliasSPSite = null;
            // Set only from Core.CreateGroup and then written back to CRM as a string.
            int GroupId;
            EntityCollection permissionColl = null;
            // Stays empty when no permission name matches, and the empty value is still written to
            // the record.
            string readPermission = string.Empty;
            Connector conectorObj = new Connector();
            Core core = new Core();
            try
            {
                Helper.Utility.SetTrace("Create Group in SharePoint", config, ref traceLog);
                Helper.Utility.SetTrace(string.Format("Inside {0}", LogText), config, ref traceLog);

                //Get Group Name
                GetInputParameterValue(ref groupName, ref buName,ref entityConfig, config, ref traceLog);
                // Relies on GetInputParameterValue having set entityConfig from the Target's
                // entity configuration lookup.
                Helper.Utility.SetTrace(string.Format("Entity config {0}", entityConfig.Id), config, ref traceLog);
               //Retrieve Connector Record by matching entity configuration name
                colConnector = RetrieveConnectorRecord(entityConfig, config, ref traceLog);
                // RetrieveConnectorRecord returns null when no connector matches, so a group with
                // no active connector gets no SharePoint group and no update.
                if (colConnector != null && colConnector.Entities.Count > 0)
                {
                    Helper.Utility.SetTrace(string.Format("Inside If {0}", colConnector.Entities.Count), config, ref traceLog);
                    // Entities[0] is the most recently created matching connector because the
                    // query sorts by createdon descending; any older matches are ignored.
                    userId = colConnector.Entities[0].Contains("lorleza_id") && colConnector.Entities[0].Attributes["lorleza_id"] != null ? (string)colConnector.Entities[0].Attributes["lorleza_id"] : null;
                    userPwd = colConnector.Entities[0].Contains("lorleza_passwordsecret") && colConnector.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)colConnector.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                    // The site URL comes from the linked sharepointsite row aliased 'aq', so it
                    // arrives as an AliasedValue under the key "aq.absoluteurl" and must be
                    // unwrapped through Value.
                    aliasSPSite = colConnector.Entities[0].Attributes["aq.absoluteurl"] != null ? (AliasedValue)colConnector.Entities[0].Attributes["aq.absoluteurl"] : null;
                    siteUrl = Convert.ToString(aliasSPSite.Value);
                    Helper.Utility.SetTrace(string.Format("SHAREPOINT site URL {0}", siteUrl), config, ref traceLog);


                    //For setting connection.

                    conectorObj.absolute_url = siteUrl;
                    // The option set's integer is cast straight to AuthType; when the field is
                    // absent the value is 0 cast to AuthType.
                    conectorObj.auth_type_value = colConnector.Entities[0].Contains("lorleza_authtype") && colConnector.Entities[0].Attributes["lorleza_authtype"] != null ? (AuthType)((OptionSetValue)colConnector.Entities[0].Attributes["lorleza_authtype"]).Value : 0;

                    conectorObj.id = userId;
                    conectorObj.secret = userPwd;
                    conectorObj.connector_id = colConnector.Entities[0].Id.ToString();
                    // Stores the id of the record referenced by lorleza_authenticatedby as a
                    // string, or null when the lookup is empty.
                    conectorObj.authenticatedby = colConnector.Entities[0].Contains("lorleza_authenticatedby") && colConnector.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)colConnector.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                    Helper.Utility.SetTrace("", config, ref traceLog);
                    // The description embeds the business unit name, e.g. a unit named "Sales"
                    // gives "This Sales Group is created for Internal purpose ..."; with no unit,
                    // GetInputParameterValue supplies "Organization Level".
                    note = "This " + buName + " Group is created for Internal purpose regarding SharePoint CRM Sync. DO NOT MODIFY OR DELETE!";
                    Helper.Utility.SetTrace(string.Format("group Name {0}", groupName), config, ref traceLog);
                    Helper.Utility.SetTrace(string.Format("group Description {0}", note), config, ref traceLog);
                    // Creates the group in SharePoint with the connector settings and returns its
                    // numeric id, which is later stored on the CRM record.
                    GroupId = core.CreateGroup(conectorObj, groupName, note, config, ref traceLog);
                    // Loads the permission rows linked to the same connector that was used to
                    // create the group.
                    permissionColl = RetrievePermissionRecords(colConnector.Entities[0].Id, config, ref traceLog);
                    // Both checks are case-sensitive substring matches on the group name. Within a
                    // loop the last matching row wins, and rows come sorted by name ascending.
                    // Example: the group "hr-read" with permissions "full read" and "read" ends
                    // with the id of "read".
                    if (groupName.Contains("read"))
                    {
                        for (int permissionrecords = 0; permissionrecords < permissionColl.Entities.Count; permissionrecords++)
                        {
                            if (permissionColl.Entities[permissionrecords].GetAttributeValue<string>("lorleza_name").Contains("read"))
                            {  
                               
                                readPermission = permissionColl.Entities[permissionrecords].GetAttributeValue<string>("lorleza_permissionid");
                            }
                        }
                    }
                    // This block runs after the read block, so a name containing both "read" and
                    // "write" ends up with the write permission id. The result still goes into the
                    // variable named readPermission.
                    if (groupName.Contains("write"))
                    {
                        for (int x = 0; x < permissionColl.Entities.Count; x++)
                        {
                            if (permissionColl.Entities[x].GetAttributeValue<string>("lorleza_name").Contains("write"))
                            {
                                readPermission =permissionColl.Entities[x].GetAttributeValue<string>("lorleza_permissionid");

                            }
                        }
                    }

                    //Update Group ID bakk in Group Entity Record at CRM Side.
                    UpdateGroupEntityRecord(config.PluginContext.PrimaryEntityId, GroupId, readPermission,config, ref traceLog);


                    Helper.Utility.SetTrace(string.Format("Inside {0}: Group with name {1} has been updated.", LogText, groupName), config, ref traceLog);
                }                                        
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Get Input Parameter
        /// </summary>
        /// <param name="groupName">Contains Group Name</param>
        /// <param name="entityConfig">Contains Entity configuration Name</param>
        /// <param name="config">Configuration</param>
        /// <param name="traceLog">Logging object</param>
        public void GetInputParameterValue( ref string groupName,ref string buName, ref EntityReference entityConfig, PluginConfig config, ref StringBuilder traceLog)
        {
            // GetInputParameterValue fills the caller's ref variables from the Target entity;
            // outside a create message they keep whatever values the caller passed in.
            string LogText = "GetInputParameterValue";
            Entity entity = null;
            EntityReference entBu = null;
            try
            {
                Helper.Utility.SetTrace(string.Format("Inside {0}", LogText), config, ref traceLog);
                Helper.Utility.SetTrace(string.Format("Message Name : {0}", config.PluginContext.MessageName), config, ref traceLog);
                // The check lowercases the message name, so any casing of "Create" passes.
                if (config.PluginContext.MessageName.ToLower() == "create")
                {
                     // Checks if Target parameter is available to get Xrm.Sdk.Entity record
                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Helper.Utility.SetTrace(string.Format("{0} No Target exists", LogText), config, ref traceLog);
                        return;
                    }
                    Helper.Utility.SetTrace(string.Format("{0} Target exists", LogText), config, ref traceLog);
                    entity = (Entity)config.PluginContext.InputParameters["Target"];   // Get Target parameter
                    // An absent name yields string.Empty, which then matches neither "read" nor
                    // "write" in CreateGroupInSP.
                    groupName = entity.Attributes.Contains("lorleza_name") ? entity.GetAttributeValue<string>("lorleza_name") : string.Empty;
                    Helper.Utility.SetTrace(string.Format("Inside {0}: GroupId : {1}", LogText, groupName), config, ref traceLog);
                    
                     //Get Entity Configuration.
                    entityConfig = entity.Attributes.Contains("lorleza_entityconfiguration") ? entity.GetAttributeValue<EntityReference>("lorleza_entityconfiguration") : null;
                    Helper.Utility.SetTrace(string.Format("Inside {0}: entity configuration : {1}", LogText, entityConfig.Id), config, ref traceLog);

                    // Get Business Unit.
                    entBu = entity.Attributes.Contains("lorleza_businessunit") ? entity.GetAttributeValue<EntityReference>("lorleza_businessunit") : null;
                    if (entBu != null)
                    {
                        Helper.Utility.SetTrace(string.Format("Inside {0}: Business unit name : {1}", LogText, entBu.Id), config, ref traceLog);
                        // Fetches only the name column of the referenced business unit, using the
                        // lookup's own logical name so the call follows whatever entity it points
                        // to.
                        var entBU = config.Service.Retrieve(entBu.LogicalName, entBu.Id, new ColumnSet("name"));
                        // A business unit without a name value gives an empty buName rather than
                        // the fallback label.
                        buName = entBU.Contains("name") ? entBU.Attributes["name"].ToString() : string.Empty;
                    }
                    else
                    {
                        // With no business unit on the group, the description says the group is at
                        // organization level.
                        buName = "Organization Level";
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
      

        /// <summary>
        /// Retrieve Connector records by Eqaulant with Entity Config Guid.
        /// </summary>
        /// <param name="entityConfig">EntityReference of Entity Configuration</param>
        /// <param name="config">Configuration</param>
        /// <param name="traceLog">Logging object</param>
        public EntityCollection RetrieveConnectorRecord(EntityReference entityConfig, PluginConfig config, ref StringBuilder traceLog)
        {
            string LogText = "RetrieveConnectorRecord : ";
            // Holds the query result; it is returned only when at least one connector matched.
            EntityCollection upload = null;

            string fetchConnector = "";
            try
            {
                Helper.Utility.SetTrace(string.Format("Inside {0}", LogText), config, ref traceLog);
                // Selects connectors with the given status code that are linked through an inner
                // join to the given entity configuration while that configuration has statecode 0.
                // A second inner join pulls the SharePoint site's absoluteurl under alias 'aq'.
                // Results are newest first, and a connector with no linked site is dropped by the
                // inner join.
                fetchConnector = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='lorleza_sharepointsite' />
                                <attribute name='lorleza_authenticatedby' />
                                <attribute name='lorleza_connectorid' />
                            <attribute name='lorleza_authtype' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and' >
                                <condition attribute='statuscode' operator='eq' value='966620000' />
                                </filter>
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_connector' to='lorleza_connectorid' link-type='inner' alias='ap'>
                                  <filter type='and'>
                                    <condition attribute='lorleza_entityconfigurationid' operator='eq' value='{0}' />
                                    <condition attribute='statecode' operator='eq' value='0' />
                                  </filter>
                                </link-entity>
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='aq' >
                                <attribute name = 'absoluteurl' /> 
                                <attribute name='sharepointsiteid' />
                            </link-entity>
                           </entity>
                            </fetch>",
                entityConfig.Id);
                // The full FetchXML is traced, so the exact query that ran can be read from the
                // error log.
                Helper.Utility.SetTrace(string.Format("Retrieve Entity config records Fetch XML {0}",fetchConnector), config, ref traceLog);
                upload = config.Service.RetrieveMultiple(new FetchExpression(fetchConnector));
                // An empty result is turned into null so that the caller's single null-or-empty
                // check covers it.
                if (upload.Entities.Count == 0)
                {
                    Helper.Utility.SetTrace(string.Format("Inside {0} connector collection is 0", LogText), config, ref traceLog);
                    return null;
                }



            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return upload;
        }

        /// <summary>
        /// RetrievePermissionRecords returns every permission row linked to one connector, sorted
        /// by name ascending; unlike the connector query, an empty result is returned as an empty
        /// collection, not null.
        /// </summary>
        public EntityCollection RetrievePermissionRecords(Guid connectorId, PluginConfig config, ref StringBuilder traceLog)
        {
            string LogText = "RetrievePermissionRecords : ";
            EntityCollection permissionCol = null;

            string fetchPermissions = "";
            try
            {
                Helper.Utility.SetTrace(string.Format("Inside {0}", LogText), config, ref traceLog);
                // The connector id fills the {0} placeholder in the inner join condition, so only
                // that connector's permissions come back; the ascending name order decides which
                // row the read/write loops pick last.
                fetchPermissions = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_ssspermission'>
                                <attribute name='lorleza_name' />
                                <attribute name='createdon' />
                                <attribute name='lorleza_permissionid' />
                                <attribute name='lorleza_ssspermissionid' />
                                <order attribute='lorleza_name' descending='false' />
                                <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' link-type='inner' alias='ad'>
                                  <filter type='and'>
                                    <condition attribute='lorleza_connectorid' operator='eq'  value='{0}' />
                                  </filter>
                                </link-entity>
                              </entity>
                            </fetch>",
                connectorId);


                Helper.Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", fetchPermissions), config, ref traceLog);
                // The collection is returned as-is; the caller scans all of it, so its size
                // matters only to the loop.
                permissionCol = config.Service.RetrieveMultiple(new FetchExpression(fetchPermissions));
                
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return permissionCol;
        }

        /// <summary>
        /// Update Group Record after successful Group creation from SharePoint Side.
        /// </summary>
        /// <param name="GroupGuid">ID of Group Entity</param>
        /// <param name="grpSPID">ID of Group after push from CRM Side</param>
        /// <param name="permissionId">ID of the SharePoint permission</param>
        /// <param name="config">Configuration</param>
        /// <param name="traceLog">Logging object</param>
        public void UpdateGroupEntityRecord(Guid groupGuid, int grpSPID,string permissionId, PluginConfig config, ref StringBuilder traceLog)
        {
            // UpdateGroupEntityRecord writes the two SharePoint-derived values onto an existing
            // lorleza_sssgroup record.
            string LogText = "UpdateGroupEntityRecord";
            Entity entity = null;
            try
            {
                // Appends to the trace directly rather than through SetTrace, so these lines may
                // be handled differently from the others.
                traceLog.AppendLine(string.Format("Function inside {0}.", LogText));
                // A new Entity that carries only the id and two attributes means Update changes
                // just those two columns and leaves the rest of the record as it is.
                entity = new Entity("lorleza_sssgroup");
                entity.Id = groupGuid;
                // The integer SharePoint id is stored as text, e.g. 42 becomes "42".
                entity["lorleza_groupid"] = Convert.ToString(grpSPID);
                // Can be an empty string when no permission name matched the group name in
                // CreateGroupInSP.
                entity["lorleza_permissionid"] = permissionId;
                // Updates the same record that triggered the plugin; a fault here is rethrown to
                // CreateGroupInSP and in the end logged by Execute.
                config.Service.Update(entity);
                traceLog.AppendLine("Group record is updated.");
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", LogText), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
    }
}
