/*
 * When a SharePoint document location is created with a regarding record, this plugin writes one
 * or more lorleza_sss_syncstatus records that describe it. Execute checks the caller's roles and
 * the license, InitiateProcess rejects an empty primary id, and OnCreateOfDocumentLocation reads
 * the Target. It then fetches the parent location's relative URL and uses that URL as the entity
 * name key for the entity configuration, primary field metadata, owner and parent sync status
 * lookups. A user owner yields one record; a team owner yields a team record and, after a pause,
 * one record per enabled team member. All methods share one PluginConfig and one trace
 * StringBuilder passed by ref, and each turns failures into InvalidPluginExecutionException, which
 * Execute logs before rethrowing.
 */
using System;
using System.Text;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using UserDetails = Solralia.SharePointSecuritySync.Plugins.BusinessEntity.UserDetails;

namespace Solralia.SharePointSecuritySync.Plugins
{
    //This plugin is registered on create of document location entity
    public class OnCreateOfDocumentLocationCreateSyncStatusRecord : IPlugin
    {
        /// <summary>
        /// Entry point for the plugin. The work runs only when Utility.checkedLoggedInUserRole
        /// returns at least one role record; a null or empty collection ends the call quietly, with
        /// nothing created and no error raised. Any exception from the chain below is traced,
        /// recorded through Utility.CreateErrorLog together with all trace text gathered so far,
        /// and rethrown as a fresh InvalidPluginExecutionException.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Label used only inside trace and error log text, so the log shows which method was
            // left when a failure surfaced.
            string methodName = "Execute : ";

            // Declared outside the try so the catch blocks can pass it to SetTrace and
            // CreateErrorLog; it stays null if the PluginConfig constructor itself throws.
            PluginConfig config = null;
            // One builder gathers trace lines from every method in this class, since each receives
            // it by ref. Its full text becomes the details of the error log written in Execute's
            // catch blocks, so it shows how far processing got before a failure.
            StringBuilder traceLog = new StringBuilder();

            // Holds the result of the role check; only its count matters here, as no role record
            // is read afterwards.
            EntityCollection rolesCollection = null;

            try
            {
                //Set Plugin Config
                config = new PluginConfig(serviceProvider);

                Utility.SetTrace(string.Format("Inside  {0}", methodName), config, ref traceLog);                                

                //Check if loggedIn user can execute plugin
                rolesCollection = Utility.checkedLoggedInUserRole(config, ref traceLog);
                // Both the null check and the count check must pass. An empty collection skips
                // licensing and processing altogether, so a user without a matching role can
                // create document locations without producing any sync status record.
                if (rolesCollection != null && rolesCollection.Entities.Count > 0)
                {
                    // License validation runs before any query or record creation. If it throws,
                    // control jumps straight to the catch blocks below, the failure is logged with
                    // the trace so far, and the document location operation receives the error.
                    Utility.ValidateLicense(config);
                    // The trace builder is passed by ref, so lines appended deep inside the helper
                    // methods are still visible here when an exception reaches the catch blocks.
                    InitiateProcess(ref traceLog, config);
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Marks the exit in the shared trace before that trace is copied into the error
                // log, so the stored details end with where processing stopped.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                // The inner exception's message is preferred when one exists. The helpers below
                // rethrow InvalidPluginExecutionException built from a plain string with no inner
                // exception, so for those this falls back to ex.Message. Example: a fault whose
                // inner message is "X" becomes an InvalidPluginExecutionException("X") in the
                // helper, and that exception reaches here with Message "X".
                string innerMessage = ex.InnerException != null && ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message;

                // Every catch branch in Execute passes the same arguments: this method's label,
                // the chosen message, the value 2 and the complete trace text.
                Utility.CreateErrorLog(methodName, innerMessage, 2, traceLog.ToString(), config);

                // The same message is used again for the thrown exception, so the error log and
                // the failure returned to the caller carry the same text.
                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // This branch catches the wrapped exceptions that every helper in this class
                // throws, as well as any InvalidPluginExecutionException raised directly by the
                // Utility calls.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                // Wrapped exceptions from the helpers have no inner exception, so this normally
                // resolves to ex.Message, which keeps the text of the first failure unchanged.
                string innerMessage = ex.InnerException != null && ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message;

                // Logged the same way as in the fault branch, so the branch that caught the error
                // does not change what ends up in the error log.
                Utility.CreateErrorLog(methodName, innerMessage, 2, traceLog.ToString(), config);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                // The catch-all branch covers anything else, for example a null reference or a
                // format error raised while building records, and records it the same way as the
                // other two branches.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                string innerMessage = ex.InnerException != null && ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message;

                // The trace recorded here includes every line appended before the failure,
                // including those written by helpers several calls deep.
                Utility.CreateErrorLog(methodName, innerMessage, 2, traceLog.ToString(), config);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion
        }

        //Initiate Process
        #region InitiateProcess

        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            // Checks the context and then hands off to the document location handling. It writes
            // the message name, primary entity id, primary entity name and depth to the trace
            // first, so every later failure log shows which record and which call depth triggered
            // the run.
            string methodName = "InitiateProcess";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // MessageName is lowercased only for this trace line; the switch in
                // OnCreateOfDocumentLocation compares the original casing.
                Utility.SetTrace(string.Format("{0} Message Name : ", methodName) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", methodName) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", methodName) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", methodName) + config.PluginContext.Depth, config, ref traceLog);

                // An empty primary entity id means there is no record to work on. Processing stops
                // here without error, and nothing is created.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    Utility.SetTrace("No Record Exists", config, ref traceLog);
                    return;
                }

                // Receives the same trace builder and config, so everything the handler traces is
                // appended to the builder that Execute logs on failure.
                OnCreateOfDocumentLocation(ref traceLog, config);
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                // Like every helper below, this rethrows a new InvalidPluginExecutionException
                // built from a message string only, which drops the inner exception; each outer
                // layer therefore sees a plain message and passes it on unchanged.
                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion
        }

        #endregion

        //On Create of Document Location
        #region OnCreateOfDocumentLocation

        public void OnCreateOfDocumentLocation(ref StringBuilder traceLog, PluginConfig config)
        {
            // Main handler for a newly created document location. It maps the message name to a
            // number, reads the Target, and resolves the parent location's relative URL. That URL
            // then drives the entity configuration lookup, the primary field metadata lookup, the
            // owner lookup and the parent sync status lookup. It creates sync status records only
            // when the regarding entity passes the ownership check, a matching configuration
            // exists, and the owner is a user or a team.
            string methodName = "OnCreateOfDocumentLocation";

            string entityName = string.Empty;
            Guid siteCollectionId = Guid.Empty;
            // Filled first with the new location's id by GetInputParameterValue, then overwritten
            // with the id of each sync status record created below; after the team member loop it
            // holds the id of the last record created.
            Guid sharepointSyncRecordId = Guid.Empty;
            Guid parentSyncStatusId = Guid.Empty;
            Guid entityConfigurationId = Guid.Empty;
            EntityCollection entityConfigurationCollection = null;
            EntityReference regardingId = null;
            EntityCollection usersCollection = null;
            Guid regardingIdEntityId = Guid.Empty;
            string connectorId = string.Empty;


            // Stays 0 when MessageName matches none of the switch cases; that value is then
            // written as the message option on every record created.
            int messageType = 0;
            EntityReference parentDocLocation = null;

            string parentLocRelativeUrl = string.Empty;
            // Stays empty until the owner branch serializes actionDetailsObj, so the trace written
            // before the regarding check logs an empty value for it.
            string actionDetails = "";
            string actionName = "";
            string primaryEntityId;
            // Filled by deserializing the string from GetEntityPrimaryField; its Id holds the
            // primary id attribute name and its Name the primary name attribute name.
            PrimaryEntityAttributes primaryEntityAttribte = null;
            string primaryFieldValue;
            // Passed as the status argument of CreateSyncStatusRecord, so this value is written
            // into statuscode on every sync status record this run creates.
            int origin = 966620001;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The comparison is exact and case sensitive. For example, "Update" maps to
                // MessageType.Update converted to int, while "update" matches no case and leaves
                // messageType at 0.
                switch (config.PluginContext.MessageName)
                {
                    case "Create":
                        messageType = Convert.ToInt32(MessageType.Create);
                        break;
                    case "Update":
                        messageType = Convert.ToInt32(MessageType.Update);
                        break;
                    case "Delete":
                        messageType = Convert.ToInt32(MessageType.Delete);
                        break;
                    case "ModifyAccess":
                        messageType = Convert.ToInt32(MessageType.ModifyAccess);
                        break;
                    case "Associate":
                        messageType = Convert.ToInt32(MessageType.Associate);
                        break;
                    case "Disassociate":
                        messageType = Convert.ToInt32(MessageType.Disassociate);
                        break;
                }

                // Every argument is passed by ref and is filled only when the message is Create
                // and the Target is an Entity. Otherwise the initial values stay: empty name,
                // empty site id and null regarding, which stops processing at the regarding check
                // below.
                GetInputParameterValue(ref entityName, ref siteCollectionId, ref regardingId, ref sharepointSyncRecordId, ref parentDocLocation, ref traceLog, config);

                // This payload is shared by both the user and the team owner branches. The fields
                // left empty or null here are overwritten only where a branch needs them, for
                // example entityAndRoles in the team branch.
                ActionDetails actionDetailsObj = new ActionDetails();

                actionDetailsObj.entityName = entityName;
                // Guid.ToString gives the hyphenated lowercase form, the same text format used for
                // every id placed in the payload.
                actionDetailsObj.regardingId = regardingId != null ? regardingId.Id.ToString() : string.Empty;
                actionDetailsObj.sharepointSiteId = siteCollectionId.ToString();
                // A location without a parent gets empty strings for both the parent id and the
                // parent relative URL.
                actionDetailsObj.parentDocumentLocation = parentDocLocation != null ? parentDocLocation.Id.ToString() : string.Empty;
                // The parent's relative URL is the key for every later lookup. An empty result
                // makes the configuration query match only configurations whose entity name equals
                // an empty string.
                actionDetailsObj.parentLocRelativeUrl = parentDocLocation != null ? RetrieveParentLocationRelativeUrl(parentDocLocation.Id, ref traceLog, config) : string.Empty;
                actionDetailsObj.connectorId = string.Empty;
                actionDetailsObj.entityConfigurationId = string.Empty;
                actionDetailsObj.entityAndRoles = null;
                actionDetailsObj.privileges = null;
                actionDetailsObj.roleId = string.Empty;

                Utility.SetTrace(string.Format("Inside {0} action Details json is serialized {1} .. {2}", methodName, actionDetailsObj.regardingId, actionDetails), config, ref traceLog);

                // A location with no regarding record creates nothing; the method returns normally
                // and no trace says so.
                if (regardingId != null)
                {
                    //Retrieve Entity Schema name
                    string entitySchema = GetEntitySchemaNameIfExists(regardingId.LogicalName, ref traceLog, config);

                    if (!string.IsNullOrEmpty(entitySchema))
                    {
                        Utility.SetTrace(string.Format("Inside {0} for child doc loc.", methodName), config, ref traceLog);
                        // Active configurations whose entity name equals the parent's relative URL
                        // and whose connector points at this site collection, newest first. Index
                        // 0 is therefore the most recently created match.
                        entityConfigurationCollection = RetrieveEntityConfigurationRecord(actionDetailsObj.parentLocRelativeUrl, siteCollectionId, ref traceLog, config);
                        // With no matching configuration the handler creates nothing and skips the
                        // completion trace as well.
                        if (entityConfigurationCollection.Entities.Count > 0)
                        {
                            Utility.SetTrace(string.Format("Inside {0} entityConfiguration {1}", methodName, entityConfigurationCollection.Entities[0].Id), config, ref traceLog);
                            Utility.SetTrace(string.Format("Inside {0} Get Primary field", methodName), config, ref traceLog);
                            //Get the Primary id and name of the regardingId 
                            primaryEntityId = GetEntityPrimaryField(actionDetailsObj.parentLocRelativeUrl, ref traceLog, config);

                            //Convert json to object
                            primaryEntityAttribte = PluginExtensions.Deserialize<PrimaryEntityAttributes>(primaryEntityId);

                            Utility.SetTrace(string.Format("Inside {0} Entity Attribute ID {1} Name {2}", methodName, primaryEntityAttribte.Id, primaryEntityAttribte.Name), config, ref traceLog);
                            //Retrieve the primary value of the record
                            primaryFieldValue = RetrieveRecordDetails(actionDetailsObj.parentLocRelativeUrl, primaryEntityAttribte, regardingId.Id, ref traceLog, config);
                            Utility.SetTrace(string.Format("Inside {0} primaryFieldValue {1}", methodName, primaryFieldValue), config, ref traceLog);
                            // Example: MessageName "Create" and primary name "Alpha Project" give
                            // "Create Action of Alpha Project". An empty primary name gives
                            // "Create Action of ".
                            actionName = string.Format("{0} Action of {1}", config.PluginContext.MessageName, primaryFieldValue);

                            Utility.SetTrace(string.Format("Inside {0} actionname : {1}.", methodName, actionName), config, ref traceLog);
                            //Retrieve Connector from the RegardingId
                            connectorId = entityConfigurationCollection.Entities[0].Attributes.Contains("lorleza_connector") ? Convert.ToString(((EntityReference)entityConfigurationCollection.Entities[0].Attributes["lorleza_connector"]).Id) : string.Empty;
                            // Finds a top-level sync status record (one with no parent of its own)
                            // for the same entity name and connector. Guid.Empty comes back when
                            // none exists, and in that case the new records get no parent link.
                            parentSyncStatusId = RetrieveParentSyncStatusId(actionDetailsObj.parentLocRelativeUrl, connectorId, ref traceLog, config);
                            Utility.SetTrace(string.Format("Inside {0} parentSyncStatusId {1}.", methodName, parentSyncStatusId), config, ref traceLog);
                            // Same configuration as the connector above, so the connector and
                            // configuration written to each record always come from one
                            // configuration row.
                            entityConfigurationId = entityConfigurationCollection.Entities[0].Id;
                            //Check if Owner is user 
                            EntityReference owner = RetrieveOwnerId(regardingId.LogicalName, primaryEntityAttribte.Id, regardingId.Id, ref traceLog, config);
                            Utility.SetTrace(string.Format("Inside outside {0} owner {1}.", methodName, owner.LogicalName.ToLower()), config, ref traceLog);
                            // Owners whose logical name is neither systemuser nor team create no
                            // record, although the completion trace below is still written.
                            if (owner.LogicalName.ToLower() == "systemuser")
                            {
                                Utility.SetTrace(string.Format("Inside user {0} record {1}.", methodName, entityName), config, ref traceLog);
                                // For a user owner both logical name fields are set to systemuser,
                                // while connector and configuration stay empty strings in the
                                // payload, unlike the per-member payloads built in the team
                                // branch.
                                actionDetailsObj.entityLogicalName = owner.LogicalName;
                                actionDetailsObj.supportedEntityLogicalName = owner.LogicalName;
                                // Serialization happens only after the owner fields are set, so
                                // the stored action details include them.
                                actionDetails = PluginExtensions.Serialize<ActionDetails>(actionDetailsObj);
                                // A single record is created for a user owner, named after the
                                // action and primary name and linked to the parent sync status
                                // only when one was found.
                                sharepointSyncRecordId = CreateSyncStatusRecord(actionName, actionDetails, messageType, config.PluginContext.PrimaryEntityName, origin, entityConfigurationId, ref traceLog, config, connectorId, parentSyncStatusId.ToString());
                            }

                            // A separate if rather than else, but the two logical name tests
                            // cannot both hold for one owner, so at most one branch runs.
                            if (owner.LogicalName.ToLower() == "team")
                            {
                                Utility.SetTrace(string.Format("Inside team {0} record {1}.", methodName, entityName), config, ref traceLog);

                                //Retrieve users record
                                string userDetails = "";
                                UserDetails userdetailsObj = new UserDetails();
                                userdetailsObj.UserId = owner.Id.ToString();
                                // With the "team" argument the lookup reads the team row itself
                                // and returns its business unit id, null when the team row is not
                                // found.
                                userdetailsObj.BusinessUnit = RetrieveBusinessUnit(userdetailsObj.UserId, "team", ref traceLog, config);
                                // Here the team id, not a user id, goes into UserId, so the
                                // team-level record carries the team and its business unit.
                                actionDetailsObj.entityAndRoles = userdetailsObj;
                                actionDetailsObj.entityLogicalName = owner.LogicalName;
                                actionDetailsObj.supportedEntityLogicalName = owner.LogicalName;
                                actionDetails = PluginExtensions.Serialize<ActionDetails>(actionDetailsObj);
                                // The team-level record is created before any member records, and
                                // uses the same name format as the user case, without a member id
                                // suffix.
                                sharepointSyncRecordId = CreateSyncStatusRecord(actionName, actionDetails, messageType, config.PluginContext.PrimaryEntityName, origin, entityConfigurationId, ref traceLog, config, connectorId, parentSyncStatusId.ToString());

                                // Blocks the plugin thread for 10000 ms (ten seconds) after the
                                // team record is created and before any member record is created,
                                // so each team-owned run takes at least that long.
                                System.Threading.Thread.Sleep(10000);
                                // A fresh payload for the member records. Unlike actionDetailsObj,
                                // it carries the connector and configuration ids and marks
                                // supportedEntityLogicalName as systemuser while entityLogicalName
                                // stays team.
                                ActionDetails actionDetailSysUser = new ActionDetails();
                                actionDetailSysUser.entityName = entityName;
                                actionDetailSysUser.regardingId = regardingId != null ? regardingId.Id.ToString() : string.Empty;
                                actionDetailSysUser.sharepointSiteId = siteCollectionId.ToString();
                                actionDetailSysUser.parentDocumentLocation = parentDocLocation != null ? parentDocLocation.Id.ToString() : string.Empty;
                                // Repeats the parent lookup done for actionDetailsObj, giving the
                                // same relative URL unless that location changed in between.
                                actionDetailSysUser.parentLocRelativeUrl = parentDocLocation != null ? RetrieveParentLocationRelativeUrl(parentDocLocation.Id, ref traceLog, config) : string.Empty;
                                actionDetailSysUser.connectorId = connectorId;
                                actionDetailSysUser.entityConfigurationId = entityConfigurationId.ToString();
                                actionDetailSysUser.privileges = null;
                                actionDetailSysUser.roleId = string.Empty;
                                actionDetailSysUser.entityLogicalName = owner.LogicalName;
                                actionDetailSysUser.supportedEntityLogicalName = "systemuser";

                                // Because the owner is a team, the team query returns a row and
                                // this yields the team's members that are enabled, have access
                                // mode 0 and have a directory object id, each listed once.
                                usersCollection = CheckIfUserOrTeamAndGetCollection(owner.Id, config, ref traceLog);
                                // A team with no qualifying members ends with only the team-level
                                // record.
                                if (usersCollection != null && usersCollection.Entities.Count > 0)
                                {
                                    for (int usercount = 0; usercount < usersCollection.Entities.Count; usercount++)
                                    {
                                        // Each member record name adds the member id. Example:
                                        // "Create Action of Alpha Project - " followed by that
                                        // member's Guid, so names differ per member.
                                        actionName = string.Format("{0} Action of {1} - {2}", config.PluginContext.MessageName, primaryFieldValue, usersCollection.Entities[usercount].Id);
                                        //Retrieve users record
                                        UserDetails userdetailsObjSysUser = new UserDetails();
                                        userdetailsObjSysUser.UserId = usersCollection.Entities[usercount].Id.ToString();
                                        // The "systemuser" query also requires a connection detail
                                        // row with a SharePoint user id. A member without one
                                        // still gets a record, with a null business unit in its
                                        // payload.
                                        userdetailsObjSysUser.BusinessUnit = RetrieveBusinessUnit(userdetailsObjSysUser.UserId, "systemuser", ref traceLog, config);
                                        // The same payload object is reused on every pass, and
                                        // only entityAndRoles changes, so each serialized string
                                        // holds the current member's id and business unit.
                                        actionDetailSysUser.entityAndRoles = userdetailsObjSysUser;
                                        userDetails = PluginExtensions.Serialize<ActionDetails>(actionDetailSysUser);
                                        Utility.SetTrace("in 4", config, ref traceLog);
                                        // Each member record links to the same parent sync status
                                        // and configuration as the team record. The returned id
                                        // replaces the previous one each pass.
                                        sharepointSyncRecordId = CreateSyncStatusRecord(actionName, userDetails, messageType, config.PluginContext.PrimaryEntityName, origin, entityConfigurationId, ref traceLog, config, connectorId, parentSyncStatusId.ToString());
                                    }
                                }
                            }
                            // Written whenever a configuration matched, even when the owner was
                            // neither user nor team and nothing was created.
                            Utility.SetTrace(string.Format("Inside {0} Sync Status for child document location has been Created.", methodName), config, ref traceLog);
                        }
                    }
                }
            }
            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion
        }
        #endregion

        //Retrieve Business Unit
        private string RetrieveBusinessUnit(string userId, string owner, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the business unit id of a team or of a user, as a string. It returns null
            // when the query finds no row, and an empty string when the row lacks a businessunitid
            // value. The second argument chooses the query: "team" in any casing reads the team,
            // and any other value takes the user branch.
            string methodName = "RetrieveBusinessUnit : ";

            EntityCollection businessUnit = null;
            string businessUnitId = string.Empty;
            string businessunitFetchXml = "";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // Only the exact text team, ignoring case, selects the team query; "systemuser"
                // and every other value fall through to the user query.
                if (owner.ToLower() == "team")
                {
                    // The id is inserted into the filter as is; a Guid argument prints in the
                    // hyphenated form that FetchXML accepts.
                    businessunitFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                      <entity name='team'>
                                        <attribute name='name' />
                                        <attribute name='businessunitid' />
                                        <attribute name='teamid' />
                                        <attribute name='teamtype' />
                                        <order attribute='name' descending='false' />
                                        <filter type='and'>
                                          <condition attribute='teamid' operator='eq' value='{0}' />
                                        </filter>
                                      </entity>
                                    </fetch>", userId);
                }
                else
                {
                    // Matches the user only if enabled, with access mode 0, a directory object id,
                    // an inner-joined connection detail row holding a SharePoint user id, and an
                    // existing business unit; missing any of these yields no row and a null
                    // result.
                    businessunitFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='systemuser'>
                                <attribute name='fullname' />
                                <attribute name='businessunitid' />
                                <attribute name='systemuserid' />
                                <order attribute='fullname' descending='false' />
                                <filter type='and'>
                                  <condition attribute='systemuserid' operator='eq' value='{0}' />
                                    <condition attribute='isdisabled' operator='eq' value='0' />
                                    <condition attribute='accessmode' operator='eq' value='0' />
                                    <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                        </filter>
                                    <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                               <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                <link-entity name='businessunit' from='businessunitid' to='businessunitid' link-type='inner' alias='businessunit' >
                                  <attribute name='businessunitid' />
                                </link-entity>
                              </entity>
                            </fetch>", userId);
                }

                Utility.SetTrace(string.Format("Retrieve Business Unit entity records  Fetch XML {0}", businessunitFetchXml), config, ref traceLog);

                // Only the first row is used below; with the id filter at most one user or team is
                // expected, though the inner connection detail join could repeat a user once per
                // matching detail row.
                businessUnit = config.Service.RetrieveMultiple(new FetchExpression(businessunitFetchXml));

                if (businessUnit.Entities.Count > 0)
                {

                    Guid businessUnitGuid = businessUnit.Entities[0].Id;
                    // The result is the id held in the businessunitid lookup, not the row's own
                    // id.
                    businessUnitId = businessUnit.Entities[0].Attributes.Contains("businessunitid") ? businessUnit.Entities[0].GetAttributeValue<EntityReference>("businessunitid").Id.ToString() : string.Empty;

                    Utility.SetTrace(string.Format("Business Unit Id : {0} ", businessUnitId), config, ref traceLog);
                }
                else
                {
                    // Returning null here differs from the empty string returned when the lookup
                    // attribute is missing; callers store whichever comes back directly in the
                    // payload.
                    return null;
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return businessUnitId;
        }

        //Checks if user or Team
        #region CheckIfUserOrTeamAndGetCollection
        private EntityCollection CheckIfUserOrTeamAndGetCollection(Guid userOrTeam, PluginConfig config, ref StringBuilder traceLog)
        {
            // Returns the users tied to an id, trying it as a team first. When no team has that
            // id, it returns the single user with that id if enabled, with access mode 0 and a
            // directory object id. When a team matches, it returns that team's members under the
            // same three conditions.
            string methodName = "CheckIfUserOrTeamAndGetCollection";

            EntityCollection teamsCollection = null;
            EntityCollection usersCollection = null;
            string userFetchXml = "";
            string teamFetchXml = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The team query decides which user query runs next; only its row count is used.
                teamFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                      <entity name='team'>
                                        <attribute name='name' />
                                        <attribute name='businessunitid' />
                                        <attribute name='teamid' />
                                        <attribute name='teamtype' />
                                        <order attribute='name' descending='false' />
                                        <filter type='and'>
                                          <condition attribute='teamid' operator='eq' value='{0}' />
                                        </filter>
                                      </entity>
                                    </fetch>", userOrTeam);
                teamsCollection = config.Service.RetrieveMultiple(new FetchExpression(teamFetchXml));


                // No team with this id means the id is treated as a user id.
                if (teamsCollection.Entities.Count == 0)//User Found
                {
                    // Even on the user path the result is a collection, empty when the user is
                    // disabled, has a non-zero access mode, or lacks a directory object id.
                    userFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='systemuser'>
                                <attribute name='fullname' />
                                <attribute name='businessunitid' />
                                <attribute name='title' />
                                <attribute name='address1_telephone1' />
                                <attribute name='positionid' />
                                <attribute name='systemuserid' />
                                <order attribute='fullname' descending='false' />
                                <filter type='and'>
                                  <condition attribute='systemuserid' operator='eq' value='{0}' />
                                  <condition attribute='isdisabled' operator='eq' value='0' />
                                <condition attribute='accessmode' operator='eq' value='0' />
                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                </filter>
                              </entity>
                            </fetch>", userOrTeam);
                }
                else//Team Found
                {
                    // Members are reached through the teammembership intersect table joined to the
                    // team by id; distinct set to true keeps each user once even if the joins
                    // repeat rows.
                    userFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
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
                                <link-entity name='teammembership' from='systemuserid' to='systemuserid' visible='false' intersect='true'>
                                  <link-entity name='team' from='teamid' to='teamid' alias='team'>
                                    <filter type='and'>
                                      <condition attribute='teamid' operator='eq' value='{0}' />
                                    </filter>
                                  </link-entity>
                                </link-entity>
                              </entity>
                            </fetch>", userOrTeam);
                }
                // Only one of the two user queries is ever run, depending on the team lookup
                // above.
                usersCollection = config.Service.RetrieveMultiple(new FetchExpression(userFetchXml));
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return usersCollection;
        }
        #endregion

        //Get the entity Schema name
        #region GetEntitySchemaNameIfExists
        protected string GetEntitySchemaNameIfExists(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            // Asks the platform for the entity's metadata and returns its logical name only when
            // the ownership type is neither OrganizationOwned nor None, otherwise an empty string.
            // A logical name the platform does not know makes Execute throw, which becomes an
            // InvalidPluginExecutionException below.
            string tracer = "GetEntitySchemaNameIfExists : ";
            string entityLogicalName = string.Empty;

            try
            {
                Utility.SetTrace("Requesting", config, ref traceLog);

                // Define the request need to get the right metadata of selected entity
                RetrieveEntityRequest entityRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = entityName
                };

                // Use the request to get the attribute information from the selected entity
                RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)config.Service.Execute(entityRequest);
                EntityMetadata entityMetaData = entityResponse.EntityMetadata;

                if (entityMetaData != null)
                {
                    // Both excluded types mean records carry no owner to act on; every other
                    // ownership type returns the name and lets the caller continue.
                    if (entityMetaData.OwnershipType != OwnershipTypes.OrganizationOwned && entityMetaData.OwnershipType != OwnershipTypes.None)
                    {
                        // The value returned is LogicalName from the metadata, in the same form as
                        // the input, not the SchemaName property.
                        entityLogicalName = entityMetaData.LogicalName;

                        Utility.SetTrace("Found entity metadata", config, ref traceLog);
                    }
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", tracer), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", tracer), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", tracer), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return entityLogicalName;
        }
        #endregion

        //GetInput Parameter values
        #region GetInputParameterValue
        public void GetInputParameterValue(ref string entityName, ref Guid siteCollectionId, ref EntityReference regardingId, ref Guid docLocation, ref EntityReference parentDocLocation, ref StringBuilder traceLog, PluginConfig config)
        {
            // Reads the Create Target and fills the ref arguments in order: site collection,
            // regarding, location id, parent location and entity name. For any message other than
            // create, or a missing Target, the ref values stay exactly as passed in.
            string methodName = "GetInputParameterValue";
            Entity prServiceInputParams = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // Lowercasing makes this check accept any casing of create, unlike the exact
                // switch in OnCreateOfDocumentLocation.
                if (config.PluginContext.MessageName.ToLower() == "create")
                {
                    // Requires both the key and an Entity value; a Target of another type, such as
                    // an EntityReference, also returns early.
                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Utility.SetTrace(string.Format("{0} No Target exists", methodName), config, ref traceLog);
                        return;
                    }
                    prServiceInputParams = (Entity)(config.PluginContext.InputParameters["Target"]);
                    // Each attribute is read only when present, so a missing site collection id
                    // gives Guid.Empty rather than an exception.
                    siteCollectionId = prServiceInputParams.Attributes.Contains("sitecollectionid") ? prServiceInputParams.GetAttributeValue<Guid>("sitecollectionid") : Guid.Empty;
                    Utility.SetTrace(string.Format("Inside {0}: sitecollectionid : {1}", methodName, siteCollectionId), config, ref traceLog);
                    // The regarding check comes before the location id, parent and entity name are
                    // read, so a location with no regarding record leaves those three unset.
                    regardingId = prServiceInputParams.Attributes.Contains("regardingobjectid") ? prServiceInputParams.GetAttributeValue<EntityReference>("regardingobjectid") : null;
                    if (regardingId == null)
                    {
                        Utility.SetTrace(string.Format("{0} Parent document location", methodName), config, ref traceLog);
                        return;
                    }
                    Utility.SetTrace(string.Format("Inside {0}: regardingObject : {1}", methodName, regardingId), config, ref traceLog);
                    // The location's id is copied into the caller's sync record id variable, which
                    // the caller later overwrites with created record ids.
                    docLocation = prServiceInputParams.Attributes.Contains("sharepointdocumentlocationid") ? prServiceInputParams.GetAttributeValue<Guid>("sharepointdocumentlocationid") : Guid.Empty;
                    Utility.SetTrace(string.Format("Inside {0}: sharepointdocumentlocationid : {1}", methodName, docLocation), config, ref traceLog);
                    // Null when the Target has no parent, which later makes both parent fields in
                    // the payload empty strings.
                    parentDocLocation = prServiceInputParams.Attributes.Contains("parentsiteorlocation") ? prServiceInputParams.GetAttributeValue<EntityReference>("parentsiteorlocation") : null;
                    Utility.SetTrace(string.Format("Inside {0}: parentsiteorlocation : {1}", methodName, parentDocLocation), config, ref traceLog);
                    // The entity name comes from Utility.getRelativeURL using the Target's id and
                    // is stored directly in the payload's entityName.
                    entityName = Utility.getRelativeURL(prServiceInputParams.Id, config);
                    Utility.SetTrace(string.Format("Inside {0}: entityName : {1}", methodName, entityName), config, ref traceLog);
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion
        }
        #endregion

        //Creates Sync Status record in CRM
        #region CreateSyncStatusRecord

        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, int status, Guid entityConfigurationId, ref StringBuilder traceLog, PluginConfig config, string connectorId = "", string parentExecuteActionId = "")
        {
            // Builds and creates one lorleza_sss_syncstatus record and returns its new id.
            // connectorId must be a Guid string because it is always parsed, and
            // parentExecuteActionId adds a parent link only when it is neither empty nor the
            // string form of Guid.Empty.
            Entity syncrecord = null;
            string methodName = "CreateSyncStatusRecord";
            Guid syncId = Guid.Empty;

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);
                traceLog.AppendLine(string.Format("Function inside {0}.", methodName));

                // A new in-memory record; nothing reaches the service until Create is called
                // below.
                syncrecord = new Entity("lorleza_sss_syncstatus");

                syncrecord["lorleza_name"] = actionName;
                syncrecord["lorleza_actiondetails"] = actionDetails;
                // The numeric message from the caller's switch becomes an option set value, so 0
                // is written when the message was unmapped.
                syncrecord["lorleza_message"] = new OptionSetValue(message);
                syncrecord["lorleza_entityname"] = entityName;
                syncrecord["lorleza_entityconfiguration"] = new EntityReference("lorleza_entityconfiguration", entityConfigurationId);
                // new Guid parses the string, so an empty or malformed connector id throws a
                // FormatException, which the catch-all below rethrows as
                // InvalidPluginExecutionException.
                syncrecord["lorleza_connector"] = new EntityReference("lorleza_connector", new Guid(connectorId));
                // The status argument becomes statuscode; the handler always passes its origin
                // value here.
                syncrecord["statuscode"] = new OptionSetValue(status);

                // The parent id arrives as text. Example: a parent search that found nothing
                // passes Guid.Empty.ToString(), which equals the comparison value, so the link is
                // skipped instead of pointing at the empty id.
                if (!string.IsNullOrEmpty(parentExecuteActionId) && parentExecuteActionId != Guid.Empty.ToString())
                {
                    // The parent link refers to the same table, making the new record a child of
                    // an existing sync status record.
                    syncrecord["lorleza_syncstatus"] = new EntityReference("lorleza_sss_syncstatus", new Guid(parentExecuteActionId));
                }

                //Create record and return the id
                syncId = config.Service.Create(syncrecord);

                // Reached only after Create succeeds; a failed Create skips this line and surfaces
                // through the catch blocks.
                Utility.SetTrace("Sync Status record created.", config, ref traceLog);
            }

            #region Catch
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion
            return syncId;
        }
        #endregion

        #region RetrieveConnectorId
        //Retrieve Parent location Relative Url
        private string RetrieveParentLocationRelativeUrl(Guid parentdocLocationGuid, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the relativeurl of one document location, matched by id and also requiring
            // locationtype 0 and servicetype 0. A location outside those values, or a missing one,
            // yields an empty string.
            string methodName = "RetrieveConnectorId : ";

            EntityCollection RelativeUrl = null;
            string relativeUrlFetchXml = "";
            string relativeUrlValue = string.Empty;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // All three conditions are ANDed, so an existing location of another type is
                // treated exactly like a missing one.
                relativeUrlFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='sharepointdocumentlocation'>
                                <attribute name='name' />
                                <attribute name='regardingobjectid' />
                                <attribute name='parentsiteorlocation' />
                                <attribute name='relativeurl' />
                                <attribute name='absoluteurl' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='locationtype' operator='eq' value='0' />
                                  <condition attribute='servicetype' operator='eq' value='0' />
                                  <condition attribute='sharepointdocumentlocationid' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", parentdocLocationGuid);

                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", relativeUrlFetchXml), config, ref traceLog);

                RelativeUrl = config.Service.RetrieveMultiple(new FetchExpression(relativeUrlFetchXml));

                // At most one row can match the id filter; only its relativeurl value is used.
                if (RelativeUrl.Entities.Count > 0)
                {

                    Guid relativeUrlOfDocLoc = RelativeUrl.Entities[0].Id;
                    // GetAttributeValue returns null when the row has no relativeurl value, so the
                    // result can be null as well as empty.
                    relativeUrlValue = RelativeUrl.Entities[0].GetAttributeValue<string>("relativeurl");
                }
                else
                {
                    return string.Empty;
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return relativeUrlValue;
        }
        #endregion

        //Retrieve EntityConfiguration Record
        #region RetrieveEntityConfigurationRecord
        private EntityCollection RetrieveEntityConfigurationRecord(string parentdocLocRetaliveUrl, Guid sharePointSiteId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the whole collection of active entity configurations whose entity name
            // equals the given relative URL and whose connector's SharePoint site equals the given
            // id, newest first. An empty collection is returned as is, and the caller checks its
            // count.
            string methodName = "RetrieveEntityConfigurationRecord : ";

            EntityCollection entityConfig = null;
            string entityConfigFetchXml = "";
            Guid entityConfigGuid = Guid.Empty;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The relative URL is XML escaped before it goes into the value attribute.
                // Example: "a&b" becomes "a&amp;b", so characters such as an ampersand or a quote
                // cannot break the FetchXML.
                entityConfigFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                                  <condition attribute='lorleza_entityname' operator='eq' value='{0}' />
                                  <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' link-type='inner' alias='ab'>
                                <filter type='and'>
                                <condition attribute='lorleza_sharepointsite' operator='eq' value='{1}' />
                                </filter>
                                </link-entity>
                              </entity>
                            </fetch>", System.Security.SecurityElement.Escape(parentdocLocRetaliveUrl), sharePointSiteId);

                Utility.SetTrace(string.Format("Retrieve EntityConfiguration records  Fetch XML {0}", entityConfigFetchXml), config, ref traceLog);

                // The inner link to the connector drops configurations with no connector or whose
                // connector points at a different site.
                entityConfig = config.Service.RetrieveMultiple(new FetchExpression(entityConfigFetchXml));
                Utility.SetTrace(string.Format("Entity Configuration Collection {0}", entityConfig.Entities.Count), config, ref traceLog);
                // The id recorded here goes only to the trace; the method returns the full
                // collection either way.
                if (entityConfig != null && entityConfig.Entities.Count > 0)
                {

                    entityConfigGuid = entityConfig.Entities[0].Id;
                    Utility.SetTrace(string.Format("Entity Configuration Collection {0}", entityConfig.Entities[0].Id), config, ref traceLog);
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return entityConfig;
        }
        #endregion

        //Retrieve parentSyncStatusId
        #region RetrieveSyncStatusId
        private Guid RetrieveParentSyncStatusId(string parentdocLocRelativeUrl, string connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Finds the id of a top-level sync status record whose configuration is active with
            // the given entity name and whose connector has the given id and the statuscode
            // 966620000. It returns the first by name in ascending order, or Guid.Empty when none
            // exists.
            string methodName = "RetrieveParentSyncStatusId : ";

            EntityCollection syncStatus = null;
            string syncStatusFetchXml = "";
            Guid syncStatusGuid = Guid.Empty;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The null condition keeps only records without their own parent, and both inner
                // links must match. Both values are XML escaped before insertion.
                syncStatusFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_sss_syncstatus'>
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_message' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_entityconfiguration' />
                                <attribute name='lorleza_actiondetails' />
                                <attribute name='lorleza_sss_syncstatusid' />
                                <order attribute='lorleza_name' descending='false' />
                                <filter type='and'>
                                <condition attribute='lorleza_syncstatus' operator='null' />
                                </filter>
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='ab'>
                                <filter type='and'>
                                <condition attribute='lorleza_entityname' operator='eq' value='{0}' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </link-entity>
                                <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' link-type='inner' alias='aj'>
                                <filter type='and'>
                                <condition attribute='lorleza_connectorid' operator='eq' value='{1}' />
                                <condition attribute='statuscode' operator='eq' value='966620000' />
                                </filter>
                                </link-entity>
                                </entity>
                                </fetch>", System.Security.SecurityElement.Escape(parentdocLocRelativeUrl), System.Security.SecurityElement.Escape(connectorId));

                Utility.SetTrace(string.Format("Retrieve syncstatus entity records  Fetch XML {0}", syncStatusFetchXml), config, ref traceLog);

                syncStatus = config.Service.RetrieveMultiple(new FetchExpression(syncStatusFetchXml));
                Utility.SetTrace(string.Format("Sync Status Collection {0}", syncStatus.Entities.Count), config, ref traceLog);
                // With several matches, the first after sorting by lorleza_name ascending wins, so
                // the chosen parent depends on record names.
                if (syncStatus.Entities.Count > 0)
                {

                    syncStatusGuid = syncStatus.Entities[0].Id;
                    Utility.SetTrace(string.Format("Sync Status Collection {0}", syncStatus.Entities[0].Id), config, ref traceLog);
                }
                else
                {
                    return Guid.Empty;
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return syncStatusGuid;
        }
        #endregion

        #region GetEntityPrimaryField
        /// <summary>
        /// Return the Primary Name of the record being passed in.
        /// </summary>
        protected string GetEntityPrimaryField(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            // Reads entity metadata for the given logical name and serializes its primary id and
            // primary name attribute names into one string. The caller deserializes it into
            // PrimaryEntityAttributes. Null metadata yields an empty string, and an unknown name
            // throws through the catch blocks.
            string tracer = "GetEntityPrimaryField : ";
            string entityId = string.Empty;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", tracer), config, ref traceLog);

                // Define the request need to get the right metadata of selected entity
                RetrieveEntityRequest entityRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = entityName
                };
                // Use the request to get the attribute information from the selected entity
                RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)config.Service.Execute(entityRequest);

                EntityMetadata entityMetaData = entityResponse.EntityMetadata;

                // Only the entity level metadata is requested, which is enough for both primary
                // attribute names.
                if (entityMetaData != null)
                {
                    PrimaryEntityAttributes primaryEntitySet = new PrimaryEntityAttributes();
                    primaryEntitySet.Id = entityMetaData.PrimaryIdAttribute;
                    primaryEntitySet.Name = entityMetaData.PrimaryNameAttribute;
                    // The serialized text is what the caller deserializes with the same
                    // PrimaryEntityAttributes type, so both sides must keep that type's shape in
                    // step.
                    entityId = PluginExtensions.Serialize<PrimaryEntityAttributes>(primaryEntitySet);
                    Utility.SetTrace(string.Format("Inside {0} Got the primary field {1}", tracer, primaryEntitySet), config, ref traceLog);
                }
            }

            #region CATCH
            catch (SaveChangesException e)
            {
                // This branch catches SaveChangesException first; its message handling matches the
                // other branches.
                Utility.SetTrace(string.Format("Exited from: {0}.", tracer), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        e.InnerException != null && e.InnerException.Message != null
                        ? e.InnerException.Message
                        : e.Message);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", tracer), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", tracer), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", tracer), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return entityId;
        }
        #endregion

        //Retrieve RetrieveOwnerId
        #region RetrieveOwnerId
        private EntityReference RetrieveOwnerId(string entityName, string primaryField, Guid recordId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the ownerid lookup of the first record of the named entity whose given
            // attribute equals the record id, or null when no row matches. The entity and
            // attribute names are inserted into the FetchXML without escaping.
            string methodName = "RetrieveUserId : ";

            EntityCollection records = null;
            string recordsFetchXml = "";
            EntityReference ownerId = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // Only ownerid is requested; the filter uses the attribute name passed in, which
                // the handler takes from the parent URL metadata.
                recordsFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='{0}'>
                                <attribute name='ownerid' />
                                <filter type='and' >
                                    <condition attribute='{1}' operator='eq' value='{2}' />
                                </filter>
                              </entity>
                            </fetch>", entityName, primaryField, recordId);

                Utility.SetTrace(string.Format("Retrieve entity records  Fetch XML {0}", recordsFetchXml), config, ref traceLog);

                records = config.Service.RetrieveMultiple(new FetchExpression(recordsFetchXml));
                Utility.SetTrace(string.Format("Records Collection {0}", records.Entities.Count), config, ref traceLog);
                if (records.Entities.Count > 0)
                {
                    // The reference's LogicalName is what the handler compares with systemuser and
                    // team.
                    ownerId = records.Entities[0].GetAttributeValue<EntityReference>("ownerid");
                    Utility.SetTrace(string.Format("ownerID {0} {1}", ownerId, ownerId.Id), config, ref traceLog);
                }
                else
                {
                    // Null means no row; the handler reads the result's LogicalName directly
                    // afterwards.
                    return null;
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return ownerId;
        }
        #endregion

        //Retrieve Primary Name
        #region GetPrimaryName
        private string RetrieveRecordDetails(string entityName, PrimaryEntityAttributes entityAttributes, Guid regardingId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the primary name value of one record, read by querying the named entity for
            // its primary id and primary name fields where the primary id equals the given id. No
            // matching row gives an empty string.
            string methodName = "RetrieveRecordDetails : ";

            EntityCollection records = null;
            string recordsFetchXml = "";
            string primaryField = string.Empty;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The placeholders reuse the attribute names: {1} and {4} are the primary id
                // attribute, {2} and {3} the primary name. Only the entity name is XML escaped.
                recordsFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='{0}'>
                                <attribute name='{1}' />
                                <attribute name='{2}' />
                                <order attribute='{3}' descending='false' />
                                <filter type='and' >
                                    <condition attribute='{4}' operator='eq' value='{5}' />
                                </filter>
                              </entity>
                            </fetch>", System.Security.SecurityElement.Escape(entityName), entityAttributes.Id, entityAttributes.Name, entityAttributes.Name, entityAttributes.Id, regardingId);

                Utility.SetTrace(string.Format("Retrieve syncstatus entity records  Fetch XML {0}", recordsFetchXml), config, ref traceLog);

                records = config.Service.RetrieveMultiple(new FetchExpression(recordsFetchXml));

                Utility.SetTrace(string.Format("Sync Status Collection {0}", records.Entities.Count), config, ref traceLog);
                if (records.Entities.Count > 0)
                {
                    // The value is read as a string; it is null when the row has no value in the
                    // primary name field.
                    primaryField = records.Entities[0].GetAttributeValue<string>(string.Format("{0}", entityAttributes.Name));

                    Utility.SetTrace(string.Format("primaryField Value {0}", primaryField), config, ref traceLog);
                }
                else
                {
                    return string.Empty;
                }
            }

            #region CATCH
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);

                throw new InvalidPluginExecutionException(
                        ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
            #endregion

            return primaryField;
        }
        #endregion
    }
}
