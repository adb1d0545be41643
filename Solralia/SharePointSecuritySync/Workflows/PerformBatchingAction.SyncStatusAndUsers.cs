/*
 * Reads connector-scoped configuration with FetchXML, writes sync status records, and moves users
 * into a SharePoint group in two stages. UpdateUsersRecord loads the connector and makes sure it
 * has a stored SharePoint group id, creating the group and saving its id to the connector if
 * needed. It then writes one sync status record per user, each carrying a serialized ActionDetails
 * tagged "updateusersconndetails". UpdateUsersRecordConnectionDetails takes such a payload, adds
 * its user list to the group through Core, and creates or updates a connection details record with
 * the returned SharePoint user id. Every method appends to the shared traceLog through
 * Utility.SetTrace and rethrows failures as InvalidPluginExecutionException.
 */
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Text;


namespace Solralia.SharePointSecuritySync.Workflows
{
    public partial class PerformBatchingAction
    {

        #region Retrieve Entity Configuration Methods

        /// <summary>
        /// Retrieves the entityconfiguration collection for config
        /// </summary>

        public EntityCollection RetrieveEntityConfigurationBasedOnConnector(string connectorId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string methodName = "RetrieveEntityConfigurationFromEntityName";
            
            string fetch = "";
            EntityCollection ecEntConfig = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // The query selects only active (statecode 0) entity configuration records for the
                // connector, newest createdon first, so Entities[0] is the most recently created
                // one. SecurityElement.Escape encodes quotes, ampersands and angle brackets as XML
                // entities, so they cannot end the value attribute.
                fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                                  <condition attribute='lorleza_connector' operator='eq' value='{0}' />
                                  <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                              </entity>
                            </fetch>", SecurityElement.Escape(connectorId));
                ecEntConfig = config.Service.RetrieveMultiple(new FetchExpression(fetch));
                Utility.SetTrace(string.Format("Got EntityConfiguration collection. {0}", ecEntConfig.Entities.Count), config, ref traceLog);

                // An empty result becomes null, so callers get either null or a non-empty
                // collection and must test for null rather than for Count.
                if (ecEntConfig.Entities.Count == 0)
                {
                    ecEntConfig = null;
                    Utility.SetTrace("Entity Configuration is null", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // The inner exception's message is used when there is one, otherwise the fault's
                // own message. Only that text survives the rethrow; the original type and stack
                // trace are dropped.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // A plugin exception raised inside the try is wrapped again, keeping only the
                // message as chosen above.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // Every other failure, such as a malformed FetchXML response, is turned into
                // InvalidPluginExecutionException, the exception type the Dataverse platform
                // reports back to the caller.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // Either null, after a trace entry saying so, or at least one active configuration.
            return ecEntConfig;
        }

        #endregion Retrieve Entity Configuration Methods

        #region Retrieve Group
        /// <summary>
        /// Retrieves the group collection for config
        /// </summary>



        public EntityCollection RetrieveGroupsBasedOnConnector(string connectorId,string entityName,string groupName, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string methodName = "RetrieveGroupsBasedOnConnector";
            string fetch = "";
            EntityCollection ecGroups = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // Placeholders are filled in order: {0} group name, {1} entity name, {2} connector
                // id. A group matches on its exact name, through an inner join to an active entity
                // configuration for entityName, which in turn must link to the given connector.
                // Because both links are inner, a group whose configuration is inactive, missing,
                // or tied to another connector is left out. Results are sorted by group name
                // ascending.
                fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_sssgroup'>
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_businessunit' />
                                <attribute name='lorleza_user' />
                                <attribute name='lorleza_sssgroupid' />
                                <order attribute='lorleza_name' descending='false' />
                                <filter type='and'>
                                <condition attribute='lorleza_name' operator='eq' value='{0}' />
                                </filter>
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='as'>
                                  <filter type='and'>
                                    <condition attribute='lorleza_entityname' operator='eq' value='{1}' />
                                    <condition attribute='statecode' operator='eq' value='0' />
                                  </filter>
                                  <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' link-type='inner' alias='at'>
                                    <filter type='and'>
                                      <condition attribute='lorleza_connectorid' operator='eq' value='{2}' />
                                    </filter>
                                  </link-entity>
                                </link-entity>
                              </entity>
                            </fetch>", SecurityElement.Escape(groupName), SecurityElement.Escape(entityName), SecurityElement.Escape(connectorId));
                ecGroups = config.Service.RetrieveMultiple(new FetchExpression(fetch));
                Utility.SetTrace(string.Format("Got Group collection. {0}", ecGroups.Entities.Count), config, ref traceLog);

                // As with the configuration lookup, no match gives null rather than an empty
                // collection.
                if (ecGroups.Entities.Count == 0)
                {
                    ecGroups = null;
                    Utility.SetTrace("Group Collection is null", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // The catch blocks follow the same pattern: trace the exit, then rethrow with the
                // inner message if present.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return ecGroups;
        }
        #endregion Retrieve Group

        #region Create Sync Status Methods

        #region Sync Status methods

        /// <summary>
        /// Creates the sync status record to notify JS at client
        /// </summary>

        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message,string entityName, string connectorId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            Entity syncStatus = null;
            string methodName = "CreateSyncStatusRecord";
            Guid syncStatusGuid = Guid.Empty;

            try
            {
                // The trace records the option-set message value and connector id, so each queued
                // status can be matched to its caller in the log.
                Utility.SetTrace(string.Format("Function inside {0} {1} {2}.", methodName, message, connectorId), config, ref traceLog);
                syncStatus = new Entity("lorleza_sss_syncstatus");
                syncStatus["lorleza_name"] = actionName;
                syncStatus["lorleza_actiondetails"] = actionDetails;
                // new Guid throws for a null or non-GUID connectorId. The general catch below
                // turns that into InvalidPluginExecutionException, and no record is created.
                syncStatus["lorleza_connector"] = new EntityReference("lorleza_connector", new Guid(connectorId));
                // The message code is stored as an option set value; UpdateUsersRecord always
                // passes 1.
                syncStatus["lorleza_message"] = new OptionSetValue(message);
                syncStatus["lorleza_entityname"] = entityName;
                // Create returns the new record's id. Because every failure throws, a normal
                // return always carries that id.
                syncStatusGuid = config.Service.Create(syncStatus);

                Utility.SetTrace("Sync Status record created.", config, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return syncStatusGuid;
        }

        #endregion Sync Status methods

        #endregion Create Sync Status Methods

        #region Users


        /// <summary>
        ///  Updates Users record
        /// </summary>
        public void UpdateUsersRecord(Guid connectorId, EntityCollection usersCollection, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string methodName = "UpdateUsersRecord";
            EntityCollection connCollection = null;
            SPUser spUser = new SPUser();
            Connector connDetails = new Connector();
            string spUserJson = string.Empty;
            // Core carries out the SharePoint calls used below: creating the group and adding
            // users to it.
            Core objCore = new Core();

            try
            {

                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // If no connector record comes back, the method ends quietly: no group is created
                // and no status records are written.
                connCollection = RetrieveConnector(connectorId, ref traceLog, config);

                if (connCollection != null && connCollection.Entities.Count > 0)
                {
                    // The absolute URL comes from a linked entity aliased "aq" in the connector
                    // query, so it arrives as an AliasedValue and its Value is unwrapped. A
                    // missing attribute leaves the field null.
                    connDetails.absolute_url = connCollection.Entities[0].Contains("aq.absoluteurl") && connCollection.Entities[0].Attributes["aq.absoluteurl"] != null ? ((AliasedValue)connCollection.Entities[0].Attributes["aq.absoluteurl"]).Value.ToString() : null;
                    Utility.SetTrace("Got absolute Url", config, ref traceLog);
                    // A missing auth type falls back to 0 before the cast, so connDetails always
                    // holds some AuthType value.
                    connDetails.auth_type_value = (AuthType)(connCollection.Entities[0].Contains("lorleza_authtype") && connCollection.Entities[0].Attributes["lorleza_authtype"] != null ? ((OptionSetValue)connCollection.Entities[0].Attributes["lorleza_authtype"]).Value : 0);
                    Utility.SetTrace("Got auth type", config, ref traceLog);
                    connDetails.id = connCollection.Entities[0].Contains("lorleza_id") && connCollection.Entities[0].Attributes["lorleza_id"] != null ? (string)connCollection.Entities[0].Attributes["lorleza_id"] : null;
                    Utility.SetTrace("Got sharepoint id ", config, ref traceLog);
                    connDetails.secret = connCollection.Entities[0].Contains("lorleza_passwordsecret") && connCollection.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)connCollection.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                    Utility.SetTrace("Got password ", config, ref traceLog);
                    connDetails.connector_id = connCollection.Entities[0].Id.ToString();
                    // Only the referenced record's id is kept, as a string, or null when the
                    // lookup is empty.
                    connDetails.authenticatedby = connCollection.Entities[0].Contains("lorleza_authenticatedby") && connCollection.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)connCollection.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                    Utility.SetTrace("Got connector id ", config, ref traceLog);


                    // The group check and the per-user loop run only when there is at least one
                    // user. With an empty collection no SharePoint group is created, even if the
                    // connector lacks one.
                    if (usersCollection.Entities.Count > 0)
                    {
                        Utility.SetTrace(string.Format("Got user collection - Count {0}", usersCollection.Entities.Count), config, ref traceLog);


                       // Contains only checks that the attribute is present; ToString is then
                       // applied to the stored value. An absent attribute gives an empty string,
                       // which triggers group creation below.
                       string userSharePointGrpId  = connCollection.Entities[0].Contains("lorleza_sharepointusergroupid") ? connCollection.Entities[0].Attributes["lorleza_sharepointusergroupid"].ToString() : string.Empty;
                       Utility.SetTrace(string.Format("user sharepointgrpId {0}.", userSharePointGrpId), config, ref traceLog);
                       string connectorName = connCollection.Entities[0].Contains("lorleza_name") ? connCollection.Entities[0].Attributes["lorleza_name"].ToString() : string.Empty;

                       Utility.SetTrace(string.Format("ConnectorName {0}.", connectorName), config, ref traceLog);

                       // The group is created at most once per connector. Its id is written back
                       // through UpdateConnectorWithGroupId, so the next run finds it stored and
                       // skips this branch.
                       if (string.IsNullOrEmpty(userSharePointGrpId))
                       {
                           userSharePointGrpId = Convert.ToString(objCore.CreateGroup(connDetails, "lorleza_authenticated_user_group", "This lorleza_authenticated_user_group Group is created for Internal purpose regarding SharePoint Security Sync.DO NOT MODIFY OR DELETE!", config, ref traceLog));

                           UpdateConnectorWithGroupId(connectorId, userSharePointGrpId,config,ref traceLog);
                       }

                        // Each user gets a separate ActionDetails holding exactly one
                        // EntityAndRoles with exactly one UserList entry.
                        // UpdateUsersRecordConnectionDetails reads only
                        // EntityRoles[0].userList[0], so this shape must be kept. For example,
                        // three users give three status records with one user each.
                        for (int count = 0; count < usersCollection.Entities.Count; count++)
                        {
                            // A user without systemuserid gets an empty UserId. The second stage
                            // then fails on new Guid for that payload.
                            string userId = usersCollection.Entities[count].Contains("systemuserid") ? Convert.ToString(usersCollection.Entities[count].Attributes["systemuserid"]) : string.Empty;
                            ActionDetails actionDetailsJson = new ActionDetails();
                            Utility.SetTrace(string.Format("user number {0}", count), config, ref traceLog);
                            string userDomainName = usersCollection.Entities[count].Contains("domainname") ? Convert.ToString(usersCollection.Entities[count].Attributes["domainname"]) : string.Empty;
                            Utility.SetTrace(string.Format("user domainName {0}", userDomainName), config, ref traceLog);
                            BusinessEntity.UserDetails entityandRolesDetails = new BusinessEntity.UserDetails();
                            List<EntityAndRoles> lstEntityAndRole = new List<EntityAndRoles>();
                            EntityAndRoles entityandRoles = new EntityAndRoles();
                            List<UserList> userList = new List<UserList>();
                            UserList userLists = new UserList();
                            // The user's domainname is stored as UserEmail, and it also appears in
                            // the action name below.
                            userLists.UserEmail = userDomainName;
                            userLists.UserId = userId;
                            // Every entry carries the connector's group id, which the second stage
                            // converts to an int for the SharePoint call.
                            userLists.GroupId = userSharePointGrpId;
                            userList.Add(userLists);
                            entityandRoles.userList = userList;
                            lstEntityAndRole.Add(entityandRoles);
                            entityandRolesDetails.EntityRoles = lstEntityAndRole;
                            actionDetailsJson.entityAndRoles = entityandRolesDetails;

                            Utility.SetTrace(string.Format("groupId {0}", userSharePointGrpId), config, ref traceLog);

                            //pack data to be sent to client
                            string actionName = "Update Connection Detail of " + userDomainName;
                            // The same tag is written into the payload and passed as the status
                            // record's entity name, so both carry "updateusersconndetails".
                            actionDetailsJson.entityName = "updateusersconndetails";
                            actionDetailsJson.connectorId = connectorId.ToString();
                            // The serialized JSON becomes the record's action details. It is the
                            // payload that UpdateUsersRecordConnectionDetails later receives,
                            // already deserialized into ActionDetails.
                            spUserJson = WorkFlowExtensions.Serialize<ActionDetails>(actionDetailsJson);
                            // The returned status record id is not used here. A failure for one
                            // user throws out of the loop, so users after it get no record in that
                            // run.
                            CreateSyncStatusRecord(actionName, spUserJson, 1, "updateusersconndetails", connectorId.ToString(), ref traceLog, config);

                        }

                    }
                }

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }
        /// <summary>
        ///  Updates Users record Connection Details
        /// </summary>
        public void UpdateUsersRecordConnectionDetails(Guid connectorId, ActionDetails actionDetailsJson, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string methodName = "UpdateUsersRecordConnectionDetails";
            EntityCollection connCollection = null;
            EntityCollection getConnDetailsColl = null;
            SPUser spUser = new SPUser();
            Connector connDetails = new Connector();
            Core objCore = new Core();

            try
            {

                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The connector is loaded again here rather than taken from the payload, which
                // carries only the connector id, user list and group id.
                connCollection = RetrieveConnector(connectorId, ref traceLog, config);

                if (connCollection != null && connCollection.Entities.Count > 0)
                {                  

                    // The connector's lorleza_name is held as userEmail and becomes the first
                    // argument of CreateConnectionDetailsEntityRecord.
                    string userEmail = connCollection.Entities[0].Contains("lorleza_name") ? connCollection.Entities[0].Attributes["lorleza_name"].ToString() : string.Empty;
                    connDetails.absolute_url = connCollection.Entities[0].Contains("aq.absoluteurl") && connCollection.Entities[0].Attributes["aq.absoluteurl"] != null ? ((AliasedValue)connCollection.Entities[0].Attributes["aq.absoluteurl"]).Value.ToString() : null;
                    Utility.SetTrace("Got absolute Url", config, ref traceLog);
                    // The connection fields are built exactly as in UpdateUsersRecord: missing
                    // attributes give null, and a missing auth type gives 0.
                    connDetails.auth_type_value = (AuthType)(connCollection.Entities[0].Contains("lorleza_authtype") && connCollection.Entities[0].Attributes["lorleza_authtype"] != null ? ((OptionSetValue)connCollection.Entities[0].Attributes["lorleza_authtype"]).Value : 0);
                    Utility.SetTrace("Got auth type", config, ref traceLog);
                    connDetails.id = connCollection.Entities[0].Contains("lorleza_id") && connCollection.Entities[0].Attributes["lorleza_id"] != null ? (string)connCollection.Entities[0].Attributes["lorleza_id"] : null;
                    Utility.SetTrace("Got sharepoint id ", config, ref traceLog);
                    connDetails.secret = connCollection.Entities[0].Contains("lorleza_passwordsecret") && connCollection.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)connCollection.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                    Utility.SetTrace("Got password ", config, ref traceLog);
                    connDetails.connector_id = connCollection.Entities[0].Id.ToString();
                    connDetails.authenticatedby = connCollection.Entities[0].Contains("lorleza_authenticatedby") && connCollection.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)connCollection.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                    Utility.SetTrace("Got connector id ", config, ref traceLog);

                    // The group id is taken from the first user entry. Convert.ToInt32 throws for
                    // a non-numeric string, while an empty or null one gives 0. The whole userList
                    // is passed, but only its first user gets a connection details record below.
                    string addUserResponse = objCore.AddUserToGroup(connDetails, Convert.ToInt32(actionDetailsJson.entityAndRoles.EntityRoles[0].userList[0].GroupId), actionDetailsJson.entityAndRoles.EntityRoles[0].userList, config, ref traceLog);

                    // An empty response skips the record write entirely; nothing is created or
                    // updated.
                    if (addUserResponse.Length > 0)
                    {
                        // The response JSON is read into SPUser, and its d.Id is the SharePoint
                        // user id stored on the connection details record.
                        spUser = WorkFlowExtensions.Deserialize<SPUser>(addUserResponse);

                        // The lookup uses the connector and the first user's CRM id, which must
                        // parse as a GUID. An empty UserId throws here, and the exception is
                        // rewrapped below.
                        getConnDetailsColl = RetrieveConnectionDetailsRecords(connectorId, new Guid(actionDetailsJson.entityAndRoles.EntityRoles[0].userList[0].UserId), ref traceLog, config);

                        // No existing record means one is created. Otherwise only the first match
                        // gets the new SharePoint id, and any further duplicates are left as they
                        // are.
                        if (getConnDetailsColl.Entities.Count == 0)
                        {
                            CreateConnectionDetailsEntityRecord(userEmail, spUser.d.Id, new Guid(actionDetailsJson.entityAndRoles.EntityRoles[0].userList[0].UserId), connectorId, config, ref traceLog);
                        }
                        else if (getConnDetailsColl.Entities.Count > 0)
                        {
                            UpdateConnectionDetails(getConnDetailsColl.Entities[0].Id, spUser.d.Id, config, ref traceLog);
                        }
                    }
                    

                }

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // The same rethrow pattern applies here, so a failed SharePoint call or a bad id
                // in the payload reaches the caller as InvalidPluginExecutionException with the
                // innermost available message.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }


        }

        #endregion Users

        

    }
}
