/*
 * Turns a newly created sync status row into batching rows, each holding a count, an iteration
 * limit, a stored query and the action details. After a role check and a license check, the row's
 * entity name column selects a branch. Most branches first resolve a connector, whose online flag
 * gives a limit of 14 or 8, and do nothing when no connector is found. Share requests also fan
 * out, writing new sync status rows for child records. One trace builder is passed by ref through
 * every call. Inner failures are rewrapped, and Execute logs them without rethrowing.
 */
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Has no instance fields. Every method receives the PluginConfig and the trace builder as
    /// parameters, so no data is kept on the object between or across executions.
    /// </summary>
    public class OnCreateOfSyncStatusCreateBatchingRecord : IPlugin
    {
        /// <summary>
        /// Entry point. It builds the config from the service provider and goes on only when
        /// Utility.checkedLoggedInUserRole returns a non-empty collection; otherwise it returns
        /// with nothing done and no error. Any exception, including the rewrapped ones thrown by
        /// the inner methods, is caught here and written through Utility.CreateErrorLog with the
        /// accumulated trace. It is not rethrown, so this code does not fail the triggering
        /// operation.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            string funcName = "Execute : ";
            PluginConfig config = null;
            // A single builder is shared by every method through ref parameters. Whatever has been
            // appended by the time an exception arrives is exactly what the error log receives as
            // its trace text.
            StringBuilder traceLog = new StringBuilder();
            EntityCollection statusCollection = null;

            try
            {
                // If building the config throws, config stays null and the catch blocks below run
                // with that null value.
                config = new PluginConfig(serviceProvider);
                Utility.SetTrace($"Inside  {funcName}", config, ref traceLog);

                // A null or empty result stops processing before the license check, without
                // writing an error log.
                statusCollection = Utility.checkedLoggedInUserRole(config,ref traceLog);
                if(statusCollection != null && statusCollection.Entities.Count > 0)
                {
                    // for license check
                    Utility.ValidateLicense(config);

                    //initiate the process
                   InitiateProcess(ref traceLog, config);
                }               

            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // The three catch blocks act the same way and differ only in the exception type
                // they match. Each adds an exit line to the trace, prefers the inner exception's
                // message when there is one, and passes the fixed value 2 with the full trace
                // text.
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                // For an InvalidPluginExecutionException coming up from an inner method there is
                // no inner exception, because those are built from a message only, so ex.Message
                // is used as is.
                string innerMessage = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(funcName, innerMessage, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                string innerMessage = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(funcName, innerMessage, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                // This last catch takes every other exception type, so no exception raised inside
                // the try block leaves Execute.
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                string innerMessage = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(funcName, innerMessage, 2, traceLog.ToString(), config);
            }
            #endregion

        }

        /// <summary>
        /// method to initiate the process
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            // Logs the pipeline context (message name, primary id and name, depth) and hands off
            // to OnCreateSyncStatus only when a primary entity id exists.
            string funcName = "InitiateProcess";

            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                Utility.SetTrace($"{funcName} Message Name : " + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace($"{funcName} Primary EntityId : " + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace($"{funcName} Primary Entity Name : " + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                // Depth is traced here and is later stored as the current iteration value on child
                // document location batching rows.
                Utility.SetTrace($"{funcName} Depth : " + config.PluginContext.Depth, config, ref traceLog);

                // An empty primary id means there is no created row to link batching rows to,
                // because CreateBatchingProcess always uses this id as the sync status lookup.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    Utility.SetTrace("No Record Exists", config, ref traceLog);
                    return;
                }
                else
                {
                    // The same trace builder is passed on, so the log keeps one continuous
                    // sequence from Execute downward.
                    OnCreateSyncStatus(ref traceLog, config);
                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                // This catch pattern repeats in every helper below. It rethrows as
                // InvalidPluginExecutionException carrying only the inner exception's message when
                // present, else the exception's own message. The original exception object and its
                // stack are not attached, so Execute receives only the message text.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                // An InvalidPluginExecutionException from deeper down has no inner exception, so
                // rewrapping keeps its message unchanged. A message raised three calls deep
                // therefore reaches the error log intact.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            #endregion
        }

        /// <summary>
        /// Reads the created row's columns and, when the action details text is non-empty,
        /// deserializes it and dispatches on the entity name column. Most branches first ask
        /// WorkOnMaxIterationsForBatching for an iteration limit. A result of 0 means no connector
        /// row was found, and the branch then writes nothing. Unknown entity names and empty action
        /// details fall through without any write.
        /// </summary>
        public void OnCreateSyncStatus(ref StringBuilder traceLog, PluginConfig config)
        {
            string funcName = "OnCreateSyncStatus";
            string actionName = string.Empty;
            string actionDetails = string.Empty;
            string entityName = string.Empty;
            string entityRef = string.Empty;
            EntityReference syncStatus = null;
            EntityReference connector = null;
            // Holds the iteration limit returned by WorkOnMaxIterationsForBatching (14, 8 or 0),
            // and is passed on as maxIterations.
            int batchingInstances;
            OptionSetValue message = null;
            Guid connectorId = Guid.Empty;
            ActionDetails actionDetailsJson = null;

            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                //get input parameter values
                GetInputParameterValue(ref actionName, ref actionDetails, ref entityName, ref message, ref syncStatus, ref connector, ref traceLog, config);
                Utility.SetTrace($"Inside {funcName} entityName {entityName}", config, ref traceLog);

                // Details stay empty when the message is not Create, when Target is missing, or
                // when the column is absent. In those cases the whole dispatch is skipped.
                if (!string.IsNullOrEmpty(actionDetails))
                {
                    Utility.SetTrace($"Inside {funcName} Deserialize Json", config, ref traceLog);
                    //deserialize actiondetails 
                    actionDetailsJson = actionDetails.Deserialize<ActionDetails>();

                    // Matching is an exact, case-sensitive comparison of the stored entity name
                    // string against these literals.
                    switch (entityName)
                    {
                        case "sharepointdocumentlocation":
                            // The connector is found through the SharePoint site id inside the
                            // details rather than through the row's connector lookup. When that id
                            // is null, WorkOnMaxIterationsForBatching falls back to the connector
                            // reference.
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config, actionDetailsJson.sharepointSiteId);
                            if (batchingInstances != 0)
                            {
                                // connector.Id here reads the row's connector lookup. That lookup
                                // must be set even when the iteration limit was resolved through
                                // the site id.
                                if (!string.IsNullOrEmpty(actionDetailsJson.regardingId))
                                {
                                    Utility.SetTrace($"Inside {funcName}  for child document location.", config, ref traceLog);
                                    //when we have regardingid then it is child document location
                                    WorkOnChildDocumentLocation(actionDetailsJson, batchingInstances, actionDetails, connector.Id, ref traceLog, config);
                                }
                            }
                            break;

                        case "lorleza_entityconfiguration":
                            // Same connector check as the document location case, but its result
                            // only decides whether to go on. The parent branch is given a fixed
                            // limit of 10 instead of the resolved value.
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config, actionDetailsJson.sharepointSiteId);
                            if (batchingInstances != 0)
                            {
                                // Runs only when regardingId is null or empty. A set regardingId
                                // makes this case write nothing.
                                if (string.IsNullOrEmpty(actionDetailsJson.regardingId))
                                {
                                    //when we have no regardingid then it is parent document location
                                    WorkOnParentDocumentLocation(actionDetailsJson, 10, actionDetails, ref traceLog, config);
                                }
                            }
                            break;
                        case "lorleza_entityconfigurationmodifyrole":
                            // No connector check here. The call always runs with 10 as the limit,
                            // because it finds connectors itself from every active entity
                            // configuration.
                            WorkOnParentDocumentLocationmodifyrole(actionDetailsJson, 10, actionDetails, ref traceLog, config);                            
                            break;
                        case "role":
                            // Without a site id, the connector is looked up by the row's connector
                            // reference, which must be non-null for this branch and the two after
                            // it.
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config);
                            // message.Value is read without a null check in the role, team and
                            // system user branches, so those rows need the message column set.
                            if (batchingInstances != 0)
                            {
                                //role
                                WorkOnCreatingBatchingRecordByMessageForRoles(batchingInstances, message.Value, actionDetailsJson, actionDetails, ref traceLog, config);

                            }
                            break;
                        case "team":
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config);
                            if (batchingInstances != 0)
                            {
                                //team
                                WorkOnCreatingBatchingRecordByMessageForTeams(batchingInstances, message.Value, actionDetailsJson, actionDetails, ref traceLog, config);
                            }
                            break;

                        case "systemuser":
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config);
                            if (batchingInstances != 0)
                            {
                                //user
                                WorkOnCreatingBatchingRecordByMessageForSystemUsers(batchingInstances, message.Value, actionDetailsJson, actionDetails, ref traceLog, config);
                            }
                            break;
                        // Rows with this entity name are also written by WorkOnCreateSyncStatus,
                        // which lets the share walk continue to further levels of child records.
                        case "sharerecord":
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config);
                            if (batchingInstances != 0)
                            {
                                // WorkOnShareRecord receives the OptionSetValue itself and reads
                                // its Value there.
                                WorkOnShareRecord(actionDetailsJson, batchingInstances, message, ref traceLog, config);
                            }
                            break;
                        // updateusers and updateusersconndetails store the same user query. They
                        // differ only in the count placed on the batching row.
                        case "updateusers":
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config);
                            if (batchingInstances != 0)
                            {
                                // The stored query is the paged user query, 200 per page. The
                                // count comes from a separate query with the same filter that is
                                // run right away.
                                var fetch = GetAllUsersFetchXml();
                                // Both the current iteration and the processed records value start
                                // at 1.
                                CreateBatchingProcess(config.PluginContext.PrimaryEntityId, GetAllUsersCount(ref traceLog, config), batchingInstances, actionDetails, 1, 1, fetch, ref traceLog, config);
                            }
                            break;
                        case "updateusersconndetails":
                            batchingInstances = WorkOnMaxIterationsForBatching(connector, ref traceLog, config);
                            // 1 = as no need
                            if (batchingInstances != 0)
                            {
                                var fetch = GetAllUsersFetchXml();
                                // No count query is run for this case; the value 1 is stored as
                                // the count, next to the same stored user query.
                                CreateBatchingProcess(config.PluginContext.PrimaryEntityId, 1, batchingInstances, actionDetails, 1, 1, fetch, ref traceLog, config);
                            }
                            break;
                        default :
                            break;
                    }
                }

            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// get the input parameter values from context
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="actionDetailsJson"></param>
        /// <param name="entityName"></param>
        /// <param name="message"></param>
        /// <param name="syncStatus"></param>
        /// <param name="connector"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        public void GetInputParameterValue(ref string actionName, ref string actionDetailsJson, ref string entityName, ref OptionSetValue message, ref EntityReference syncStatus, ref EntityReference connector, ref StringBuilder traceLog, PluginConfig config)
        {
            // Fills the ref outputs from the Target entity of a Create message. On any other
            // message, or when Target is missing or is not an Entity, the outputs keep what the
            // caller passed in; in OnCreateSyncStatus those are empty strings and nulls. Each
            // column is optional: a missing column gives an empty string or null instead of an
            // error.
            string funcName = "GetInputParameterValue";
            Entity syncStatusEntity = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                // ToLower makes the check match the message name regardless of its case.
                if (config.PluginContext.MessageName.ToLower() == "create")
                {
                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Utility.SetTrace($"{funcName} No Target exists", config, ref traceLog);
                        return;
                    }
                    syncStatusEntity = (Entity)config.PluginContext.InputParameters["Target"];

                    /*
                        // get the action name
                    */
                    actionName = syncStatusEntity.Attributes.Contains("lorleza_name") ? syncStatusEntity.GetAttributeValue<string>("lorleza_name") : string.Empty;
                    Utility.SetTrace($"Inside {funcName}: ActionName : {actionName}", config, ref traceLog);


                    /*
                       //get the action details
                    */
                    actionDetailsJson = syncStatusEntity.Attributes.Contains("lorleza_actiondetails") ? syncStatusEntity.GetAttributeValue<string>("lorleza_actiondetails") : string.Empty;
                    Utility.SetTrace($"Inside {funcName}: Action Details : {actionDetailsJson}", config, ref traceLog);

                    /*
                       //get the entityname
                    */
                    entityName = syncStatusEntity.Attributes.Contains("lorleza_entityname") ? syncStatusEntity.GetAttributeValue<string>("lorleza_entityname") : string.Empty;
                    Utility.SetTrace($"Inside {funcName}: EntityName : {entityName}", config, ref traceLog);

                    /*
                     // get the message
                    */
                    message = syncStatusEntity.Attributes.Contains("lorleza_message") ? syncStatusEntity.GetAttributeValue<OptionSetValue>("lorleza_message") : null;
                    // The null-conditional keeps this trace from throwing when the message column
                    // is absent.
                    Utility.SetTrace($"Inside {funcName}: Message : {message} {message?.Value}", config, ref traceLog);

                    /*
                     // get the syncStatusId
                    */
                    syncStatus = syncStatusEntity.Attributes.Contains("lorleza_syncstatus") ? syncStatusEntity.GetAttributeValue<EntityReference>("lorleza_syncstatus") : null;
                    Utility.SetTrace($"Inside {funcName}: Sync Status : {syncStatus}", config, ref traceLog);

                    /*
                     // get the connectorId
                    */
                    connector = syncStatusEntity.Attributes.Contains("lorleza_connector") ? syncStatusEntity.GetAttributeValue<EntityReference>("lorleza_connector") : null;
                    Utility.SetTrace($"Inside {funcName}: Connector : {connector} ", config, ref traceLog);
                }

            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        #region Parenet 

        /// <summary>
        /// get All Users fetch xml
        /// </summary>
        /// <returns></returns>
        private string GetAllUsersFetchXml()
        {
            // Returns query text that is stored on a batching row instead of being run here.
            // count='200' sets the page size, and no-lock='true' reads without taking locks. The
            // filter matches GetAllUsersCount, so the stored count and the paged query describe
            // the same set of users.
            string fetch = "";

            // Keeps users whose accessmode is 0, who have a directory object id, and who are not
            // disabled.
            fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true' count='200' >
                            <entity name='systemuser' >
                            <attribute name='systemuserid' />
                            <attribute name='domainname' />
                            <filter type='and' >
                            <condition attribute='accessmode' operator='eq' value='0' />
                            <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                            <condition attribute='isdisabled' operator='eq' value='0' />
                            </filter>
                            </entity>
                            </fetch>";
            return fetch;
        }

        /// <summary>
        /// get count of batching record
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        protected int GetAllUsersCount(ref StringBuilder traceLog, PluginConfig config)
        {
            // Runs the same user filter as GetAllUsersFetchXml, without count or no-lock, and
            // returns how many entities came back. No paging cookie is followed, so the result is
            // the size of the single page the service returns for this request.
            string funcName = "GetAllUsersCount : ";
            string fetch = "";
            EntityCollection SystemUsers = null;
            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);
                // Keep this filter in step with GetAllUsersFetchXml so that the stored count
                // matches what the stored query returns.
                fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                                    <entity name='systemuser' >
                                                    <attribute name='systemuserid' />
                                                    <attribute name='domainname' />
                                                    <filter type='and' >
                                                    <condition attribute='accessmode' operator='eq' value='0' />
                                                    <condition attribute='azureactivedirectoryobjectid' operator='not-null' />                                                   
                                                    <condition attribute='isdisabled' operator='eq' value='0' />
                                                    </filter>
                                                    </entity>
                                                    </fetch>";
                Utility.SetTrace($"GetAllUsersCount Fetch Xml {fetch}.", config, ref traceLog);
                SystemUsers = config.Service.RetrieveMultiple(new FetchExpression(fetch));
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            // Reached only after a successful query, because every catch above rethrows.
            return SystemUsers.Entities.Count;
        }

        /// <summary>
        /// get business unit depend upon owner
        /// </summary>
        /// <param name="regardingId"></param>
        /// <param name="entityName"></param>
        /// <param name="primaryFieldName"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected DataTable GetBusinessUnitDependOnOwner(Guid regardingId, string entityName, string primaryFieldName, ref StringBuilder traceLog, PluginConfig config)
        {
            // Finds the business unit of the owning user of the record a document location is
            // regarding. The query takes document locations with locationtype 0 and servicetype 0
            // for the given regarding id. It inner-joins the regarding table on its primary id
            // attribute, then the owning user (enabled, accessmode 0, with a directory object id),
            // then that user's connection detail row with a SharePoint user id. Returns null when
            // nothing matches.
            string funcName = "GetBusinessUnitDependOnOwner : ";
            string fetch = "";
            EntityCollection collBusinessUnit = null;
            DataTable dtBU = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                // All links are inner. A record owned by a team has no owning user, and a user
                // without a connection detail fails the last join; either way no rows come back
                // and the child document location branch writes nothing.
                fetch = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='sharepointdocumentlocation' >
                                    <attribute name='name' />
                                    <attribute name='regardingobjectid' />
                                    <attribute name='parentsiteorlocation' />
                                    <attribute name='relativeurl' />
                                    <attribute name='absoluteurl' />
                                    <order attribute='name' descending='false' />
                                    <filter type='and' >
                                        <condition attribute='locationtype' operator='eq' value='0' />
                                        <condition attribute='servicetype' operator='eq' value='0' />
                                        <condition attribute='regardingobjectid' operator='eq' value='{regardingId}' />
                                    </filter>
                                    <link-entity name='{entityName}' from='{primaryFieldName}' to='regardingobjectid' link-type='inner' alias='aj' >
                                        <link-entity name='systemuser' from='systemuserid' to='owninguser' link-type='inner' alias='user' >
                                                <attribute name='businessunitid' />
                                                <filter type='and'>
                                                <condition attribute='isdisabled' operator='eq' value='0' />
                                                <condition attribute='accessmode' operator='eq' value='0' />
                                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                                </filter>
                                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                            </link-entity>
                                    </link-entity>
                                </entity>
                            </fetch>";
                collBusinessUnit = config.Service.RetrieveMultiple(new FetchExpression(fetch));

                // An empty result leaves dtBU null rather than an empty table, so callers test for
                // null.
                if (collBusinessUnit.Entities.Count > 0)
                {
                    Utility.SetTrace($"Inside {funcName} Got Business Unit collection.", config, ref traceLog);
                    // The owner's business unit arrives under the key user.businessunitid as an
                    // AliasedValue wrapping an EntityReference. GetAttributeValue unwraps it to a
                    // Guid string, which WorkOnChildDocumentLocation parses back with new Guid.
                    dtBU = ConvertEntityCollToDataTable(collBusinessUnit, ref traceLog, config);
                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            return dtBU;
        }

        /// <summary>
        /// retrieve bu hierarchy
        /// </summary>
        /// <param name="buId"></param>
        /// <param name="parentCount"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal int RetrieveBusinessHierarchyBusinessUnit(Guid buId, int parentCount, ref StringBuilder traceLog, PluginConfig config)
        {
            // Counts the business units from buId up to the top of the tree, by recursion. Each
            // call queries buId with a non-null parent and an enabled state. A hit adds one and
            // recurses on the parent; a miss stops. Starting with parentCount 1 for unit C under B
            // under root A: C hits (2), B hits (3), A has no parent and returns 3. The result is
            // the chain length counting both ends.
            string funcName = "RetrieveBusinessHierarchyBusinessUnit";
            string fetch = "";
            EntityCollection collBusinessUnit = null;
            try
            {
                Utility.SetTrace($"Inside function {funcName}.", config, ref traceLog);
                // The not-null parent condition ends the recursion at the root unit, whose parent
                // is empty. The isdisabled condition also ends it at the first disabled unit on
                // the way up. An id that matches nothing ends it at once.
                fetch = $@"<fetch version='1.0' output-format='xml - platform' mapping = 'logical' distinct='false'>
                            <entity name='businessunit'>
                            <attribute name='parentbusinessunitid' />
                            <order attribute='name' descending='false' />
                            <filter type='and'>
                            <condition attribute='parentbusinessunitid' operator='not-null' />
                            <condition attribute='businessunitid' operator='eq' value='{buId}' />
                            <condition attribute='isdisabled' operator='eq' value='0' />
                            </filter>
                            </entity>
                            </fetch>";
                collBusinessUnit = config.Service.RetrieveMultiple(new FetchExpression(fetch));

                if (collBusinessUnit.Entities.Count > 0)
                {
                    parentCount++;
                    // The filter is on the primary id, so at most one row matches and [0] is that
                    // unit. Its parent reference is the next unit to visit.
                    parentCount = RetrieveBusinessHierarchyBusinessUnit(((EntityReference)collBusinessUnit[0].Attributes["parentbusinessunitid"]).Id, parentCount, ref traceLog, config);
                }
                // This line is written at every level of the recursion, so a chain of n units
                // writes n such lines, the deepest first.
                Utility.SetTrace($"Got the business unit with hierarchy {parentCount}", config, ref traceLog);
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion

            return parentCount;
        }

        /// <summary>
        /// Get Business Unit 
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        protected DataTable GetBusinessUnit(ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns every enabled business unit, oldest first, as a DataTable, or null when
            // there are none. WorkOnParentDocumentLocation uses only its row count.
            string funcName = "GetBusinessUnit : ";
            string fetch = "";
            EntityCollection collBusinessUnit = null;
            DataTable dtBU = null;
            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);
                // The filter and order match GetAllBusinessUnitsFetchXml, so the count taken here
                // covers the same units the stored query pages through.
                fetch = $@"<fetch version='1.0' output-format='xml - platform' mapping = 'logical' distinct='false'>
                            <entity name='businessunit'>
                            <attribute name='businessunitid' />
                            <order attribute='createdon' descending='false' />
                            <filter type='and'>
                            <condition attribute='isdisabled' operator='eq' value='0' />
                            </filter>
                            </entity>
                            </fetch>";
                collBusinessUnit = config.Service.RetrieveMultiple(new FetchExpression(fetch));


                if (collBusinessUnit.Entities.Count > 0)
                {
                    Utility.SetTrace("Got BU collection.", config, ref traceLog);
                    dtBU = ConvertEntityCollToDataTable(collBusinessUnit, ref traceLog, config);
                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion

            return dtBU;
        }

        /// <summary>
        /// get all BusinessUnits
        /// </summary>
        /// <returns></returns>
        private string GetAllBusinessUnitsFetchXml()
        {
            // Query text saved on parent batching rows. It has the same filter and order as
            // GetBusinessUnit, a page size of 3, and no-lock. For example, ten enabled units are
            // covered in four pages: 3, 3, 3 and 1.
            string fetch = "";

            fetch = @"<fetch version='1.0' output-format='xml - platform' mapping = 'logical' distinct='false' no-lock='true' count='3'><entity name='businessunit'><attribute name='businessunitid' /><order attribute='createdon' descending='false' /><filter type='and'><condition attribute='isdisabled' operator='eq' value='0' /></filter></entity></fetch>";
            return fetch;
        }

        /// <summary>
        /// get fetch 
        /// </summary>
        /// <param name="regardingId"></param>
        /// <param name="entityName"></param>
        /// <param name="primaryFieldName"></param>
        /// <param name="connectorId"></param>
        /// <returns></returns>
        private string GetFetchXmlBusinessUnitDependOnOwner(string regardingId, string entityName, string primaryFieldName, Guid connectorId)
        {
            // Builds, without running, the query stored on child document location batching rows.
            // From the document locations regarding the record, it joins the regarding table, that
            // table's owning business unit (enabled), the group rows tied to that unit, and the
            // entity configuration for this entity name and connector in state 0. It also joins
            // the parent location to read its relative URL.
            string fetch = "";
            // SecurityElement.Escape replaces <, >, &, double quote and apostrophe with XML entity
            // references, so a value containing an apostrophe cannot end the single-quoted
            // attribute early. connectorId is a Guid and is inserted directly.
            regardingId = SecurityElement.Escape(regardingId);
            entityName = SecurityElement.Escape(entityName);
            primaryFieldName = SecurityElement.Escape(primaryFieldName);

            // distinct='true' collapses repeated rows that several group rows per business unit
            // would produce. The parent link has no link-type, which FetchXML treats as inner, so
            // locations without a parent drop out.
            fetch = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true' >
                                <entity name='sharepointdocumentlocation' >
                                <attribute name='name' />
                                <attribute name='regardingobjectid' />
                                <attribute name='relativeurl' />
                                <order attribute='name' descending='false' />
                                <filter type='and' >
                                <condition attribute='locationtype' operator='eq' value='0' />
                                <condition attribute='servicetype' operator='eq' value='0' />
                                <condition attribute='regardingobjectid' operator='eq' value='{regardingId}' />
                                </filter>
                                <link-entity name='{entityName}' from='{primaryFieldName}' to='regardingobjectid' link-type='inner' alias='ae' >
                                <link-entity name='businessunit' from='businessunitid' to='owningbusinessunit' link-type='inner' alias='bunit' >
                                <attribute name='parentbusinessunitid'/>
                                <filter type='and'>
                                <condition attribute='isdisabled' operator='eq' value='0' />
                                </filter>
                                <link-entity name='lorleza_sssgroup' from='lorleza_businessunit' to='businessunitid' link-type='inner' alias='group' >
                                <attribute name='lorleza_groupid' />
                                <attribute name='lorleza_sssgroupid' />
                                <attribute name='lorleza_permissionid' />
                                <attribute name='lorleza_businessunit' />
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='aa'>
                                <filter type='and'>
                                <condition attribute='lorleza_entityname' operator='eq' value='{entityName}' />
                                <condition attribute='lorleza_connector' operator='eq' value='{connectorId}' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </link-entity>
                                </link-entity>
                                </link-entity>
                                </link-entity>
                                <link-entity name='sharepointdocumentlocation' from='sharepointdocumentlocationid' to='parentsiteorlocation' alias='parent'>
                                <attribute name='relativeurl' />
                                </link-entity>
                                </entity>
                                </fetch>";
            return fetch;
        }

        /// <summary>
        /// Retrieve Connector Id
        /// </summary>
        /// <param name="sharepointSite"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveConnectorId(Guid sharepointSite, ref StringBuilder traceLog, PluginConfig config)
        {
            // Finds connectors bound to a SharePoint site whose statuscode is 966620000. Returns
            // null instead of an empty collection, so callers test for null.
            string funcName = "RetrieveConnectorId : ";
            EntityCollection collCon = null;
            string entityQuery = "";
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                // Ordering by createdon descending makes Entities[0] the newest matching
                // connector, which is the one WorkOnMaxIterationsForBatching reads.
                entityQuery = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_filesize' />
                                <attribute name='lorleza_connectortype' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='statuscode' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_sharepointsite' />
                                <attribute name='lorleza_isonline' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_sharepointsite' operator='eq' value='{sharepointSite}' />
                                  <condition attribute='statuscode' operator='eq' value='966620000' />
                                </filter>
                              </entity>
                            </fetch>";
                Utility.SetTrace($"Retrieve Connector entity records  Fetch XML {entityQuery}", config, ref traceLog);

                collCon = config.Service.RetrieveMultiple(new FetchExpression(entityQuery));

                if (collCon.Entities.Count > 0)
                {
                    return collCon;
                }
                else
                {
                    return null;
                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// retrieve connector id
        /// </summary>
        /// <param name="connectorId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveConnectorBasedOnConnectorId(Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Fetches a connector by its primary id with no status filter, unlike
            // RetrieveConnectorId, so a connector in any status still yields an iteration limit.
            // Returns null when the id matches nothing.
            string funcName = "RetrieveConnectorBasedOnConnectorId : ";
            EntityCollection collCon = null;
            string entityQuery = "";
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                entityQuery = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_filesize' />
                                <attribute name='lorleza_connectortype' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='statuscode' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_isonline' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_connectorid' operator='eq' value='{connectorId}' />
                                </filter>
                              </entity>
                            </fetch>";
                Utility.SetTrace($"Retrieve Connector entity records  Fetch XML {entityQuery}", config, ref traceLog);

                collCon = config.Service.RetrieveMultiple(new FetchExpression(entityQuery));

                Utility.SetTrace($"Connector Collection {collCon.Entities.Count}", config, ref traceLog);
                if (collCon != null && collCon.Entities.Count > 0)
                {
                    return collCon;
                }
                else
                {
                    return null;
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            #endregion
        }

        /// <summary>
        /// Get primary field name of entity
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected string GetEntityPrimaryField(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the entity's primary id attribute from metadata, for example accountid for
            // account. Callers need that id column as the from attribute when joining a table to
            // regardingobjectid. Returns an empty string when the metadata is null.
            string funcName = "GetEntityPrimaryField : ";
            string fieldName = string.Empty;
            try
            {
                Utility.SetTrace($"Inside function {funcName}.", config, ref traceLog);

                #region 
                // EntityFilters.Entity asks only for entity-level metadata, which already includes
                // PrimaryIdAttribute, so attribute and relationship lists are not loaded.
                RetrieveEntityRequest attributeRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = entityName
                };

                // A logical name that does not exist makes this call throw. The catches below
                // rewrap it, and the error log shows the platform's message.
                RetrieveEntityResponse attributeResponse = (RetrieveEntityResponse)config.Service.Execute(attributeRequest);
                EntityMetadata entityData = attributeResponse.EntityMetadata;
                if (entityData != null)
                {
                    fieldName = entityData.PrimaryIdAttribute;
                    Utility.SetTrace($"Inside {funcName} Got the primary field..", config, ref traceLog);
                }

                #endregion
            }
            #region Exception Handling

            catch (SaveChangesException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            return fieldName;
        }

        /// <summary>
        /// get privilages data
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected List<SecurityPrivilegeMetadata> GetPrivilagesData(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            // Reads the privilege metadata for an entity and keeps only its Read and Write
            // privileges, in the order the metadata lists them.
            // WorkOnParentDocumentLocationmodifyrole takes element 0 as the read id and element 1
            // as the write id, so it depends on that order and on both privileges being present.
            string funcName = "GetPrivilagesData : ";
            List<SecurityPrivilegeMetadata> collPriv = null;
            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);
                collPriv = new List<SecurityPrivilegeMetadata>();

                RetrieveEntityRequest attributeRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Privileges,
                    LogicalName = entityName
                };

                RetrieveEntityResponse attributeResponse = (RetrieveEntityResponse)config.Service.Execute(attributeRequest);
                // Privileges lists every privilege the table defines, such as create or delete;
                // the filter below drops all but Read and Write.
                foreach (SecurityPrivilegeMetadata oprivilege in attributeResponse.EntityMetadata.Privileges)
                {
                    if (oprivilege.PrivilegeType == PrivilegeType.Write || oprivilege.PrivilegeType == PrivilegeType.Read)
                    {
                        collPriv.Add(oprivilege);
                    }
                }
                Utility.SetTrace("Got the read and write id.", config, ref traceLog);
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            return collPriv;
        }

        /// <summary>
        /// Convert Entity Coll to DataTable
        /// </summary>
        /// <param name="connectorColl"></param>
        /// <returns></returns>
        private DataTable ConvertEntityCollToDataTable(EntityCollection connectorColl, ref StringBuilder traceLog, PluginConfig config)
        {
            // Flattens an entity collection into a DataTable named results whose columns hold
            // strings. A column is added the first time its attribute name appears, so rows
            // without that attribute hold DBNull there. Each formatted value gets its own column
            // with name appended; statuscode, for example, yields statuscode and statuscodename.
            // Link columns keep their alias prefix, such as user.businessunitid.
            DataTable dtInvoice = new DataTable("results");
            string funcName = "ConvertEntityCollToDataTable";
            try
            {
                Utility.SetTrace($"function inside {funcName}", config, ref traceLog);
                if (connectorColl.Entities.Count > 0)
                {
                    for (int i = 0; i < connectorColl.Entities.Count; i++)
                    {
                        var entity = connectorColl.Entities[i];
                        DataRow dr = dtInvoice.NewRow();
                        foreach (var attribute in entity.Attributes)
                        {
                            if (!dtInvoice.Columns.Contains(attribute.Key))
                            {
                                dtInvoice.Columns.Add(attribute.Key);
                            }
                            // Every value is turned into text through GetAttributeValue, so
                            // lookups become Guid strings and option sets become their integer
                            // text.
                            dr[attribute.Key] = GetAttributeValue(attribute.Value, ref traceLog, config).ToString();
                        }

                        foreach (var formattedValuesAttr in entity.FormattedValues)
                        {
                            // The name suffix keeps formatted text from overwriting the raw value
                            // column of the same attribute.
                            if (!dtInvoice.Columns.Contains(formattedValuesAttr.Key + "name"))
                            {
                                dtInvoice.Columns.Add(formattedValuesAttr.Key + "name");
                            }
                            dr[formattedValuesAttr.Key + "name"] = formattedValuesAttr.Value;

                        }
                        dtInvoice.Rows.Add(dr);
                    }

                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);

            }
            #endregion

            // An empty input yields an empty table with no columns, not null. Callers that need
            // null for no rows check the count before calling.
            return dtInvoice;
        }

        /// <summary>
        /// GetAttributeValue
        /// </summary>
        /// <param name="entityValue"></param>
        /// <returns></returns>
        private object GetAttributeValue(object entityValue, ref StringBuilder traceLog, PluginConfig config)
        {
            // Turns an SDK attribute value into a plain value by matching the string its ToString
            // returns against type names. A lookup becomes its Id, an option set or money value
            // becomes its Value as text, and an aliased value is unwrapped and converted again.
            // Anything else, including types whose ToString does not return the type name, falls
            // to the default and becomes its ToString text.
            object value = "";
            string funcName = "GetAttributeValue";
            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);
                //get attribute value
                traceLog.AppendLine($"Function inside {funcName}.");
                switch (entityValue.ToString())
                {
                    case "Microsoft.Xrm.Sdk.EntityReference":
                        value = ((EntityReference)entityValue).Id;
                        break;
                    case "Microsoft.Xrm.Sdk.OptionSetValue":
                        // Option value 1 becomes the text "1".
                        value = ((OptionSetValue)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.Money":
                        value = ((Money)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.AliasedValue":
                        // Recursion lets a lookup reached through a link entity end up as a Guid,
                        // just like a direct lookup.
                        value = GetAttributeValue(((AliasedValue)entityValue).Value, ref traceLog, config);
                        break;
                    default:
                        value = entityValue.ToString();
                        break;
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            return value;
        }

        /// <summary>
        /// Create Batching Process
        /// </summary>
        /// <param name="syncStatusId"></param>
        /// <param name="count"></param>
        /// <param name="maxIterations"></param>
        /// <param name="actionDetails"></param>
        /// <param name="currentIteration"></param>
        /// <param name="processedRecords"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void CreateBatchingProcess(Guid syncStatusId, int count, int maxIterations, string actionDetails, int currentIteration, int processedRecords, string fetchXml, ref StringBuilder traceLog, PluginConfig config)
        {
            // Writes one batching row that links to the sync status row and holds the action
            // details, count, processed records value, current iteration, iteration limit, stored
            // query and page number 1. The next run date is the current time expressed in the
            // initiating user's time zone.
            string funcName = "CreateBatchingProcess";
            Entity _entity = null;
            Guid batchingId = Guid.Empty;
            // DateTime.Now has Kind Local, so the ToUniversalTime call in
            // RetrieveLocalTimeFromUTCTime converts it from the server's zone to UTC before the
            // platform converts it to the user's zone.
            DateTime nextRunDate = DateTime.Now;
            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);
                Utility.SetTrace($"Function {funcName} Initiating User Id {config.PluginContext.InitiatingUserId}.", config, ref traceLog);

                // The time zone is taken from the user who started the pipeline, not from the
                // owner of the row.
                int? timezonecode = RetrieveCurrentUsersSettings(config, config.PluginContext.InitiatingUserId, ref traceLog);
                Utility.SetTrace($"nextRunDate {nextRunDate}.", config, ref traceLog);

                DateTime currentNextRunTime = RetrieveLocalTimeFromUTCTime(config, nextRunDate, timezonecode, ref traceLog);
                Utility.SetTrace($"currentNextRunTime {currentNextRunTime}.", config, ref traceLog);

                _entity = new Entity("lorleza_sss_batching");
                // The lookup always targets the sync status table. Every caller in this class
                // passes the plugin's primary entity id here, so all batching rows from one
                // execution point to the row that was created.
                _entity["lorleza_syncstatus"] = new EntityReference("lorleza_sss_syncstatus", syncStatusId);
                _entity["lorleza_actiondetails"] = actionDetails;
                // Mapping to keep when editing either side: count goes into
                // numberofrecordprocessed, and processedRecords goes into processrecords.
                _entity["lorleza_numberofrecordprocessed"] = count;
                _entity["lorleza_processrecords"] = processedRecords;
                _entity["lorleza_currentiteration"] = currentIteration;
                // With a server clock on UTC and a user in a UTC+2 zone, a Now of 10:00 is stored
                // here as 12:00.
                _entity["lorleza_nextrundate"] = currentNextRunTime;
                // Role, team, system user and share rows pass an empty string here (one passes a
                // single space). User, business unit and child location rows pass real query text.
                _entity["lorleza_fetchxml"] = fetchXml;
                _entity["lorleza_maximumiteration"] = maxIterations;
                // Paging of the stored query starts at page 1 on every batching row created here.
                _entity["lorleza_nextpagenumber"] = 1;

                batchingId = config.Service.Create(_entity);
                Utility.SetTrace("Batching record created.", config, ref traceLog);
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// get local time from utc time
        /// </summary>
        /// <param name="Config"></param>
        /// <param name="utcTime"></param>
        /// <param name="timeZoneCode"></param>
        /// <param name="traceLogBuilder"></param>
        /// <returns></returns>
        private DateTime RetrieveLocalTimeFromUTCTime(PluginConfig Config, DateTime utcTime, int? timeZoneCode, ref StringBuilder traceLogBuilder)
        {
            // Asks the platform to turn a UTC instant into the wall-clock time of a time zone
            // code. Without a code it returns DateTime.Now, that is server local time, and ignores
            // utcTime.
            string funcName = "RetrieveLocalTimeFromUTCTime";
            Utility.SetTrace($"Inside {funcName}", Config, ref traceLogBuilder);

            // A null code comes from a usersettings row whose timezonecode is null.
            if (!timeZoneCode.HasValue) return DateTime.Now;

            LocalTimeFromUtcTimeRequest localTimeRequest = new LocalTimeFromUtcTimeRequest
            {
                TimeZoneCode = timeZoneCode.Value,
                UtcTime = utcTime.ToUniversalTime()
            };

            LocalTimeFromUtcTimeResponse localTimeResponse = (LocalTimeFromUtcTimeResponse)Config.Service.Execute(localTimeRequest);

            return localTimeResponse.LocalTime;
        }

        /// <summary>
        /// get current user settings
        /// </summary>
        /// <param name="Config"></param>
        /// <param name="InitiatingUserId"></param>
        /// <param name="traceLogBuilder"></param>
        /// <returns></returns>

        private int? RetrieveCurrentUsersSettings(PluginConfig Config, Guid InitiatingUserId, ref StringBuilder traceLogBuilder)
        {
            // Reads timezonecode from the initiating user's usersettings row. Only the first
            // returned row is used. If no row comes back, indexing [0] throws, and
            // CreateBatchingProcess's catch rewraps the error.
            string funcName = "RetrieveCurrentUsersSettings";
            Utility.SetTrace($"Inside {funcName}", Config, ref traceLogBuilder);

            var service = Config.Service;

            // Only the timezonecode column is requested, which keeps the response small.
            Entity currentUserSettings = service.RetrieveMultiple(new QueryExpression("usersettings")
            {
                ColumnSet = new ColumnSet("timezonecode"),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("systemuserid", ConditionOperator.Equal, InitiatingUserId)
                    }
                }
            }).Entities[0].ToEntity<Entity>();
            Utility.SetTrace($"currentUserSettings got", Config, ref traceLogBuilder);
            // The attribute holds a boxed int, which unboxes straight to int?.
            return (int?)currentUserSettings.Attributes["timezonecode"];
        }

        /// <summary>
        /// get the maximum iterations 
        /// </summary>
        /// <param name="isOnline"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private int GetMaximumIterations(bool isOnline, ref StringBuilder traceLog, PluginConfig config)
        {
            // Maps the connector's online flag to an iteration limit: 14 when online, 8 otherwise.
            // Neither value is 0, so a 0 from WorkOnMaxIterationsForBatching always means no
            // connector row was found.
            string funcName = "GetMaximumIterations";
            int maxIterations;
            try
            {
                if (isOnline)
                {
                    maxIterations = 14;
                }
                else
                {
                    maxIterations = 8;
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion

            return maxIterations;
        }

        /// <summary>
        /// work on Max Iterations for Batching
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <param name="sharePointSiteId"></param>
        private int WorkOnMaxIterationsForBatching(EntityReference connector, ref StringBuilder traceLog, PluginConfig config, string sharePointSiteId = null)
        {
            // Resolves a connector and returns its iteration limit, or 0 when none is found. With
            // a site id it searches connectors for that site by status and takes the newest.
            // Without one it loads the connector named by the reference. sharePointSiteId must be
            // null or a Guid string; any other text, including an empty string, makes new Guid
            // throw.
            string funcName = "WorkOnBatchingParamenters";
            bool isOnline;
            int maxIterations = 0;
            EntityCollection connectorCollection = null;
            Guid connectorId = Guid.Empty;

            try
            {
                Utility.SetTrace($"Inside {funcName} ", config, ref traceLog);

                // Only null selects the connector reference path; an empty string still takes the
                // site path.
                if (sharePointSiteId != null)
                {
                    //retrieve connector id
                    connectorCollection = RetrieveConnectorId(new Guid(sharePointSiteId), ref traceLog, config);
                    Utility.SetTrace($"Inside {funcName} connectorCollection count {connectorCollection?.Entities.Count}", config, ref traceLog);
                    // connectorId is used only in the trace below and does not affect the returned
                    // limit.
                    connectorId = connectorCollection != null ? connectorCollection.Entities[0].Id : Guid.Empty;
                }
                else
                {
                    connectorCollection = RetrieveConnectorBasedOnConnectorId(connector.Id, ref traceLog, config);
                    Utility.SetTrace($"Inside {funcName} connectorCollection count {connectorCollection?.Entities.Count}", config, ref traceLog);
                    connectorId = connector.Id;
                }
                if (connectorCollection != null && connectorCollection.Entities.Count > 0)
                {
                    Utility.SetTrace($"Inside {funcName} Retrieved Connector Id {connectorId}", config, ref traceLog);

                    // GetAttributeValue<bool> returns false when the column is absent from the
                    // row, which selects the limit of 8.
                    isOnline = connectorCollection.Entities[0].GetAttributeValue<bool>("lorleza_isonline");
                    Utility.SetTrace($"Inside {funcName} isOnline {isOnline} ", config, ref traceLog);

                    //get the maximum iterations
                    maxIterations = GetMaximumIterations(isOnline, ref traceLog, config);
                    Utility.SetTrace($"Inside {funcName} maxiterations{maxIterations} ", config, ref traceLog);
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            // Remains 0 when no connector row came back from either lookup.
            return maxIterations;
        }

        /// <summary>
        /// is any null or empty
        /// </summary>
        /// <param name="myObject"></param>
        /// <returns></returns>
        private bool IsAnyNullOrEmpty(object myObject)
        {
            // Uses reflection over the object's public properties and returns true at the first
            // string property that is null or empty. Properties of other types are ignored, so an
            // object with no string properties yields false. A null argument throws at GetType.
            foreach (PropertyInfo pi in myObject.GetType().GetProperties())
            {
                if (pi.PropertyType == typeof(string))
                {
                    string value = (string)pi.GetValue(myObject);
                    if (string.IsNullOrEmpty(value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        #region Document Location Action

        /// <summary>
        /// work on child document location
        /// </summary>
        /// <param name="documentLocationJson"></param>
        /// <param name="maxIterations"></param>
        /// <param name="actionDetails"></param>
        /// <param name="connectorId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void WorkOnChildDocumentLocation(ActionDetails documentLocationJson, int maxIterations, string actionDetails, Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Writes one batching row for a child document location, counting the business units
            // from a starting unit up to the root. The start is the unit in entityAndRoles when
            // present, otherwise the owning user's unit found by GetBusinessUnitDependOnOwner. If
            // that lookup finds nothing, no row is written. parentLocRelativeUrl is used as the
            // logical name of the regarding table, both for its primary id and in both queries.
            string funcName = "WorkOnChildDocumentLocation";
            string primaryFieldName = string.Empty;
            DataTable dtBusinessUnit = null;
            // Starting at 1 makes the count include the starting unit itself.
            int parentCount = 1;
            try
            {
                Utility.SetTrace($"Inside {funcName} ", config, ref traceLog);
                int BUHierarchy;
                ActionDetails actionDetailsJson = new ActionDetails();
                // The raw text is deserialized again into a second object. The regardingId for the
                // stored query and the entityAndRoles choice come from this copy; the other values
                // come from documentLocationJson, which was deserialized from the same text.
                actionDetailsJson = actionDetails.Deserialize<ActionDetails>();
                Utility.SetTrace($"documentLocationJson.parentLocRelativeUrl {documentLocationJson.parentLocRelativeUrl}", config, ref traceLog);
                primaryFieldName = GetEntityPrimaryField(documentLocationJson.parentLocRelativeUrl, ref traceLog, config);
                // The query text is built before the branch is chosen, so both branches store the
                // same query.
                var fetchXml = GetFetchXmlBusinessUnitDependOnOwner(actionDetailsJson.regardingId, documentLocationJson.parentLocRelativeUrl, primaryFieldName, connectorId);
                Utility.SetTrace($"Inside {funcName} primaryFieldName {primaryFieldName} ", config, ref traceLog);
                Utility.SetTrace($"documentLocationJson.regardingId {documentLocationJson.regardingId}", config, ref traceLog);

                if (actionDetailsJson.entityAndRoles != null)
                {
                    // BusinessUnit must be a Guid string here. When entityAndRoles is null, the
                    // owner lookup below is used instead.
                    BUHierarchy = RetrieveBusinessHierarchyBusinessUnit(new Guid(actionDetailsJson.entityAndRoles.BusinessUnit), parentCount, ref traceLog, config);
                    Utility.SetTrace($"Inside {funcName} Create Batching for child doc loc. ", config, ref traceLog);
                    // The pipeline depth is stored as the current iteration, so a row created at
                    // depth 2 starts with a higher iteration than one created at depth 1.
                    CreateBatchingProcess(config.PluginContext.PrimaryEntityId, BUHierarchy, maxIterations, actionDetails, config.PluginContext.Depth, 1, fetchXml, ref traceLog, config);
                    Utility.SetTrace($"Inside {funcName} batching records has been created. ", config, ref traceLog);
                }
                else
                {
                    //get business unit
                    dtBusinessUnit = GetBusinessUnitDependOnOwner(new Guid(documentLocationJson.regardingId), documentLocationJson.parentLocRelativeUrl, primaryFieldName, ref traceLog, config);

                    if (dtBusinessUnit != null)
                    {
                        // Only the first row's business unit is used, even when several document
                        // locations match.
                        Utility.SetTrace($"Inside {funcName} business unit {dtBusinessUnit.Rows[0]["user.businessunitid"]}", config, ref traceLog);
                        // The cell holds the Guid string produced by GetAttributeValue, so new
                        // Guid parses it back without loss.
                        BUHierarchy = RetrieveBusinessHierarchyBusinessUnit(new Guid(dtBusinessUnit.Rows[0]["user.businessunitid"].ToString()), parentCount, ref traceLog, config);
                        Utility.SetTrace($"Inside {funcName} numberOfBusibessUnits {BUHierarchy} ", config, ref traceLog);

                        Utility.SetTrace($"Inside {funcName} Create Batching for child doc loc. ", config, ref traceLog);
                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, BUHierarchy, maxIterations, actionDetails, config.PluginContext.Depth, 1, fetchXml, ref traceLog, config);
                        Utility.SetTrace($"Inside {funcName} batching records has been created. ", config, ref traceLog);
                    }
                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// work on parent document location
        /// </summary>
        /// <param name="documentLocationJson"></param>
        /// <param name="maxIterations"></param>
        /// <param name="actionDetails"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void WorkOnParentDocumentLocation(ActionDetails documentLocationJson, int maxIterations, string actionDetails, ref StringBuilder traceLog, PluginConfig config)
        {
            // Writes a single batching row whose count is the number of enabled business units and
            // whose stored query pages through those units three at a time. The
            // documentLocationJson argument is not read.
            string funcName = "ActionForParentDocumentLocation";
            DataTable dtBusinessUnits = null;
            string fetchXml = "";
            try
            {
                Utility.SetTrace($"Inside {funcName} ", config, ref traceLog);

                fetchXml = GetAllBusinessUnitsFetchXml();
                // GetBusinessUnit returns null when there are no enabled units. The Rows access on
                // the next line then throws, and the exception is rewrapped by the catches below.
                dtBusinessUnits = GetBusinessUnit(ref traceLog, config);
                Utility.SetTrace($"Inside {funcName} dtBusinessUnits {dtBusinessUnits.Rows.Count} ", config, ref traceLog);
                //create batching record
                Utility.SetTrace($"Inside {funcName} maxIterations {maxIterations} ", config, ref traceLog);

                CreateBatchingProcess(config.PluginContext.PrimaryEntityId, dtBusinessUnits.Rows.Count, maxIterations, actionDetails, 1, 1, fetchXml, ref traceLog, config);
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Work on parent document location
        /// </summary>
        /// <param name="documentLocationJson"></param>
        /// <param name="maxIterations"></param>
        /// <param name="actionDetails"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private void WorkOnParentDocumentLocationmodifyrole(ActionDetails documentLocationJson, int maxIterations, string actionDetails, ref StringBuilder traceLog, PluginConfig config)
        {
            // Refreshes the privilege ids of every active entity configuration that has a
            // connector, and writes one batching row covering them all. For each configuration it
            // builds an ActionDetails with entity name, connector id, configuration id and site
            // id, looks up the entity's Read and Write privileges, and writes their ids onto the
            // configuration. The list is serialized as the details. For example, three
            // configurations give a three-item JSON array and a count of 3.
            string funcName = "WorkOnParentDocumentLocationmodifyrole";
            DataTable dtBusinessUnits = null;
            string fetchXml = "";
            EntityCollection connectorColl = null;
            string entityName = string.Empty;
            EntityReference connector = null;
            Guid sharePointSiteId = Guid.Empty;
            string connectorName = "";
            string actionDetailsSerialized = string.Empty;
            List<ActionDetails> actionDetailsJson = new List<ActionDetails>();
            try
            {
                Utility.SetTrace($"Inside {funcName} ", config, ref traceLog);
                // These are entity configuration rows. Each carries connector columns as aliased
                // attributes under the alias connector.
                connectorColl = RetrieveEntityConfigurations(ref traceLog, config);
                if (connectorColl != null && connectorColl.Entities.Count > 0)
                {
                    for (int i = 0; i < connectorColl.Entities.Count; i++)
                    {
                        //get entity name
                        entityName = connectorColl.Entities[i].Attributes.Contains("lorleza_entityname") ? connectorColl.Entities[i].GetAttributeValue<string>("lorleza_entityname") : string.Empty;

                        Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                        //get connector id
                        connector = connectorColl.Entities[i].Attributes.Contains("lorleza_connector") ? connectorColl.Entities[i].GetAttributeValue<EntityReference>("lorleza_connector") : null;

                        // connector.Id is read in this trace without a null check. The query's
                        // not-null filter on the connector column is what keeps connector non-null
                        // for every row.
                        Utility.SetTrace($"connector {connector.Id}", config, ref traceLog);

                        //get sharepoint id
                        sharePointSiteId = connectorColl.Entities[i].Attributes["connector.lorleza_sharepointsite"] != null ? ((EntityReference)((AliasedValue)connectorColl.Entities[i].Attributes["connector.lorleza_sharepointsite"]).Value).Id : Guid.Empty;

                        Utility.SetTrace($"sharepointId {sharePointSiteId}", config, ref traceLog);

                        //get connector name
                        connectorName = connectorColl.Entities[i].Attributes["connector.lorleza_name"] != null ? ((AliasedValue)connectorColl.Entities[i].Attributes["connector.lorleza_name"]).Value.ToString() : string.Empty;

                        Utility.SetTrace($"connectorName {connectorName}", config, ref traceLog);



                        ActionDetails Details = new ActionDetails();

                        Details.entityName = entityName;
                        Details.connectorId = connector != null ? connector.Id.ToString() : string.Empty;
                        // Fields not used by this action are cleared below, so each serialized
                        // item carries only entity, connector, configuration and site ids.
                        Details.entityConfigurationId = connectorColl.Entities[i].Id.ToString();
                        Details.parentDocumentLocation = string.Empty;
                        Details.parentLocRelativeUrl = string.Empty;
                        Details.entityAndRoles = null;
                        Details.privileges = null;
                        Details.roleId = string.Empty;
                        Details.sharepointSiteId = sharePointSiteId != Guid.Empty ? sharePointSiteId.ToString() : string.Empty;
                        Details.regardingId = string.Empty;

                        actionDetailsJson.Add(Details);

                        //get privilages data
                        List<SecurityPrivilegeMetadata> permisInfo = GetPrivilagesData(entityName, ref traceLog, config);

                        //update entity configuration record
                        UpdateEntityConfigurationRecord(connectorColl.Entities[i].Id, Convert.ToString(permisInfo[0].PrivilegeId), Convert.ToString(permisInfo[1].PrivilegeId), ref traceLog, config);

                    }
                }
                // The list is serialized even when no configurations were found, in which case it
                // is empty.
                actionDetailsSerialized = actionDetailsJson.Serialize();
                Utility.SetTrace($"Action Details Serialized {actionDetailsSerialized}", config, ref traceLog);
                
                fetchXml = GetAllBusinessUnitsFetchXml();
                // The stored query is the business unit query, while the count is the number of
                // configurations.
                CreateBatchingProcess(config.PluginContext.PrimaryEntityId, connectorColl.Entities.Count, maxIterations, actionDetailsSerialized, 1, 1, fetchXml, ref traceLog, config);
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Update Connector Record
        /// </summary>
        /// <param name="entityConfigId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        internal void UpdateEntityConfigurationRecord(Guid entityConfigId, string readId, string writeId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Partial update: only the two privilege id columns are sent, so the configuration's
            // other columns keep their values.
            Entity _entity = null;
            string funcName = "UpdateEntityConfigurationRecord";

            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);

                _entity = new Entity("lorleza_entityconfiguration");
                _entity.Id = entityConfigId;
                _entity["lorleza_prvreadid"] = readId;
                _entity["lorleza_prvwriteid"] = writeId;

                config.Service.Update(_entity);

                Utility.SetTrace("Entity Configuration record Updated.", config, ref traceLog);
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// retrieve data driven entity configurations
        /// </summary>
        /// <returns></returns>
        private EntityCollection RetrieveEntityConfigurations(ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns active entity configurations that have a connector, newest first, or null
            // when none match. Each row is inner-joined to its connector and that connector's
            // SharePoint site, so a configuration whose connector has no site is left out.
            // Connector columns come back as aliased attributes prefixed with connector.
            string funcName = "RetrieveEntityConfigurations : ";
            EntityCollection collCon = null;
            string entityQuery = "";
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                // The connector and site link columns are requested so each row carries the
                // connector name and site id without a second query.
                entityQuery = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                Utility.SetTrace($"Retrieve EntityConfiguration entity records  Fetch XML {entityQuery}", config, ref traceLog);

                collCon = config.Service.RetrieveMultiple(new FetchExpression(entityQuery));

                if (collCon.Entities.Count > 0)
                {
                    return collCon;
                }
                else
                {
                    return null;
                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// work on parent document location sub
        /// </summary>
        /// <param name="documentLocationJson"></param>
        /// <param name="maxIterations"></param>
        /// <param name="actionDetails"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void WorkOnParentDocumentLocationSub(ActionDetails documentLocationJson, int maxIterations, string actionDetails, ref StringBuilder traceLog, PluginConfig config)
        {
            // Writes one batching row with a count of 1 and no stored query. The
            // documentLocationJson argument is not read.
            string funcName = "WorkOnParentDocumentLocationSub";
            DataTable dtBusinessUnits = null;
            string fetchXml = "";
            try
            {
                Utility.SetTrace($"Inside {funcName} ", config, ref traceLog);

                CreateBatchingProcess(config.PluginContext.PrimaryEntityId, 1, maxIterations, actionDetails, 1, 1, string.Empty, ref traceLog, config);
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }
        #endregion

        #region Team Actions

        /// <summary>
        /// Action For Team
        /// </summary>
        /// <param name="maxIterations"></param>
        /// <param name="message"></param>
        /// <param name="actionDetailsJson"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void WorkOnCreatingBatchingRecordByMessageForTeams(int maxIterations, int message, ActionDetails actionDetailsJson, string actionDetails, ref StringBuilder traceLog, PluginConfig config)
        {
            // Writes one batching row sized by the number of users in teamDetails for the five
            // team messages listed below; any other message writes nothing. All five cases make
            // the same call and differ only in the message value they accept.
            string funcName = "WorkOnCreatingBatchingRecordByMessageForTeams";

            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                // This trace reads teamDetails.users before the switch, so both must be non-null
                // for every message value, including those that write nothing.
                Utility.SetTrace($"users Count {actionDetailsJson.teamDetails.users.Count}", config, ref traceLog);


                switch (message)
                {
                    case (int)MessageActions.AddUser:

                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.teamDetails.users.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);
                        break;
                    //associate
                    case (int)MessageActions.Associate:

                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.teamDetails.users.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);
                        break;

                    //disassociate
                    case (int)MessageActions.Disassociate:

                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.teamDetails.users.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);
                        break;

                    //Associate RoleTo team
                    case (int)MessageActions.AssociateRoleToTeam:

                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.teamDetails.users.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);
                        break;

                    // Remove RoleTo team
                    case (int)MessageActions.RemoveRoleFromTeam:

                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.teamDetails.users.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);
                        break;

                    default:
                        break;
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }
        #endregion

        #region Role Actions
        /// <summary>
        /// Writes one batching row for a role action. AddUser sizes it by
        /// entityAndRoles.EntityRoles, while ReplacePrivileges sizes it by teamDetails.EntityRoles,
        /// so each message needs its own part of the details filled in. Other messages write
        /// nothing.
        /// </summary>
        private void WorkOnCreatingBatchingRecordByMessageForRoles(int maxIterations, int message, ActionDetails actionDetailsJson, string actionDetails, ref StringBuilder traceLog, PluginConfig config)
        {
            string funcName = "WorkOnCreatingBatchingRecordByMessageForRoles";

            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                switch (message)
                {
                    case (int)MessageActions.AddUser:


                        // Details listing four entity roles give a row with count 4, the passed
                        // limit, iteration 1 and an empty query.
                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.entityAndRoles.EntityRoles.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);
                        break;

                    case (int)MessageActions.ReplacePrivileges:

                        Utility.SetTrace($"Inside {funcName} Create batching record for replaceprivileges", config, ref traceLog);

                        // teamDetails must be present with a non-null EntityRoles list when the
                        // message is ReplacePrivileges.
                        CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.teamDetails.EntityRoles.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);

                        break;

                    default:
                        break;
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        #endregion

        #region System user Actions
        /// <summary>
        /// Action For Users
        /// </summary>
        /// <param name="maxIterations"></param>
        /// <param name="message"></param>
        /// <param name="actionDetailsJson"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void WorkOnCreatingBatchingRecordByMessageForSystemUsers(int maxIterations, int message, ActionDetails actionDetailsJson, string actionDetails, ref StringBuilder traceLog, PluginConfig config)
        {
            // Writes one batching row sized by entityAndRoles.EntityRoles for Associate or
            // Disassociate. entityAndRoles must be non-null. When its EntityRoles list is null,
            // nothing is written.
            string funcName = "WorkOnCreatingBatchingRecordByMessageForSystemUsers";

            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);

                if (actionDetailsJson.entityAndRoles.EntityRoles != null)
                {
                    switch (message)
                    {
                        //associate
                        case (int)MessageActions.Associate:

                            // Associate stores a single space as the query, while Disassociate
                            // stores an empty string.
                            CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.entityAndRoles.EntityRoles.Count, maxIterations, actionDetails, 1, 1, " ", ref traceLog, config);
                            break;

                        //disassociate
                        case (int)MessageActions.Disassociate:

                            CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.entityAndRoles.EntityRoles.Count, maxIterations, actionDetails, 1, 1, "", ref traceLog, config);
                            break;

                        default:
                            break;
                    }
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }
        #endregion

        #region Share Actions

        /// <summary>
        /// Collects the one-to-many relationships in which refrencingEntity is the referenced
        /// (parent) side, the child is one of the configured entity names, and sharing cascades.
        /// Relationship metadata for refrencingEntity is loaded once, then every relationship is
        /// tested against every configuration. For example, with configurations for contact and the
        /// argument account, only account-to-contact relationships whose Share is Cascade are kept.
        /// </summary>
        public List<OneToManyRelationshipMetadata> RetrieveOneToManyRelationshipsMetadata(IEnumerable<EntityConfigurationList> entityConfigColl, string refrencingEntity, ref StringBuilder traceLog, PluginConfig config)
        {
            string funcName = "RetrieveOneToManyRelationshipsMetadata";
            List<OneToManyRelationshipMetadata> data = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}.", config, ref traceLog);

                // Returns an empty list, not null, when nothing matches or when the configuration
                // list is null.
                data = new List<OneToManyRelationshipMetadata>();
                RetrieveEntityRequest attributeRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Relationships,
                    LogicalName = refrencingEntity
                };

                RetrieveEntityResponse attributeResponse = (RetrieveEntityResponse)config.Service.Execute(attributeRequest);

                OneToManyRelationshipMetadata[] oneToManyRelationship = attributeResponse.EntityMetadata.OneToManyRelationships;

                Utility.SetTrace($"got OneToMany Relationship Response.", config, ref traceLog);
                if (entityConfigColl != null)
                {

                    foreach (EntityConfigurationList entityConfig in entityConfigColl)
                    {
                        foreach (OneToManyRelationshipMetadata onetomany in oneToManyRelationship)
                        {
                            // Configuration names are distinct after the grouping in
                            // RetrieveEntityConfigurationsForShare, so a relationship can match at
                            // most one configuration and none is added twice.
                            if (onetomany.CascadeConfiguration.Share.Value == CascadeType.Cascade && onetomany.ReferencedEntity == refrencingEntity && onetomany.ReferencingEntity == entityConfig.EntityName)
                            {
                                data.Add(onetomany);
                            }
                        }
                        // This count is cumulative across configurations, not a count for the
                        // current one.
                        Utility.SetTrace($"OneToMany Relationships count {data.Count}", config, ref traceLog);
                    }
                    Utility.SetTrace($"got OneToMany Relationships.", config, ref traceLog);
                }

            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            return data;
        }

        /// <summary>
        /// Retrieve entity plugin confogurations
        /// </summary>
        /// <returns></returns>
        private IEnumerable<EntityConfigurationList> RetrieveEntityConfigurationsForShare(Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the distinct entity names configured for one connector among its active
            // configurations. Rows pass through ConvertEntityCollToDataTableForShare and are
            // grouped by the entity name column, so two configurations for contact give one
            // contact entry. Returns null when the connector has no active configuration.
            string funcName = "RetrieveEntityConfigurationsForShare : ";
            EntityCollection collCon = null;
            DataTable dtcon = new DataTable();
            string entityQuery = "";
            IEnumerable<EntityConfigurationList> connectorDetails = null;
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                entityQuery = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                Utility.SetTrace($"Retrieve entityConfig records  Fetch XML {entityQuery}", config, ref traceLog);

                collCon = config.Service.RetrieveMultiple(new FetchExpression(entityQuery));

                Utility.SetTrace($"entityConfig Collection count {collCon.Entities.Count}", config, ref traceLog);
                if (collCon.Entities.Count > 0)
                {
                    dtcon = ConvertEntityCollToDataTableForShare(collCon, config, ref traceLog);
                    if (dtcon.Rows.Count > 0)
                    {
                        // Grouping on an anonymous type compares by value. ToList runs the
                        // grouping once, so later enumerations reuse the same list.
                        connectorDetails = dtcon.AsEnumerable()
                           .GroupBy(row => new { EntityName = row.Field<string>("lorleza_entityname") })
                           .Select(grp => new EntityConfigurationList()
                           {
                               EntityName = grp.Key.EntityName
                           })
                           .ToList();
                    }
                    // Reached only when configurations exist. Every such row has an entity name
                    // group, so connectorDetails is set before this loop.
                    foreach (var item in connectorDetails)
                    {
                        Utility.SetTrace($"item.EntityName  {item.EntityName}", config, ref traceLog);
                    }
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            return connectorDetails;
        }

        /// <summary>
        /// Convert Entity To DataTable
        /// </summary>
        /// <param name="connectorColl"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private DataTable ConvertEntityCollToDataTableForShare(EntityCollection connectorColl, PluginConfig config, ref StringBuilder traceLog)
        {
            // Does the same flattening as ConvertEntityCollToDataTable, with config before
            // traceLog in the parameter list. A change to one of the two methods does not reach
            // the other.
            DataTable dtInvoice = new DataTable("results");
            string funcName = "ConvertEntityCollToDataTableForShare";
            try
            {
                Utility.SetTrace($"function inside {funcName}", config, ref traceLog);
                if (connectorColl.Entities.Count > 0)
                {
                    for (int i = 0; i < connectorColl.Entities.Count; i++)
                    {
                        var entity = connectorColl.Entities[i];
                        DataRow dr = dtInvoice.NewRow();
                        foreach (var attribute in entity.Attributes)
                        {
                            if (!dtInvoice.Columns.Contains(attribute.Key))
                            {
                                dtInvoice.Columns.Add(attribute.Key);
                            }
                            dr[attribute.Key] = GetAttributeValue(attribute.Value, ref traceLog, config).ToString();
                        }
                        foreach (var formattedValuesAttr in entity.FormattedValues)
                        {
                            if (!dtInvoice.Columns.Contains(formattedValuesAttr.Key + "name"))
                            {
                                dtInvoice.Columns.Add(formattedValuesAttr.Key + "name");
                            }
                            dr[formattedValuesAttr.Key + "name"] = formattedValuesAttr.Value;

                        }
                        dtInvoice.Rows.Add(dr);
                    }
                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);

            }
            #endregion

            return dtInvoice;
        }

        /// <summary>
        /// Handles a share request by walking the child records of the shared record. It loads the
        /// connector's configured entity names, fetches children through the relationship in the
        /// details, and checks each child for direct shares. For message value 11 only children
        /// without shares are processed; for other values all are. Each processed child gets a sync
        /// status row per cascading relationship and one batching row naming that child.
        /// </summary>
        private void WorkOnShareRecord(ActionDetails actionDetailsJson, int maxIterations, OptionSetValue message, ref StringBuilder traceLog, PluginConfig config)
        {
            string funcName = "ActionForShareRecord";
            EntityCollection relatedRecords = null;
            ActionDetails actionList = new ActionDetails();
            IEnumerable<EntityConfigurationList> connectorDetails = null;
            List<OneToManyRelationshipMetadata> oneToManyRelationships = null;//temp varaiable 
            try
            {
                // connectorId in the details must be a Guid string.
                connectorDetails = RetrieveEntityConfigurationsForShare(new Guid(actionDetailsJson.connectorId), ref traceLog, config);

                //get associated records
                relatedRecords = GetRelatedRecords(actionDetailsJson.entityName, actionDetailsJson.entityId, actionDetailsJson.oneToManyRelationships, config, ref traceLog);
                Utility.SetTrace($"related Records {relatedRecords.Entities.Count}", config, ref traceLog);

                for (int i = 0; i < relatedRecords.Entities.Count; i++)
                {
                    string actionDetailsSerialized = string.Empty;
                    // A fresh one-item list is made for each child, so relatedEntity.Count is
                    // always 1 and each batching row names a single child.
                    List<RelatedEntity> relatedEntity = new List<RelatedEntity>();
                    RelatedEntity entity = new RelatedEntity();
                    entity.recordId = relatedRecords.Entities[i].Id.ToString();
                    entity.entityName = relatedRecords.Entities[i].LogicalName;
                    relatedEntity.Add(entity);

                    //master method which checks whether child record is ahaved directly on the sharepoint or it is missing on the sharepoint
                    //if the shared to value is true then ignore that child else add to the batchingrecord
                    bool isShared = CheckIfDirectlyShared(entity, ref traceLog, config);
                    Utility.SetTrace($"isShared 1: {isShared}.", config, ref traceLog);

                    // Message value 11 alone adds the direct-share test. Example: three children
                    // with one directly shared give two batching rows for 11 and three for any
                    // other value.
                    if (message.Value == 11)
                    {
                        if (connectorDetails != null && !isShared)
                        {
                            // Let's Retrieve OneToMany Relationships Metadata
                            oneToManyRelationships = RetrieveOneToManyRelationshipsMetadata(connectorDetails, actionDetailsJson.oneToManyRelationships.ReferencingEntity, ref traceLog, config);

                            // Each matching relationship produces a new sync status row with the
                            // entity name sharerecord, which OnCreateSyncStatus routes to this
                            // method, so the child can be walked one level further down.
                            EntityReference target = new EntityReference(relatedRecords.Entities[i].LogicalName, relatedRecords.Entities[i].Id);

                            foreach (OneToManyRelationshipMetadata relationship in oneToManyRelationships)
                            {
                                WorkOnCreateSyncStatus(message.Value, target, relationship, actionDetailsJson.connectorId, actionDetailsJson.permissionId, actionDetailsJson.spUserId, ref traceLog, config);
                            }

                        }

                    }
                    else
                    {
                        if (connectorDetails != null)
                        {
                            // Let's Retrieve OneToMany Relationships Metadata
                            oneToManyRelationships = RetrieveOneToManyRelationshipsMetadata(connectorDetails, actionDetailsJson.oneToManyRelationships.ReferencingEntity, ref traceLog, config);

                            EntityReference target = new EntityReference(relatedRecords.Entities[i].LogicalName, relatedRecords.Entities[i].Id);

                            foreach (OneToManyRelationshipMetadata relationship in oneToManyRelationships)
                            {
                                WorkOnCreateSyncStatus(message.Value, target, relationship, actionDetailsJson.connectorId, actionDetailsJson.permissionId, actionDetailsJson.spUserId, ref traceLog, config);
                            }
                        }

                    }
                    // The same details object is changed on every pass, but only relatedEntity
                    // changes. Each serialized copy therefore differs from the request details
                    // only in that field.
                    actionDetailsJson.relatedEntity = relatedEntity;
                    actionDetailsSerialized = actionDetailsJson.Serialize();

                    if (message.Value == 11)
                    {
                        // The collection count is always positive inside this loop, so the share
                        // test is what decides for message 11.
                        if (relatedRecords.Entities.Count > 0 && !isShared)
                        {
                            CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.relatedEntity.Count, maxIterations, actionDetailsSerialized, 1, 1, "", ref traceLog, config);
                        }
                    }
                    else
                    {
                        if (relatedRecords.Entities.Count > 0)
                        {
                            CreateBatchingProcess(config.PluginContext.PrimaryEntityId, actionDetailsJson.relatedEntity.Count, maxIterations, actionDetailsSerialized, 1, 1, "", ref traceLog, config);
                        }
                    }

                }
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }


        #region CheceIfDirectlyShared

        /// <summary>
        /// This function gets the sharing details of the entity Key Not actually main methos to check the shared to value of the specific child entity
        /// Based on response from the this method we can take the decision whther to update the shared toc hild or not 
        /// </summary>
        /// <param name="acDetails"></param>
        /// <returns></returns>
        internal bool CheckIfDirectlyShared(RelatedEntity acDetails, ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns true when RetrieveSharedPrincipalsAndAccess lists at least one principal for
            // the record, whatever the principal or rights. recordId must be a Guid string.
            string funcName = "CheckIfDirectlyShared";
            bool isShared = false;
            try
            {
                EntityReference entityRef = new EntityReference(acDetails.entityName, new Guid(acDetails.recordId));

                RetrieveSharedPrincipalsAndAccessRequest req = new RetrieveSharedPrincipalsAndAccessRequest
                {
                    Target = entityRef
                };
                var response = (RetrieveSharedPrincipalsAndAccessResponse)config.Service.Execute(req);

                // The loop only detects a non-empty list and sets the same value for each entry.
                foreach (var principalAccessobj in response.PrincipalAccesses)
                {
                    isShared = true;
                }

                Utility.SetTrace($"isShared: {isShared}.", config, ref traceLog);
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
            return isShared;
        }
        #endregion

        /// <summary>
        /// Work on Entity Configurations
        /// </summary>
        /// <param name="message"></param>
        /// <param name="target"></param>
        /// <param name="oneToManyRelationships"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        internal void WorkOnCreateSyncStatus(int message, EntityReference target, OneToManyRelationshipMetadata oneToManyRelationships, string connectorId, string permissionId, string spUserId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Packs the child record, the next relationship, and the connector, permission and
            // SharePoint user ids into new action details. It then writes a sync status row with a
            // fixed action name and the entity name sharerecord. The child becomes the record
            // whose children are fetched next, through this relationship.
            string funcName = "WorkOnCreateSyncStatus";
            string actionDetailsSerialized = string.Empty;
            string actionName = string.Empty;
            try
            {
                ActionDetails actionDetailsJson = new ActionDetails();
                actionDetailsJson.entityName = target.LogicalName;
                actionDetailsJson.entityId = target.Id.ToString();
                // This relationship's ReferencingEntity becomes the referenced side passed to
                // RetrieveOneToManyRelationshipsMetadata at the next level.
                actionDetailsJson.oneToManyRelationships = oneToManyRelationships;
                actionDetailsJson.connectorId = connectorId;
                actionDetailsJson.permissionId = permissionId;
                actionDetailsJson.spUserId = spUserId;
                actionDetailsSerialized = actionDetailsJson.Serialize();

                //ActionName
                actionName = "Share a Record to user";

                // connectorId must parse as a Guid, because CreateSyncStatusRecord builds the
                // connector lookup from it.
                CreateSyncStatusRecord(actionName, actionDetailsSerialized, message, "sharerecord", connectorId,ref traceLog, config);
            }
            #region Exception Handling
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Create a Sync Status Record
        /// </summary>
        /// <param name="actionDetails"></param>
        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, string connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            // Creates a sync status row with name, details, connector lookup, message option and
            // entity name, and returns its id. The row's own sync status lookup is not set.
            Entity _entity = null;
            string funcName = "CreateSyncStatusRecord";
            Guid syncStatusId = Guid.Empty;

            try
            {
                Utility.SetTrace($"Function inside {funcName}.", config, ref traceLog);

                _entity = new Entity("lorleza_sss_syncstatus");
                _entity["lorleza_name"] = actionName;
                _entity["lorleza_actiondetails"] = actionDetails;
                // new Guid throws on text that is not a Guid, and the error is rewrapped below.
                _entity["lorleza_connector"] = new EntityReference ("lorleza_connector", new Guid(connectorId)) ;
                _entity["lorleza_message"] = new OptionSetValue(message);
                _entity["lorleza_entityname"] = entityName;
                syncStatusId = config.Service.Create(_entity);

                Utility.SetTrace("Sync Status record created.", config, ref traceLog);
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from {funcName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion

            return syncStatusId;
        }

        /// <summary>
        /// Master method to get the "original" record at the time of deiision for all child records disassociated or associated
        /// records are based on the entity configuration setting and not OOB related settings
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entityId"></param>
        /// <param name="data"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        private EntityCollection GetRelatedRecords(string entityName, string entityId, OneToManyRelationshipMetadata data, PluginConfig config, ref StringBuilder traceLog)
        {
            // Fetches the children of one record through a one-to-many relationship with a single
            // Retrieve that asks for related entities. The parent is identified by entityName and
            // entityId. Only the relationship's referenced attribute is requested for the parent,
            // while children come back with all columns. Children are copied into a new
            // collection, and an id that is not a Guid string throws at new Guid.
            string funcName = "GetRelatedRecords";
            EntityCollection RelatedRecords = new EntityCollection();
            try
            {
                Utility.SetTrace($"Inside {funcName}", config, ref traceLog);
                QueryExpression query = new QueryExpression();
                query.EntityName = data.ReferencingEntity;
                query.ColumnSet = new ColumnSet(true);
                Relationship relationship = new Relationship();
                relationship.SchemaName = data.SchemaName;
                // For a self-referential relationship, such as a table's lookup to itself, the
                // platform needs PrimaryEntityRole to know which side the target is on. Referenced
                // asks for the children.
                if (data.ReferencingEntity == data.ReferencedEntity)
                {
                    relationship.PrimaryEntityRole = EntityRole.Referenced;
                }
                RelationshipQueryCollection relatedEntities = new RelationshipQueryCollection();
                relatedEntities.Add(relationship, query);

                // Now let's retrieve realted records whose regarding is this record through 1:N relationship.
                RetrieveRequest request = new RetrieveRequest();
                request.RelatedEntitiesQuery = relatedEntities;
                Utility.SetTrace($"Inside {funcName}  ReferencingAttribute {data.ReferencingAttribute} {data.ReferencedAttribute} ", config, ref traceLog);
                // Retrieve needs a column set for the target. Asking only for the referenced
                // attribute keeps the parent row small.
                request.ColumnSet = new ColumnSet(data.ReferencedAttribute);

                EntityReference target = new EntityReference();
                target.Id = new Guid(entityId);
                target.LogicalName = entityName;
                request.Target = target;
                RetrieveResponse response = (RetrieveResponse)config.Service.Execute(request);
                Utility.SetTrace("got Response", config, ref traceLog);

                RelatedEntityCollection entitiesCollection = response.Entity.RelatedEntities;

                Utility.SetTrace($"entitiesCollection {entitiesCollection.Count}", config, ref traceLog);
                Utility.SetTrace($"relationship {relationship}", config, ref traceLog);
                Utility.SetTrace($"entitiesCollection EntityName {entitiesCollection[relationship].EntityName}", config, ref traceLog);
                // The same relationship instance used as the query key reads the results, so the
                // entities returned belong to the query built above.
                foreach (var entity in response.Entity.RelatedEntities[relationship].Entities)
                {
                    RelatedRecords.Entities.Add(entity);
                }
            }
            #region Exception Handling

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace($"Exited from: {funcName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            #endregion

            return RelatedRecords;
        }

        #endregion
    }
}
