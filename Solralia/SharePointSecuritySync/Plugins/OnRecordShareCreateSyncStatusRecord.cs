/*
 * Mirrors record sharing changes onto SharePoint folder permissions and writes one sync status
 * record per user and cascading relationship. Execute checks role and license, OnRecordShare turns
 * the message name into a code, and WorkOnAccessRights reads Target plus Revokee or
 * PrincipalAccess. For each document location the query finds, WorkOnRevoke or WorkOnGrantOrModify
 * takes the newest connector for that site, expands a team into members, updates the folder
 * through Core and calls WorkOnCreateSyncStatus. One StringBuilder trace log travels by ref
 * through all calls, and helpers rethrow failures as InvalidPluginExecutionException for Execute
 * to log.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Data;
using Microsoft.Xrm.Sdk.Metadata;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Solralia.SharePointSecuritySync.Plugins.Helper;

using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Implements IPlugin and declares no fields, so each execution keeps its state in locals that
    /// Execute creates and hands down as parameters: the PluginConfig for the context and
    /// organization service, and the trace StringBuilder passed by ref to every helper.
    /// </summary>
    public class OnRecordShareCreateSyncStatusRecord : IPlugin
    {
        /// <summary>
        /// Entry point the plugin pipeline calls through IPlugin. It builds the context, traces the
        /// inputs, gates on the role lookup, validates the license and runs the sharing logic. Each
        /// of the three catches adds an exit trace and passes the flattened message, the fixed
        /// value 2 and the full trace text to Utility.CreateErrorLog; none of them rethrows, so a
        /// failure inside the work below is logged instead of propagating out of Execute.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            var plugInName = "Execute : ";
            // config stays null if the PluginConfig constructor throws, and the catches still
            // receive it in that state. traceLog is created once here and the same builder is
            // handed by ref down every call, so whatever SetTrace writes into it along the way is
            // what the catches pass to CreateErrorLog.
            PluginConfig config = null; StringBuilder traceLog = new StringBuilder();
            EntityCollection loggedInUserRole = null;
            try
            {
                // Everything later reads the execution context and the organization service
                // through this object, so it has to exist before the first trace or query.
                config = new PluginConfig(serviceProvider);

                Utility.SetTrace($"Inside  {plugInName}", config, ref traceLog);
                Utility.SetTrace($"Message  {config.PluginContext.MessageName}", config, ref traceLog);

                // Dumps every input parameter key and value into the trace. For the handled
                // messages these include Target and either PrincipalAccess (GrantAccess,
                // ModifyAccess) or Revokee (RevokeAccess), which WorkOnAccessRights reads later.
                foreach (var item in config.PluginContext.InputParameters)
                {
                    Utility.SetTrace($"item.Key  {item.Key} item.Value {item.Value}", config, ref traceLog);
                }

                #region Authorization: Check the role of the logged in user
                // The lookup result is the only gate: when it is null or holds no rows, Execute
                // returns after the traces above, with no license check, no SharePoint change and
                // no sync status record.
                loggedInUserRole = Utility.checkedLoggedInUserRole(config, ref traceLog);
                #endregion

                #region If LoggedIn user has CRM Admin Role
                if (loggedInUserRole != null)
                {
                    if (loggedInUserRole.Entities.Count > 0)
                    {
                        // validate license
                        Utility.ValidateLicense(config);
                        // License validation runs first, so an exception thrown by ValidateLicense
                        // lands in the catches below and InitiateProcess never starts.
                        InitiateProcess(ref traceLog, config);
                    }
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {plugInName}.", config, ref traceLog);
                // Prefers the inner exception's message when one exists. Exceptions rethrown by
                // the helpers in this class carry only a message and no inner exception, so for
                // those the logged text is the message set by the deepest helper that caught the
                // original error.
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(plugInName, faultMessage, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {plugInName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(plugInName, faultMessage, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                // Covers exception types not listed above, such as anything thrown directly by
                // PluginConfig, the role lookup or ValidateLicense before a helper could wrap it,
                // so those failures are logged the same way.
                Utility.SetTrace($"Exited from: {plugInName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(plugInName, faultMessage, 2, traceLog.ToString(), config);
            }
        }

        /// <summary>
        /// Is used for initiating the process 
        /// </summary>
        /// <param name="traceLog">In this we will maintain all the tracings</param>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            // Adds context details to the trace (message name lowercased, primary entity id and
            // name, pipeline depth) and hands over to OnRecordShare. It does not filter on depth
            // or entity, so every call that passes the role gate in Execute reaches OnRecordShare.
            var funcName = "InitiateProcess";
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                Utility.SetTrace($"{funcName} Message Name : " + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace($"{funcName} Primary EntityId : " + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace($"{funcName} Primary Entity Name : " + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace($"{funcName} Depth : " + config.PluginContext.Depth, config, ref traceLog);

                OnRecordShare(ref traceLog, config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                // Every helper in this class ends with this same pattern: trace the exit, then
                // throw a new InvalidPluginExecutionException built from the message alone.
                // Example: a fault whose inner exception reads 'X' becomes
                // InvalidPluginExecutionException('X'); the next layer sees no inner exception and
                // keeps 'X', and so on up to Execute. The original exception type and stack trace
                // are not carried along.
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }

        /// <summary>
        /// This function is used for resharing a record
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void OnRecordShare(ref StringBuilder traceLog, PluginConfig config)
        {
            // The switch compares MessageName case sensitively against GrantAccess, RevokeAccess
            // and ModifyAccess. Any other message name matches no case, so the method returns
            // without touching SharePoint or creating records.
            var funcName = "OnRecordShare";
            string syncStatusRecordId = string.Empty;
            int messageTypeName = -1;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                switch (config.PluginContext.MessageName)
                {
                    case "GrantAccess":
                        Utility.SetTrace("For GrantAccess", config, ref traceLog);
                        // The MessageType value becomes a plain int that flows down unchanged:
                        // WorkOnAssignUserToFolder compares it with 11, WorkOnGrantOrModify
                        // compares it with 3, and CreateSyncStatusRecord stores it as the
                        // lorleza_message option set value.
                        messageTypeName = Convert.ToInt32(Solralia.SharePointSecuritySync.Plugins.BusinessEntity.MessageType.GrantAccess);
                        WorkOnAccessRights(Convert.ToInt32(Solralia.SharePointSecuritySync.Plugins.BusinessEntity.MessageType.GrantAccess), ref traceLog, config);
                        break;
                    case "RevokeAccess":
                        Utility.SetTrace("For RevokeAccess", config, ref traceLog);
                        messageTypeName = Convert.ToInt32(Solralia.SharePointSecuritySync.Plugins.BusinessEntity.MessageType.RevokeAccess);
                        WorkOnAccessRights(Convert.ToInt32(Solralia.SharePointSecuritySync.Plugins.BusinessEntity.MessageType.RevokeAccess), ref traceLog, config);
                        break;
                    case "ModifyAccess":
                        Utility.SetTrace("For ModifyAccess", config, ref traceLog);
                        messageTypeName = Convert.ToInt32(Solralia.SharePointSecuritySync.Plugins.BusinessEntity.MessageType.ModifyAccess);
                        WorkOnAccessRights(Convert.ToInt32(Solralia.SharePointSecuritySync.Plugins.BusinessEntity.MessageType.ModifyAccess), ref traceLog, config);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }

        /// <summary>
        /// This function is used for resharing a record
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        internal void WorkOnAccessRights(int message, ref StringBuilder traceLog, PluginConfig config)
        {
            // Reads the sharing inputs and hands one principal id to WorkOnAssignUserToFolder.
            // Trace lines and errors raised here carry the label WorkOnGrantAccess for all three
            // messages, which matters when searching logs.
            var funcName = "WorkOnGrantAccess";
            EntityReference targetEntity = null; string name = string.Empty;
            PrincipalAccess principalAccessRights = null;
            EntityReference revokee = null;

            try
            {
                Utility.SetTrace("Inside share", config, ref traceLog);
                // Target must be present and be an EntityReference; otherwise the method returns
                // after a trace, with no exception, no folder change and no sync record.
                if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is EntityReference))
                {
                    Utility.SetTrace($"{funcName} No Target exists", config, ref traceLog);
                    return;
                }
                //Returns entity record
                targetEntity = (EntityReference)config.PluginContext.InputParameters["Target"];

                // for revoke
                revokee = config.PluginContext.InputParameters.Contains("Revokee") ? (EntityReference)config.PluginContext.InputParameters["Revokee"] : null;
                // The Revokee parameter is what selects the revoke branch; GrantAccess and
                // ModifyAccess provide PrincipalAccess instead, holding the principal and its
                // access mask.
                if (revokee == null)
                {
                    principalAccessRights = config.PluginContext.InputParameters.Contains("PrincipalAccess") ? (PrincipalAccess)config.PluginContext.InputParameters["PrincipalAccess"] : null;

                    Utility.SetTrace("got principal access", config, ref traceLog);
                    // Principal may be a user or a team; only its Id is passed on, and
                    // CheckIfUserOrTeamAndGetCollection works out which of the two it is later.
                    var userRecord = principalAccessRights.Principal;
                    var userOrTeamId = userRecord.Id;
                    var accessRightsArray = new string[2];
                    if (!string.IsNullOrEmpty(principalAccessRights.AccessMask.ToString()))
                    {
                        // AccessMask is a flags enum, so ToString lists the set flags joined by a
                        // comma and a space. Example: 'ReadAccess, WriteAccess' splits into
                        // 'ReadAccess' and ' WriteAccess'; the ToLower and Trim in the switch turn
                        // these into 'readaccess' and 'writeaccess' before matching.
                        accessRightsArray = principalAccessRights.AccessMask.ToString().Split(new char[] { ',' });
                        Utility.SetTrace($"access Rights: {principalAccessRights.AccessMask} ", config, ref traceLog);
                        Utility.SetTrace($"userOrTeamId: {userOrTeamId}", config, ref traceLog);
                        Utility.SetTrace($"access Right Count: {accessRightsArray.Length}", config, ref traceLog);
                        for (var i = 0; i < accessRightsArray.Length; i++)
                        {
                            Utility.SetTrace($"current accessright  Name: {accessRightsArray[i].ToLower()}", config, ref traceLog);
                            // Only read and write are mapped, and each match overwrites name, so
                            // the last mapped flag in the string wins. Flags are listed in
                            // ascending value order and ReadAccess is lower than WriteAccess, so a
                            // mask with both gives lorleza_write. With neither flag, for example a
                            // mask of only AppendAccess, name stays empty.
                            switch (accessRightsArray[i].ToLower().Trim())
                            {
                                case "readaccess":
                                    name = "lorleza_read";
                                    Utility.SetTrace($"Permission Name: {name}", config, ref traceLog);
                                    break;
                                case "writeaccess":
                                    name = "lorleza_write";
                                    Utility.SetTrace($"Permission Name: {name}", config, ref traceLog);
                                    break;
                            }
                        }
                        // The chosen name is later matched exactly against
                        // lorleza_ssspermission.lorleza_name in RetrieveConnectors, so it decides
                        // which permission record, and therefore which permission id, is applied
                        // on the folder.
                        WorkOnAssignUserToFolder(Convert.ToInt32(message), targetEntity, userOrTeamId, config, ref traceLog, name);
                    }
                }
                else
                {
                    Utility.SetTrace($"revoke Id: {revokee.Id} name : {revokee.LogicalName} ", config, ref traceLog);
                    var userOrTeamId = revokee.Id;
                    // No permission name is passed, so permissionName defaults to null and the
                    // connector lookup later runs in its form without the permission join.
                    WorkOnAssignUserToFolder(Convert.ToInt32(message), targetEntity, userOrTeamId, config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }
        /// <summary>
        /// Resolves the SharePoint document locations of the target record and applies the access
        /// change to each one. It first needs the primary key column name of the target's entity,
        /// because RetrieveDocumentLocation joins on it. When no location is found the method
        /// returns with no SharePoint call and no sync record.
        /// </summary>
        private void WorkOnAssignUserToFolder(int message, EntityReference target, Guid userOrTeam, PluginConfig config, ref StringBuilder traceLog, string permissionName = null)
        {
            var funcName = "WorkOnAssignUserToFolder";
            string sharepointDocumentLocationId = string.Empty, siteCollectionId = string.Empty, relativeUrl = string.Empty, primaryEntityId = string.Empty, siteCollectionShrepointId = string.Empty;
            PrimaryEntityAttributes primaryEntityAttributes = null;
            string spUserId = string.Empty;
            EntityCollection sharepointDoc = null;
            string primaryFieldSchemaName = string.Empty;

            try
            {
                Utility.SetTrace($"Inside {funcName}.", config, ref traceLog);

                // get the primary field schema Name
                primaryFieldSchemaName = GetEntityPrimaryField(target.LogicalName, ref traceLog, config);
                // GetEntityPrimaryField returns its result as a serialized PrimaryEntityAttributes
                // string, so it is deserialized here; only its Id, the primary key column name
                // such as accountid, is used further down.
                primaryEntityAttributes = primaryFieldSchemaName.Deserialize<PrimaryEntityAttributes>();

                #region Code to retrieve SharePointDocumentLocation
                sharepointDoc = RetrieveDocumentLocation(target, primaryEntityAttributes, ref traceLog, config);
                #endregion
                // SrepointDocuumentLocation Check
                if (sharepointDoc != null && sharepointDoc.Entities.Count > 0)
                {
                    // Each location is handled on its own: the connector, configuration and user
                    // lookups below run again for every location, so a record with two locations
                    // gets two rounds of folder changes and two sets of sync records. The relative
                    // URL for a location is resolved from its id by Utility.getRelativeURL.
                    for (int i = 0; i < sharepointDoc.Entities.Count; i++)
                    {
                        #region getting relative & site collection URL of the record
                        // A location without sitecollectionid yields an empty string, and that
                        // value is still used as the lorleza_sharepointsite filter in
                        // RetrieveConnectors.
                        siteCollectionShrepointId = sharepointDoc.Entities[i].Attributes.Contains("sitecollectionid")
                           ? sharepointDoc.Entities[i].GetAttributeValue<Guid>("sitecollectionid").ToString()
                           : string.Empty; // site collection id in sharepoint site
                        Utility.SetTrace($"siteCollectionId {siteCollectionShrepointId}", config, ref traceLog);

                        // retrieve relative url of the selected sharePointDocumentLocation
                        relativeUrl = Utility.getRelativeURL(sharepointDoc.Entities[i].Id, config);
                        Utility.SetTrace($"relative url {relativeUrl}", config, ref traceLog);
                        #endregion

                        // workONAccessRights
                        if (message == 11)
                        {
                            // The message code alone picks the branch: 11 reaches this revoke
                            // call, and every other code takes the grant or modify call below
                            // together with the permission name.
                            WorkOnRevoke(message, target, relativeUrl, siteCollectionShrepointId, userOrTeam, ref traceLog, config);
                        }
                        else
                        {
                            WorkOnGrantOrModify(message, permissionName, target, relativeUrl, siteCollectionShrepointId, userOrTeam, ref traceLog, config);
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }

        #region WorkOnRevoke
        /// <summary>
        /// Removes each affected SharePoint user from one folder and logs the revoke. Connectors
        /// are fetched without a permission join, so permissionId keeps its empty initial value and
        /// every sync record written from here carries that empty permission id.
        /// </summary>
        private void WorkOnRevoke(int message, EntityReference target, string relativeUrl, string siteCollectionId, Guid userOrTeam, ref StringBuilder traceLog, PluginConfig config)
        {
            var funcName = "WorkOnRevoke";
            EntityCollection primaryConnectorCollection = null;
            IEnumerable<EntityConfigurationList> entityConfigurations = null;
            SPService sharepointService = null;
            string permissionId = string.Empty;
            List<OneToManyRelationshipMetadata> entities = null;
            string sharepointUserId = string.Empty;
            EntityCollection userOrTeamCollection = null;
            Connector connector = new Connector();
            Core core = new Core();
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                #region Retrieve Connector
                // Connectors come back newest first (createdon descending) and only Entities[0] is
                // used below. An empty result makes that index throw, which the catches turn into
                // InvalidPluginExecutionException.
                primaryConnectorCollection = RetrieveConnectors(siteCollectionId, ref traceLog, config);
                #endregion

                #region Code to retrieve entity configurations
                // A null result means the connector has no active entity configuration; the null
                // check below then skips everything, so no user is removed and no record is
                // written for this location.
                entityConfigurations = RetrieveEntityConfigurations(primaryConnectorCollection.Entities[0].Id, target, ref traceLog, config);
                #endregion

                // Entity Configuration check
                if (entityConfigurations != null)
                {
                    #region Code to Retrieve Connector related records
                    // entities holds the target's one-to-many relationships that cascade sharing
                    // into a configured entity. If it is empty, users are still removed from the
                    // folder below, but the inner loop writes no sync record.
                    entities = RetrieveOneToManyRelationshipsMetadata(entityConfigurations, target, ref traceLog, config);
                    #endregion

                    #region Code to Retrieve necessary connector data
                    // The site URL is an aliased column from the sharepoint link in the connector
                    // query, so it is stored under the key 'sharepoint.absoluteurl' as an
                    // AliasedValue whose Value holds the URL. The Connector object filled here is
                    // what Core uses to reach the site.
                    connector.absolute_url = (primaryConnectorCollection.Entities[0].Attributes.Contains("sharepoint.absoluteurl") && ((AliasedValue)primaryConnectorCollection.Entities[0].Attributes["sharepoint.absoluteurl"]) != null) ? ((AliasedValue)primaryConnectorCollection.Entities[0].Attributes["sharepoint.absoluteurl"]).Value.ToString() : null;
                    Utility.SetTrace($"{connector.absolute_url}. ", config, ref traceLog);

                    // A missing or null lorleza_authtype falls back to 0, which is cast to
                    // AuthType as it stands; otherwise the option set's integer is cast.
                    connector.auth_type_value = (BusinessEntity.AuthType)(primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_authtype") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_authtype"]) != null ? ((OptionSetValue)primaryConnectorCollection.Entities[0].Attributes["lorleza_authtype"]).Value : 0);

                    connector.id = primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_id") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_id"]) != null ? ((string)primaryConnectorCollection.Entities[0].Attributes["lorleza_id"]) : null;
                    Utility.SetTrace($"{connector.id}. ", config, ref traceLog);

                    connector.secret = primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_passwordsecret") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_passwordsecret"]) != null ? ((string)primaryConnectorCollection.Entities[0].Attributes["lorleza_passwordsecret"]) : null;

                    // authenticatedby keeps only the referenced record's Id as text. connector_id
                    // is the connector record's own Id, and CheckIfUserOrTeamAndGetCollection
                    // filters team members' connection details by it.
                    connector.authenticatedby = primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_authenticatedby") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_authenticatedby"]) != null ? ((EntityReference)primaryConnectorCollection.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                    Utility.SetTrace($"{connector.authenticatedby}. ", config, ref traceLog);
                    connector.connector_id = primaryConnectorCollection.Entities[0].Id.ToString();
                    Utility.SetTrace($"{connector.connector_id}. ", config, ref traceLog);
                    #endregion

                    #region Code to Retrieve userOrTeamCollection
                    // For a user id this yields at most that one enabled user; for a team id it
                    // yields the enabled members who have a SharePoint user id on this connector.
                    // Example: a team of five where three members have such connection details
                    // gives three rows, and the loop below removes three users.
                    userOrTeamCollection = CheckIfUserOrTeamAndGetCollection(userOrTeam, connector, config, ref traceLog);
                    #endregion

                    // UserOtTeam collection check
                    if (userOrTeamCollection != null && userOrTeamCollection.Entities.Count > 0)
                    {
                        for (int j = 0; j < userOrTeamCollection.Entities.Count; j++)
                        {
                            #region Code to Retrieve Sp User
                            // Looked up again per user against the same connector. The result is
                            // null when the user has no matching connection detail and empty when
                            // the stored value is null; either is passed to Core and into the sync
                            // record unchanged.
                            sharepointUserId = RetrieveSharepointIdFromUser(primaryConnectorCollection.Entities[0].Id, userOrTeamCollection.Entities[j].Id.ToString(), ref traceLog, config);
                            #endregion
                            {
                                core.RemoveGroupOrUserFromFolder(connector, relativeUrl, sharepointUserId, config, ref traceLog);
                                Utility.SetTrace("User Removed. ", config, ref traceLog);
                            }

                            //create a sync record for each entity configured
                            foreach (OneToManyRelationshipMetadata oneToManyRelationships in entities)
                            {
                                // One sync record per cascading relationship per user: two users
                                // and three relationships give six records for this location, all
                                // with the revoke code and an empty permission id.
                                WorkOnCreateSyncStatus(message, target, oneToManyRelationships, primaryConnectorCollection.Entities[0].Id.ToString(), permissionId, sharepointUserId, ref traceLog, config);
                            }
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }

        /// <summary>
        /// Decides user or team by looking for a team with the given id first, and returns
        /// systemuser rows in both cases, so callers loop over users either way. A team is expanded
        /// to its members, which means callers set folder access per member rather than for the
        /// team.
        /// </summary>
        private EntityCollection CheckIfUserOrTeamAndGetCollection(Guid userOrTeam, Connector connector, PluginConfig config, ref StringBuilder traceLog)
        {
            var funcName = "CheckIfUserOrTeamAndGetCollection";
            EntityCollection teamCollection = null, userresult = null;
            string userQuery = "";
            string teamQuery = "";
            try
            {
                //query to test if owner is user or a team 
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                teamQuery = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                      <entity name='team'>
                                        <attribute name='name' />
                                        <attribute name='businessunitid' />
                                        <attribute name='teamid' />
                                        <attribute name='teamtype' />
                                        <order attribute='name' descending='false' />
                                        <filter type='and'>
                                          <condition attribute='teamid' operator='eq' value='{userOrTeam}' />
                                        </filter>
                                      </entity>
                                    </fetch>";

                // Only the row count of this team lookup is used; the selected attributes are not
                // read.
                teamCollection = config.Service.RetrieveMultiple(new FetchExpression(teamQuery));

                // An id with no team row is treated as a user. That query requires the id to match
                // and isdisabled to be 0, so a disabled user gives an empty collection and the
                // callers do nothing. It does not require a connection detail, so a user without
                // one still comes back and later gets a null SharePoint id.
                if (teamCollection.Entities.Count == 0)
                {
                    //when its a user
                    userQuery = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='systemuser'>
                                <attribute name='fullname' />
                                <attribute name='businessunitid' />
                                <attribute name='title' />
                                <attribute name='address1_telephone1' />
                                <attribute name='positionid' />
                                <attribute name='systemuserid' />
                                <order attribute='fullname' descending='false' />
                                <filter type='and'>
                                  <condition attribute='systemuserid' operator='eq' value='{userOrTeam}' />
                                  <condition attribute='isdisabled' operator='eq' value='0' />
                                </filter>
                              </entity>
                            </fetch>";
                }
                else
                {
                    //when its a team 
                    userQuery = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='systemuser'>
                                <attribute name='fullname' />
                                <attribute name='businessunitid' />
                                <attribute name='systemuserid' />
                                <order attribute='fullname' descending='false' />
                                  <filter type='and'>
                                <condition attribute='isdisabled' operator='eq' value='0' />
                                <condition attribute='accessmode' operator='eq' value='0' />
                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                </filter>
                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                <filter type='and'>
                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                <condition attribute='lorleza_connector' operator='eq' value='{connector.connector_id}' />
                                </filter>
                                </link-entity>
                                <link-entity name='teammembership' from='systemuserid' to='systemuserid' visible='false' intersect='true'>
                                  <link-entity name='team' from='teamid' to='teamid' alias='team'>
                                    <filter type='and'>
                                      <condition attribute='teamid' operator='eq' value='{userOrTeam}' />
                                    </filter>
                                  </link-entity>
                                </link-entity>
                              </entity>
                            </fetch>";
                }

                // For a team, the query built above keeps members with isdisabled 0, accessmode 0
                // and a non-null azureactivedirectoryobjectid, inner-joins a
                // lorleza_connectiondetail for this connector with a non-null SharePoint user id,
                // and goes through teammembership to the team. distinct='true' returns each user
                // once even when several connection details match.
                userresult = config.Service.RetrieveMultiple(new FetchExpression(userQuery));
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return userresult;
        }
        #endregion

        #region WorkOnGrantOrModify
        /// <summary>
        /// Grant and modify counterpart of WorkOnRevoke. It fetches the newest connector for the
        /// site that also holds a lorleza_ssspermission named permissionName, then assigns each
        /// resolved user to the folder with that permission's id. Example: granting write to one
        /// user on a record with one location and two cascading relationships makes one assignment
        /// and two sync records.
        /// </summary>
        private void WorkOnGrantOrModify(int message, string permissionName, EntityReference target, string relativeUrl, string siteCollectionId, Guid userOrTeam, ref StringBuilder traceLog, PluginConfig config)
        {
            var funcName = "WorkOnGrantOrModify";
            EntityCollection primaryConnectorCollection = null;
            IEnumerable<EntityConfigurationList> entityConfigurations = null;
            SPService sharepointService = null;
            string permissionId = string.Empty;
            List<OneToManyRelationshipMetadata> entities = null;
            string sharepointUserId = string.Empty;
            EntityCollection userOrTeamCollection = null;
            Connector connector = new Connector();
            Core core = new Core();
            try
            {
                #region Retrieve Connector
                // Passing permissionName selects the connector query with the inner permission
                // join, so connectors without a permission of that name are left out; if none is
                // left, Entities[0] throws and the error is rethrown.
                primaryConnectorCollection = RetrieveConnectors(siteCollectionId, ref traceLog, config, permissionName);
                #endregion

                #region Code to retrieve entity configurations
                entityConfigurations = RetrieveEntityConfigurations(primaryConnectorCollection.Entities[0].Id, target, ref traceLog, config);
                #endregion

                // Entity Configuration check
                if (entityConfigurations != null)
                {
                    #region Code to Retrieve Connector related records
                    entities = RetrieveOneToManyRelationshipsMetadata(entityConfigurations, target, ref traceLog, config);
                    #endregion

                    // The permission id arrives as an aliased column of the permission link, hence
                    // the 'permission.' key prefix and the AliasedValue cast. An empty id later
                    // skips the SharePoint calls for each user but not the sync records.
                    permissionId = (primaryConnectorCollection.Entities[0].Attributes["permission.lorleza_permissionid"]) != null ? ((AliasedValue)primaryConnectorCollection.Entities[0].Attributes["permission.lorleza_permissionid"]).Value.ToString() : string.Empty;
                    Utility.SetTrace($"permission id.{permissionId}", config, ref traceLog);

                    #region Code to Retrieve necessary connector data
                    // Same connector mapping as in WorkOnRevoke; the Connector filled here carries
                    // the site URL, auth type, id, secret and connector id that Core uses for the
                    // folder calls.
                    connector.absolute_url = (((AliasedValue)primaryConnectorCollection.Entities[0].Attributes["sharepoint.absoluteurl"]) != null) ? ((AliasedValue)primaryConnectorCollection.Entities[0].Attributes["sharepoint.absoluteurl"]).Value.ToString() : null;
                    connector.auth_type_value = (BusinessEntity.AuthType)(primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_authtype") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_authtype"]) != null ? ((OptionSetValue)primaryConnectorCollection.Entities[0].Attributes["lorleza_authtype"]).Value : 0);

                    connector.id = primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_id") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_id"]) != null ? ((string)primaryConnectorCollection.Entities[0].Attributes["lorleza_id"]) : null;
                    connector.secret = primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_passwordsecret") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_passwordsecret"]) != null ? ((string)primaryConnectorCollection.Entities[0].Attributes["lorleza_passwordsecret"]) : null;
                    connector.authenticatedby = primaryConnectorCollection.Entities[0].Attributes.Contains("lorleza_authenticatedby") && (primaryConnectorCollection.Entities[0].Attributes["lorleza_authenticatedby"]) != null ? ((EntityReference)primaryConnectorCollection.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                    connector.connector_id = primaryConnectorCollection.Entities[0].Id.ToString();
                    #endregion

                    #region Code to Retrieve userOrTeamCollection
                    // Same user resolution as for revoke: sharing with a team assigns each
                    // qualifying member on their own.
                    userOrTeamCollection = CheckIfUserOrTeamAndGetCollection(userOrTeam, connector, config, ref traceLog);
                    #endregion
                    // UserOtTeam collection check
                    if (userOrTeamCollection != null && userOrTeamCollection.Entities.Count > 0)
                    {
                        for (int j = 0; j < userOrTeamCollection.Entities.Count; j++)
                        {
                            #region Code to Retrieve Sp User
                            sharepointUserId = RetrieveSharepointIdFromUser(primaryConnectorCollection.Entities[0].Id, userOrTeamCollection.Entities[j].Id.ToString(), ref traceLog, config);
                            #endregion
                            // Without a permission id nothing is sent to SharePoint for this user,
                            // yet the trace still says 'User Assigned' and the sync records below
                            // are still written.
                            if (!string.IsNullOrEmpty(permissionId))
                            {
                                #region remove Access and modify access check
                                // Only code 3 combined with lorleza_read removes the user from the
                                // folder before assigning; any other pair, such as code 3 with
                                // lorleza_write, only assigns. Removal and assignment use the same
                                // relative URL and SharePoint user id.
                                if (message == 3 && permissionName == "lorleza_read")
                                {
                                    core.RemoveGroupOrUserFromFolder(connector, relativeUrl, sharepointUserId, config, ref traceLog);
                                    Utility.SetTrace("User Removed. ", config, ref traceLog);
                                }
                                core.AssignGroupOrUserToFolder(connector, relativeUrl, sharepointUserId, permissionId, config, ref traceLog);
                                #endregion
                            }
                            Utility.SetTrace("User Assigned ", config, ref traceLog);

                            //create a sync record for each entity configured
                            foreach (OneToManyRelationshipMetadata oneToManyRelationships in entities)
                            {
                                // One sync record per cascading relationship for this user,
                                // carrying this message code and the permission id; a user whose
                                // SharePoint id was not found still gets records, with a null
                                // spUserId.
                                WorkOnCreateSyncStatus(message, target, oneToManyRelationships, primaryConnectorCollection.Entities[0].Id.ToString(), permissionId, sharepointUserId, ref traceLog, config);
                            }
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }
        #endregion

        #region WorkonCreateSyncStatus
        /// <summary>
        /// This function is used to create a sync status record for the shared record
        /// </summary> 
        /// <param name="traceLog">To maintain all the tracings</param>
        internal void WorkOnCreateSyncStatus(int message, EntityReference target, OneToManyRelationshipMetadata oneToManyRelationships, string connectorId, string permissionId, string spUserId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Packs the target reference, one relationship's metadata, the connector id,
            // permission id and SharePoint user id into an ActionDetails object and serializes it,
            // so everything needed to act on that relationship sits in the sync record's
            // lorleza_actiondetails text.
            var funcName = "WorkOnCreateSyncStatus";
            string recordId = string.Empty;
            string actionDetails = string.Empty;
            try
            {
                ActionDetails detailsOfAction = new ActionDetails();
                detailsOfAction.entityName = target.LogicalName;
                detailsOfAction.entityId = target.Id.ToString();
                detailsOfAction.oneToManyRelationships = oneToManyRelationships;
                detailsOfAction.connectorId = connectorId;
                detailsOfAction.permissionId = permissionId;
                detailsOfAction.spUserId = spUserId;
                actionDetails = detailsOfAction.Serialize<ActionDetails>();

                // The action name and the entity name 'sharerecord' are the same for grant, modify
                // and revoke; only the message code stored with the record tells them apart.
                var actionName = "Share a Record to user";
                CreateSyncStatusRecord(actionName, actionDetails, message, "sharerecord", connectorId, ref traceLog, config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }
        #endregion

        #region Code to retrieve data from CRM

        /// <summary>
        /// This function is used to retrieve the owner of a record
        /// </summary>
        /// <param name="entityName"> Entity Name</param>
        /// <param name="recordId"> Guid</param>
        /// <param name="traceLog"> Trace log</param>
        /// <param name="config"> Plugin configuration</param>
        /// <returns>Owner id</returns>
        private string RetrieveRecordDetails(string entityName, Guid recordId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Reads ownerid from one record and returns the owner's Guid as text, or an empty
            // string when no row matches. The key column is formed as the entity name plus 'id',
            // so 'account' gives accountid.
            var funcName = "RetrieveRecordDetails : ";
            EntityCollection reocordCollection = null;
            string query = "";
            EntityReference userRecord = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                query = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='{entityName}'>
                                <attribute name='ownerid' />
                                <filter type='and' >
                                    <condition attribute='{entityName}id' operator='eq' value='{recordId}' />
                                </filter>
                              </entity>
                            </fetch>";

                Utility.SetTrace($"Retrieve entity records  Fetch XML {query}", config, ref traceLog);

                reocordCollection = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace($"Records Collection {reocordCollection.Entities.Count}", config, ref traceLog);

                if (reocordCollection.Entities.Count != 0)
                {
                    // ownerid is an EntityReference that can point to a user or a team; only its
                    // Id is returned below.
                    userRecord = reocordCollection.Entities[0].GetAttributeValue<EntityReference>("ownerid");
                    Utility.SetTrace($"ownerID {userRecord} {userRecord.Id}", config, ref traceLog);
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            // Reached only after a row was found, since the empty case returns early above.
            return userRecord.Id.ToString();
        }
        /// <summary>
        /// This function is use to create a Syncstatus record when ever an action happed in crm 
        /// </summary>
        /// <param name="actionName">unique name of the action </param>
        /// <param name="actionDetails">Action details will the list of parameter required </param>
        /// <param name="message">Message of the sync record</param>
        /// <param name="entityName">entityName for which we are creating sync record</param>
        /// <param name="traceLog">To maintain all the tracings</param>
        /// <returns>sync status record id</returns>
        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message,
            string entityName, string connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Creates one lorleza_sss_syncstatus row and returns its id. connectorId must be a
            // Guid string, because new Guid throws FormatException otherwise, which the general
            // catch rethrows. The fields set are the action name, the serialized action details, a
            // connector lookup, the message code and the entity name.
            Entity folderStatusRecord = null;
            var funcName = "CreateSyncStatusRecord";

            Guid syncStatusRecordId = Guid.Empty;

            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);
                folderStatusRecord = new Entity("lorleza_sss_syncstatus");
                folderStatusRecord["lorleza_name"] = actionName;
                folderStatusRecord["lorleza_actiondetails"] = actionDetails;
                folderStatusRecord["lorleza_connector"] = new EntityReference("lorleza_connector", new Guid(connectorId));
                // The integer message code is stored directly as the option set value, so each
                // code the MessageType enum produces has to exist as an option of lorleza_message
                // for the create to succeed.
                folderStatusRecord["lorleza_message"] = new OptionSetValue(message);
                folderStatusRecord["lorleza_entityname"] = entityName;
                syncStatusRecordId = config.Service.Create(folderStatusRecord);
                Utility.SetTrace("Sync Status record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return syncStatusRecordId;
        }

        /// <summary>
        /// Finds the SharePoint user id stored on the user's lorleza_connectiondetail for the given
        /// connector. The user must be enabled, have accessmode 0 and a non-null
        /// azureactivedirectoryobjectid, and the detail must have a non-null SharePoint id. Returns
        /// null when nothing matches, an empty string when the aliased value is null, and otherwise
        /// the id as text.
        /// </summary>
        private string RetrieveSharepointIdFromUser(Guid ConnectorId, string userId, ref StringBuilder traceLog, PluginConfig config)
        {
            var funcName = "RetrieveUserDetails : ";
            EntityCollection connectorUsers = null;
            string sharepointUserId = "";
            string query = "";
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                //Get connector User
                query = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='systemuser'>
                                <attribute name='fullname' />
                                <attribute name='businessunitid' />
                                <attribute name='title' />
                                <attribute name='systemuserid' />
                                <order attribute='fullname' descending='false' />
                                <filter type='and'>
                                <condition attribute ='systemuserid' operator= 'eq' value ='{userId}'/>
                                <condition attribute='isdisabled' operator='eq' value='0' />
                                <condition attribute='accessmode' operator='eq' value='0' />
                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                </filter>
                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                    <attribute name='lorleza_sharepointuserid' />
                                    <filter type='and'>
                                    <condition attribute='lorleza_connector' operator='eq' value='{ConnectorId}' />
                                    <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                    </filter>
                                    </link-entity>
                                </entity>
                            </fetch>";

                Utility.SetTrace($"Retrieve User entity records  Fetch XML {query}", config, ref traceLog);
                connectorUsers = config.Service.RetrieveMultiple(new FetchExpression(query));
                if (connectorUsers.Entities.Count != 0)
                {
                    // The SPUser alias prefixes the column, so the value is an AliasedValue under
                    // 'SPUser.lorleza_sharepointuserid'. If the user has several matching
                    // connection details for the connector, only the first row's id is used.
                    sharepointUserId = ((AliasedValue)connectorUsers.Entities[0].Attributes["SPUser.lorleza_sharepointuserid"]) != null ? (((AliasedValue)connectorUsers.Entities[0].Attributes["SPUser.lorleza_sharepointuserid"])).Value.ToString() : string.Empty;
                    Utility.SetTrace($"userid : {sharepointUserId} ", config, ref traceLog);
                }
                else
                {
                    return null;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return sharepointUserId;
        }

        /// <summary>
        /// Fetches connectors whose lorleza_sharepointsite equals the given site id, newest first,
        /// with the site's absolute URL and id joined under the alias sharepoint. Because the
        /// sharepoint link is an inner join, a connector whose site record is missing is not
        /// returned.
        /// </summary>
        internal EntityCollection RetrieveConnectors(string sharepointSiteId, ref StringBuilder traceLog, PluginConfig config, string permissionName = null)
        {
            var funcName = "RetrieveConnectors : ";
            EntityCollection connectorCollection = null;
            string query = string.Empty;
            string xquery = "";
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                // check for message type
                if (!string.IsNullOrEmpty(permissionName))
                {
                    // With a permission name, lorleza_ssspermission is inner-joined under the
                    // alias permission and filtered on lorleza_name, so only connectors holding a
                    // permission of that name come back, each row carrying that permission's name
                    // and id; distinct='true' drops duplicate rows from the joins.
                    query = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_filesize' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='statuscode' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='lorleza_authenticatedby' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_sharepointsite' operator='eq' value='{sharepointSiteId}' />
                                </filter>
                                <link-entity name='lorleza_ssspermission' from='lorleza_connector' to='lorleza_connectorid' link-type='inner' alias='permission'>
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_permissionid' />
                                  <filter type='and'>
                                <condition attribute='lorleza_name' operator='eq' value='{permissionName}' />
                                   </filter>
                                </link-entity>
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='sharepoint' >
                                <attribute name = 'absoluteurl' /> 
                                <attribute name='sharepointsiteid' />
                            </link-entity>
                              </entity>
                            </fetch>";
                }
                else
                {
                    // Without a permission name the query also selects lorleza_accesstoken and has
                    // no permission join, so its rows carry no 'permission.' columns; WorkOnRevoke
                    // is the caller that uses this form.
                    query = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_filesize' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='statuscode' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_authtype'/>
                                <attribute name='lorleza_accesstoken' />
                                <attribute name='lorleza_authenticatedby' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_sharepointsite' operator='eq' value='{sharepointSiteId}' />
                                </filter>
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='sharepoint' >
                                <attribute name = 'absoluteurl' /> 
                                <attribute name='sharepointsiteid' />
                            </link-entity>
                              </entity>
                            </fetch>";
                }               

                Utility.SetTrace($"Retrieve Connector entity records  Fetch XML {query}", config, ref traceLog);
                // The result may be empty; the callers index Entities[0] directly, so an empty
                // result fails in the caller rather than here.
                connectorCollection = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace($"Retrieve Connectors Count  {connectorCollection.Entities.Count}", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return connectorCollection;
        }

        public void RetrieveConnectionDetails(Guid connectorId, PluginConfig config, StringBuilder traceLog)
        {
            var funcName = "RetrieveConnectionDetails";
            string query = string.Empty;
            try
            {
                query = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_connectiondetail'>
                                <attribute name='lorleza_connectiondetailid' />
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_accesstoken' />
                                <attribute name='lorleza_refreshtoken' />
                                <attribute name='createdon' />
                                <order attribute='lorleza_name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='lorleza_connector' operator='eq' value='{connectorId}' />
                                </filter>
                              </entity>
                            </fetch>";
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
        }

        /// <summary>
        /// This function is used to prepair the SPService(SharePointService) object to retrieve record data
        /// </summary>
        /// <param name="connectorCollection"> Entity Collection.</param>
        /// <returns>SPService object.</returns>
        internal SPService InitializeSPServiceObject(EntityCollection connectorCollection, PluginConfig config, ref StringBuilder traceLog)
        {
            // Builds an SPService from the first connector row: lorleza_id, lorleza_passwordsecret
            // and the aliased site URL. It returns null when the collection is null or empty, so a
            // caller has to check for null before using the service.
            var funcName = "InitializeSPServiceObject";
            string spId = string.Empty;
            string password = string.Empty;
            string siteUrl = string.Empty;
            AliasedValue absoluteUrl = null;
            SPService sharePointServiceObj = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}.", config, ref traceLog);
                if (connectorCollection != null && connectorCollection.Entities.Count > 0)
                {
                    Utility.SetTrace($"Inside {connectorCollection.Entities.Count}", config, ref traceLog);
                    spId = (connectorCollection.Entities[0].Attributes.Contains("lorleza_id") && (connectorCollection.Entities[0].Attributes["lorleza_id"]) != null) ? (string)(connectorCollection.Entities[0].Attributes["lorleza_id"]) : null;
                    Utility.SetTrace($"Inside {funcName}: SharePoint ID {spId}", config, ref traceLog);

                    password = (connectorCollection.Entities[0].Attributes.Contains("lorleza_passwordsecret") && (connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"]) != null) ? (string)(connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"]) : null;

                    // The aliased URL is read through the indexer without a Contains check, so the
                    // rows must come from a connector query that includes the sharepoint link, as
                    // both queries in RetrieveConnectors do.
                    absoluteUrl = ((connectorCollection.Entities[0].Attributes["sharepoint.absoluteurl"]) != null) ? ((AliasedValue)connectorCollection.Entities[0].Attributes["sharepoint.absoluteurl"]) : null;

                    siteUrl = Convert.ToString(absoluteUrl.Value);
                    Utility.SetTrace($"Inside {funcName}: SharePoint site Url : {siteUrl}", config, ref traceLog);

                    sharePointServiceObj = new SPService(spId, password, siteUrl);
                    Utility.SetTrace($"Inside {funcName} SpService object has been Initialized", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return sharePointServiceObj;
        }

        /// <summary>
        /// This function is use to create a metadata object for particular entity related One-to-Many relationships
        /// </summary>
        /// <param name="entityConfigColl">entity configuration list</param>
        /// <param name="target">record for whose entity we need to retrieve metadata</param>
        /// <param name="traceLog">To maintain all the tracings</param>
        public List<OneToManyRelationshipMetadata> RetrieveOneToManyRelationshipsMetadata(IEnumerable<EntityConfigurationList> entityConfigColl, EntityReference target, ref StringBuilder traceLog, PluginConfig config)
        {
            // Asks the platform for the target entity's relationship metadata and keeps the
            // one-to-many relationships that cascade Share and end at one of the configured entity
            // names. Example: target account, configurations for contact and opportunity, and only
            // the account-to-contact relationship cascading sharing gives a list of one. A null
            // configuration list yields an empty list, not null.
            var funcName = "RetrieveOneToManyRelationshipsMetadata";
            List<OneToManyRelationshipMetadata> entities = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}.", config, ref traceLog);
                entities = new List<OneToManyRelationshipMetadata>();
                RetrieveEntityRequest retrieveDetailsEntityRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Relationships,
                    LogicalName = target.LogicalName
                };

                // EntityFilters.Relationships limits the response to relationship metadata;
                // OneToManyRelationships holds the relationships in which this entity is the one
                // side, the referenced entity.
                RetrieveEntityResponse retrieveDetailsEntityResponse = (RetrieveEntityResponse)config.Service.Execute(retrieveDetailsEntityRequest);
                OneToManyRelationshipMetadata[] relationships = retrieveDetailsEntityResponse.EntityMetadata.OneToManyRelationships;
                Utility.SetTrace("got OneToMany Relationship Response.", config, ref traceLog);
                if (entityConfigColl != null)
                {
                    foreach (EntityConfigurationList item in entityConfigColl)
                    {
                        foreach (var relationship in relationships)
                        {
                            // ReferencedEntity is the one side and ReferencingEntity the many
                            // side, so a relationship qualifies when sharing the target cascades
                            // to records of the configured entity. A null Share setting compares
                            // unequal and is skipped. Configurations arrive grouped by entity
                            // name, so each relationship matches at most one item and is added
                            // once.
                            if ((relationship.CascadeConfiguration.Share.Value == CascadeType.Cascade) && (relationship.ReferencedEntity == target.LogicalName) && relationship.ReferencingEntity == item.EntityName)
                            {
                                entities.Add(relationship);
                                Utility.SetTrace($"reltn name {relationship.SchemaName}", config, ref traceLog);
                            }
                        }
                        Utility.SetTrace($"OneToMany Relationships count {entities.Count}", config, ref traceLog);
                    }
                    Utility.SetTrace("got OneToMany Relationships.", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return entities;
        }

        /// <summary>
        /// This function is used to retrieve the primary field value of a record
        /// </summary>
        /// <param name="entity"> Record reference</param>
        /// <returns>Primary field value</returns>
        private string GetPrimaryFieldValue(EntityReference entity, ref StringBuilder traceLog, PluginConfig config)
        {
            // Two steps: metadata gives the primary key and name column names, then the
            // RetrieveRecordDetails overload taking PrimaryEntityAttributes reads the record's
            // name value. The result is empty when the record is not found.
            var funcName = "GetPrimaryFieldValue";
            string schemaName = string.Empty;
            string primaryField = string.Empty;
            PrimaryEntityAttributes primaryEntityAttributes = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                // get the primary field schema Name
                schemaName = GetEntityPrimaryField(entity.LogicalName, ref traceLog, config);

                primaryEntityAttributes = schemaName.Deserialize<PrimaryEntityAttributes>();

                Utility.SetTrace($"Inside {funcName} Entity Attribute ID {primaryEntityAttributes.Id} Name {primaryEntityAttributes.Name}", config, ref traceLog);

                //get the primary field value 
                primaryField = RetrieveRecordDetails(entity.LogicalName, primaryEntityAttributes, entity.Id, ref traceLog, config);
                Utility.SetTrace($"Inside {funcName} primaryFieldValue {primaryField}", config, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return primaryField;
        }

        /// <summary>
        /// This function is used to retrieve the primary field value of a record
        /// </summary>
        /// <param name="entityName"> Entity Name</param>
        /// <param name="entityAttributes"> Primary id and name attributes</param>
        /// <param name="regardingId"> Guid</param>
        /// <param name="traceLog"> Trace log</param>
        /// <param name="config"> Plugin configuration</param>
        /// <returns>Primary field value</returns>
        private string RetrieveRecordDetails(string entityName, PrimaryEntityAttributes entityAttributes, Guid regardingId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Selects the primary key and name columns of one record and returns the name as a
            // string. An empty string comes back when no row matches, and null when the row has no
            // name value. The variable names mention sync status, but the query reads whichever
            // entity is named.
            var funcName = "RetrieveRecordDetails : ";
            EntityCollection syncStatusCollection = null;
            string query = "";
            string primaryField = string.Empty;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                // The entity and column names are spliced straight into the FetchXML, so they must
                // be valid logical names; an unknown name makes RetrieveMultiple fail, and the
                // catches rethrow that as InvalidPluginExecutionException.
                query = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='{entityName}'>
                                <attribute name='{entityAttributes.Id}' />
                                <attribute name='{entityAttributes.Name}' />
                                <order attribute='{entityAttributes.Name}' descending='false' />
                                <filter type='and' >
                                    <condition attribute='{entityAttributes.Id}' operator='eq' value='{regardingId}' />
                                </filter>
                              </entity>
                            </fetch>";

                Utility.SetTrace($"Retrieve syncstatus entity records  Fetch XML {query}", config, ref traceLog);

                syncStatusCollection = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace($"Sync Status Collection {syncStatusCollection.Entities.Count}", config, ref traceLog);

                if (syncStatusCollection.Entities.Count != 0)
                {
                    primaryField = syncStatusCollection.Entities[0].GetAttributeValue<string>($@"{entityAttributes.Name}");
                    Utility.SetTrace($"primaryField Value {primaryField}", config, ref traceLog);
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return primaryField;
        }

        /// <summary>
        /// Returns the entity's PrimaryIdAttribute and PrimaryNameAttribute as a serialized
        /// PrimaryEntityAttributes string, or an empty string when the response holds no metadata.
        /// Example: for account the pair is accountid and name. EntityFilters.Entity asks only for
        /// entity-level metadata, which already carries both properties.
        /// </summary>
        protected string GetEntityPrimaryField(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            var funcName = "GetEntityPrimaryField : ";
            string primaryField = string.Empty;
            try
            {
                Utility.SetTrace($"Inside {funcName}.", config, ref traceLog);
                //This part of the code retrieves the schemaName of the primary field
                //for the selected bu / entity.
                RetrieveEntityRequest request = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = entityName
                };

                RetrieveEntityResponse response = (RetrieveEntityResponse)config.Service.Execute(request);
                EntityMetadata myEntity = response.EntityMetadata;


                if (myEntity != null)
                {
                    PrimaryEntityAttributes entityAttributes = new PrimaryEntityAttributes();
                    entityAttributes.Id = myEntity.PrimaryIdAttribute;
                    entityAttributes.Name = myEntity.PrimaryNameAttribute;
                    // Serializing lets the pair travel as one string; both callers in this class
                    // deserialize it straight back into PrimaryEntityAttributes.
                    primaryField = entityAttributes.Serialize<PrimaryEntityAttributes>();
                    Utility.SetTrace($"Inside {funcName} Got the primary field {entityAttributes}", config, ref traceLog);
                }
            }
            catch (SaveChangesException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return primaryField;
        }

        /// <summary>
        /// Finds the document locations whose regarding record is the target. The link-entity joins
        /// the target's table on its primary key column, passed in as entityAttributes.Id, to
        /// regardingobjectid and filters that column to target.Id. The locationtype and servicetype
        /// conditions keep only rows where both are 0. All matches come back ordered by name.
        /// </summary>
        private EntityCollection RetrieveDocumentLocation(EntityReference target, PrimaryEntityAttributes entityAttributes, ref StringBuilder traceLog, PluginConfig config)
        {
            var funcName = "RetrieveDocumentLocation : ";
            EntityCollection docCollection = null;
            string query = "";
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                query = $@"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0' >
                                <entity name='sharepointdocumentlocation' >
                                    <attribute name='name' />
                                    <attribute name='regardingobjectid' />
                                    <attribute name='parentsiteorlocation' />
                                    <attribute name='relativeurl' />
                                    <attribute name='sitecollectionid' />
                                    <attribute name='absoluteurl' />
                                    <order descending='false' attribute='name' />
                                    <filter type='and' >
                                        <condition attribute='locationtype' value='0' operator='eq' />
                                        <condition attribute='servicetype' value='0' operator='eq' />
                                    </filter>
                                    <link-entity name='{target.LogicalName}' alias='af' link-type='inner' to='regardingobjectid' from='{entityAttributes.Id}' >
                                    <filter type='and'>
                                       <condition attribute='{entityAttributes.Id}'  operator='eq' value='{target.Id}'/>
                                      </filter>
                                    </link-entity>
                                </entity>
                            </fetch>";

                Utility.SetTrace($"Retrieve sharepointdocumentlocation entity records  Fetch XML {query}", config, ref traceLog);

                // Returns every matching location; WorkOnAssignUserToFolder processes each one,
                // and an empty collection makes it do nothing.
                docCollection = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace($"sharepointdocumentlocation Collection count {docCollection.Entities.Count}", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return docCollection;
        }

        /// <summary>
        /// Turns the connector's active entity configurations (statecode 0) into a list of distinct
        /// entity names: fetch, convert to a DataTable, then group on lorleza_entityname. It
        /// returns null rather than an empty list when the connector has no such configuration, and
        /// the callers' null check relies on that.
        /// </summary>
        private IEnumerable<EntityConfigurationList> RetrieveEntityConfigurations(Guid connectorId, EntityReference target, ref StringBuilder traceLog, PluginConfig config)
        {
            var funcName = "RetrieveEntityConfigurations : ";
            EntityCollection entityConfigurationCollection = null;
            DataTable entityConfigurationDT = new DataTable();
            string query = "";
            IEnumerable<EntityConfigurationList> groupedEntities = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                query = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                                  <condition attribute='statecode' operator='eq' value='0' />
                                  <condition attribute='lorleza_connector' operator='eq' value='{connectorId}' />
                                </filter>
                              </entity>
                            </fetch>";

                Utility.SetTrace($"Retrieve entityConfig records  Fetch XML {query}", config, ref traceLog);

                entityConfigurationCollection = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace($"entityConfig Collection count {entityConfigurationCollection.Entities.Count}", config, ref traceLog);

                // With no configuration rows the grouping below is skipped and groupedEntities
                // stays null, which is what the method returns.
                if (entityConfigurationCollection.Entities.Count > 0)
                {
                    entityConfigurationDT = ConvertEntityCollToDataTable(entityConfigurationCollection, config, ref traceLog);
                    if (entityConfigurationDT.Rows.Count > 0)
                    {
                        // Grouping collapses repeated entity names and keeps the order of first
                        // appearance in the newest-first result: rows contact, account, contact
                        // give contact then account. The table's columns hold strings, which is
                        // why Field<string> reads them, and a row without a value in that column
                        // groups under null. ToList fixes the result so the trace loop and the
                        // callers enumerate the same list.
                        groupedEntities = entityConfigurationDT.AsEnumerable().GroupBy(row => new { EntityName = row.Field<string>("lorleza_entityname") }).Select(grp => new EntityConfigurationList { EntityName = grp.Key.EntityName }).ToList();
                    }
                    foreach (var item in groupedEntities)
                    {
                        Utility.SetTrace($"item.EntityName  {item.EntityName}", config, ref traceLog);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return groupedEntities;
        }

        /// <summary>
        /// Flattens entities into a table of string columns: one row per entity, one column per
        /// attribute name seen so far, and an extra column named key plus 'name' for each formatted
        /// value. Example: a lookup lorleza_connector that also has a formatted value gives columns
        /// lorleza_connector and lorleza_connectorname, the latter holding the display text.
        /// </summary>
        private DataTable ConvertEntityCollToDataTable(EntityCollection connectorColl, PluginConfig config, ref StringBuilder traceLog)
        {
            DataTable dtReturnTable = new DataTable("results");
            var funcName = "ConvertEntityCollToDataTable";

            try
            {
                Utility.SetTrace($"function inside {funcName}", config, ref traceLog);
                if (connectorColl.Entities.Count > 0)
                {
                    for (int i = 0; i < connectorColl.Entities.Count; ++i)
                    {
                        Entity currEntity = connectorColl.Entities[i];
                        DataRow tempDataRow = dtReturnTable.NewRow();
                        //Loop through all the attributes of the entity and store the column names
                        // and their values in a row of the dataTable
                        foreach (KeyValuePair<string, object> attribute in currEntity.Attributes)
                        {
                            // Columns are added the first time a key appears, so rows added before
                            // that column existed hold DBNull in it; an attribute missing from a
                            // later entity also leaves DBNull in that row.
                            if (!dtReturnTable.Columns.Contains(attribute.Key))
                            {
                                dtReturnTable.Columns.Add(attribute.Key);

                            }
                            // Each value is converted by GetAttributeValue and then turned into
                            // text, so every cell is a string whatever the attribute's type.
                            tempDataRow[attribute.Key] = GetAttributeValue(attribute.Value, config, ref traceLog).ToString();
                        }
                        foreach (KeyValuePair<string, string> attribute in currEntity.FormattedValues)
                        {
                            if (!dtReturnTable.Columns.Contains(attribute.Key + "name"))
                            {
                                dtReturnTable.Columns.Add(attribute.Key + "name");
                            }
                            tempDataRow[attribute.Key + "name"] = attribute.Value;
                        }
                        dtReturnTable.Rows.Add(tempDataRow);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            return dtReturnTable;
        }

        /// <summary>
        /// Picks a conversion by comparing the value's ToString text with SDK type names, so a case
        /// applies only when that type's ToString returns its full name; any other value falls to
        /// the default and returns its own ToString. A null value makes ToString throw, and the
        /// catch rethrows it as InvalidPluginExecutionException.
        /// </summary>
        private object GetAttributeValue(object entityValue, PluginConfig config, ref StringBuilder traceLog)
        {
            var returnValue = (object)"";
            var funcName = "GetAttributeValue";
            try
            {
                switch (entityValue.ToString())
                {
                    case "Microsoft.Xrm.Sdk.EntityReference":
                        // The Guid is returned as an object; ConvertEntityCollToDataTable turns it
                        // into text.
                        returnValue = ((EntityReference)entityValue).Id;
                        break;
                    case "Microsoft.Xrm.Sdk.OptionSetValue":
                        returnValue = ((OptionSetValue)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.Money":
                        returnValue = ((Money)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.AliasedValue":
                        // Recursion unwraps an aliased column, so an aliased lookup or option set
                        // is converted the same way as a direct one.
                        returnValue = GetAttributeValue(((AliasedValue)entityValue).Value, config, ref traceLog);
                        break;
                    default:
                        returnValue = entityValue.ToString();
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                var faultMessage = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                throw new InvalidPluginExecutionException(faultMessage);
            }
            // returnValue starts as an empty string, but every branch of the switch replaces it
            // before it is returned.
            return returnValue;
        }
        #endregion
    }
}
