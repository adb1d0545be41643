/*
 * When the connector's status reason carries the authentication value, prepares the connector's
 * SharePoint site for permission syncing. Execute checks the caller's roles and the license.
 * InitiateProcess stops when there is no record id. OnUpdateOfConnectorStatusReason reads status
 * and credentials from the Target or post image, loads the connector with its site URL, and makes
 * the SharePoint calls through Core. If the connector has no permission rows yet, two role
 * definitions are created in SharePoint and recorded as lorleza_ssspermission rows; then an
 * updateusers sync status row is created and the direct-access groups and users are resolved and
 * written back. One StringBuilder trace log is passed by ref through every method, and Execute
 * records any failure with Utility.CreateErrorLog instead of rethrowing it.
 */
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.Linq;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Plugin whose primary entity is the connector: PrimaryEntityId is used as the
    /// lorleza_connector id in the connector fetch and in the sync status lookup.
    /// </summary>
    public class OnUpdateOfConnectorStatusReasonCreatePermissions : IPlugin
    {
        /// <summary>
        /// Entry point called by the platform; the real work only runs when the calling user has at
        /// least one of the roles returned by Utility.checkedLoggedInUserRole.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            string currentMethodName = "Execute : ";

            PluginConfig config = null;
            StringBuilder traceLog = new StringBuilder();
            EntityCollection userRoles = null;

            try
            {
                // Every later call reads the context and organization service from this config, so
                // it must be built before anything is traced.
                config = new PluginConfig(serviceProvider);

                Utility.SetTrace(string.Format("Inside  {0}", currentMethodName), config, ref traceLog);

                // A null or empty collection means the caller lacks the needed role, and Execute
                // then returns without doing anything or logging an error.
                userRoles = Utility.checkedLoggedInUserRole(config, ref traceLog);

                if (userRoles != null && userRoles.Entities.Count > 0)
                {
                    //For validate license
                    Helper.Utility.ValidateLicense(config);
                    // Runs only after ValidateLicense returns normally; if the license check
                    // throws, the catch blocks below handle it like any other failure.
                    InitiateProcess(ref traceLog, config);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Catch blocks here differ from the inner methods: they trace the exit and store
                // the error instead of rethrowing.
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                // Prefers the inner exception's message when there is one, because the inner
                // methods wrap every failure and keep only that text.
                string message = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                // Nothing is rethrown, so the platform sees no exception from this plugin; the
                // error is stored with severity 2 and the full trace gathered so far.
                Utility.CreateErrorLog(currentMethodName, message, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                string message = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(currentMethodName, message, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                string message = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(currentMethodName, message, 2, traceLog.ToString(), config);
            }
        }

        /// <summary>
        /// Traces the execution context and then hands off to OnUpdateOfConnectorStatusReason,
        /// unless the context has no primary record id.
        /// </summary>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            string currentMethodName = "InitiateProcess";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", currentMethodName), config, ref traceLog);

                // Message name, record id, entity name and depth are traced first so that the
                // stored error log shows which event and record ran.
                Utility.SetTrace(string.Format("{0} Message Name : ", currentMethodName) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", currentMethodName) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", currentMethodName) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", currentMethodName) + config.PluginContext.Depth, config, ref traceLog);

                // new Guid() is Guid.Empty; without a record id there is no connector to look up,
                // so the method returns quietly.
                if (config.PluginContext.PrimaryEntityId == new Guid())
                {
                    Utility.SetTrace("No Record Exists", config, ref traceLog);
                    return;
                }

                OnUpdateOfConnectorStatusReason(ref traceLog, config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Every inner method uses this catch pattern: a failure whose InnerException has
                // message M is rethrown as InvalidPluginExecutionException(M), so only the message
                // reaches Execute and the original type and stack trace are dropped.
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Does the main work: it reads the status and credentials, loads the connector and its
        /// site URL, creates the role definitions when none are recorded, creates the updateusers
        /// sync status row, and resolves the direct-access groups and users.
        /// </summary>
        private void OnUpdateOfConnectorStatusReason(ref StringBuilder traceLog, PluginConfig config)
        {
            string currentMethodName = "OnUpdateOfConnectorStatusReason";
            string username = string.Empty;
            string password = string.Empty;
            string sharepointurl = string.Empty;
            AliasedValue absoluteUrl;

            EntityReference sharepointsite = null;
            EntityCollection connectorCollection;
            EntityCollection permissionCollection;
            OptionSetValue status = null;
            List<SharePointSecuritySyncApp.BusinessEntity.PermissionData> PermissionList;
            string directAllowGroups;
            string directAllowusers;

            // Each row holds a role definition name, its description and two numeric strings; all
            // four are passed unchanged as the arguments to Core.CreateRoleDefinition.
            string[,] roleDefinitionValues = { { "lorleza_read", "Internal read permission level for SharePoint Security Sync. DO NOT MODIFY OR DELETE!", "48", "201527393" },
                                               { "lorleza_write", "Internal write permission level for SharePoint Security Sync. DO NOT MODIFY OR DELETE!", "1073742256" , "2137463679"} };

            string actionName = string.Empty;

            ActionDetails actionDetail = new ActionDetails();

            string actionDetails = string.Empty;

            // Filled from the connector row and the input values below, then passed to every Core
            // call and to UpdateConnector, so all SharePoint requests use the same URL and
            // credentials.
            Connector connector = new Connector();

            Core spCore = new Core();

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", currentMethodName), config, ref traceLog);

                // When the message is not update, or the post image or Target is missing, the ref
                // values keep their initial values, so status is still null at this point.
                GetInputParameterValue(ref username, ref password, ref sharepointsite, ref status, ref traceLog, config);

                // Compares against the literal option value; a second, separate check against
                // StatusReason.Authenticate gates the permission and sync steps further down.
                if (status.Value == (int)966620000) //Status Equal to Authentication
                {
                    // The fetch filters on the connector's primary key, so there is at most one
                    // row; it also inner-joins the SharePoint site, so a connector with no site
                    // gives zero rows and nothing further happens.
                    connectorCollection = RetrieveConnectorRecords(config.PluginContext.PrimaryEntityId, ref traceLog, config);

                    Utility.SetTrace(string.Format("Inside {0} connector collection count {1}", currentMethodName, connectorCollection.Entities.Count), config, ref traceLog);
                    if (connectorCollection.Entities.Count != 0)
                    {
                        // Attributes from the linked site come back as AliasedValue keyed by the
                        // link alias plus the attribute name, which is why the key is
                        // "aq.absoluteurl" and the value must be unwrapped.
                        absoluteUrl = connectorCollection.Entities[0].Attributes["aq.absoluteurl"] != null ? (AliasedValue)connectorCollection.Entities[0].Attributes["aq.absoluteurl"] : null;
                        sharepointurl = (string)absoluteUrl.Value;

                        Utility.SetTrace(string.Format("Inside {0}: SharePoint site Url : {1}", currentMethodName, sharepointurl), config, ref traceLog);

                        Utility.SetTrace(string.Format("Inside {0} status value {1} {2}", currentMethodName, status.Value, Convert.ToInt32(BusinessEntity.StatusReason.Authenticate)), config, ref traceLog);

                        connector.absolute_url = sharepointurl;

                        // A missing or null auth type becomes 0 cast to AuthType, so the connector
                        // still gets an auth type value.
                        connector.auth_type_value = (AuthType)(connectorCollection.Entities[0].Attributes.Contains("lorleza_authtype") && connectorCollection.Entities[0].Attributes["lorleza_authtype"] != null ? ((OptionSetValue)connectorCollection.Entities[0].Attributes["lorleza_authtype"]).Value : 0);

                        // The id and secret come from the Target or post image read earlier, not
                        // from the fetched connector row.
                        connector.id = username;

                        connector.secret = password;

                        // Kept as a string so that WorkOnAllowDirectAccessGroupOrUsers can pass it
                        // to Utility.UpdateConnector when it writes back the resolved ids.
                        connector.connector_id = connectorCollection.Entities[0].Id.ToString();
                        //To Get the Authenticated By Id
                        if (connector.auth_type_value == AuthType.App)
                        {
                            // Filled only for App auth, from the lookup's Id; for other auth types
                            // authenticatedby is never set here.
                            connector.authenticatedby = connectorCollection.Entities[0].Attributes.Contains("lorleza_authenticatedby") && connectorCollection.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)connectorCollection.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                        }
                        //If authenticate is successful.
                        if (status.Value == Convert.ToInt32(BusinessEntity.StatusReason.Authenticate))
                        {
                            Utility.SetTrace("If status is authenticated.", config, ref traceLog);
                            // Existing permission rows mean the role definitions were already
                            // created for this connector, so the creation block is skipped and
                            // only the sync steps run.
                            permissionCollection = RetrievePermissionRecords(connectorCollection.Entities[0].Id, ref traceLog, config);

                            //IF no rows present in permission entity
                            if (permissionCollection.Entities.Count == 0)
                            {
                                Utility.SetTrace("No Permissions Exists.", config, ref traceLog);

                                //create new permissions in SharePoint
                                PermissionList = new List<SharePointSecuritySyncApp.BusinessEntity.PermissionData>();
                                // Rank is the array's number of dimensions, 2, so the loop runs
                                // for i = 0 and i = 1, one pass per row of roleDefinitionValues.
                                for (int i = 0; i < roleDefinitionValues.Rank; i++)
                                {
                                    Utility.SetTrace("Create Role Definition", config, ref traceLog);
                                    // The returned SPPermission carries the new SharePoint role
                                    // definition's Id and Name under d, which both the list entry
                                    // and the CRM record copy.
                                    var permissionResult = spCore.CreateRoleDefinition(connector, roleDefinitionValues[i, 0], roleDefinitionValues[i, 1], roleDefinitionValues[i, 2], roleDefinitionValues[i, 3], config, ref traceLog);

                                    var permissionData = new SharePointSecuritySyncApp.BusinessEntity.PermissionData();
                                    permissionData.Id = permissionResult.d.Id;
                                    permissionData.Name = permissionResult.d.Name;
                                    permissionData.Name = permissionResult.d.Name;
                                    PermissionList.Add(permissionData);

                                    // Records the role definition in CRM right after it is
                                    // created, so that on the next authentication
                                    // RetrievePermissionRecords finds the rows and creation is
                                    // skipped.
                                    CreatePermissionRecord(connectorCollection.Entities[0].Id, permissionResult, ref traceLog, config);

                                }
                            }
                            //2.Sync from C to SP
                            actionName = "Update User Id of SP to CRM";
                            // This runs on every authentication, whether or not permissions were
                            // just created; actionDetails is the serialized ActionDetails carrying
                            // the entity name and connector id.
                            actionDetail.entityName = "updateusers";
                            actionDetail.connectorId = config.PluginContext.PrimaryEntityId.ToString();
                            actionDetails = PluginExtensions.Serialize(actionDetail);

                            // Creates the sync status row with message option 1 and entity name
                            // "updateusers", linked to the current connector.
                            CreateSyncStatusRecord(actionName, actionDetails, 1, "updateusers", config.PluginContext.PrimaryEntityId, ref traceLog, config);

                            // Direct access to group or user
                            directAllowGroups = connectorCollection.Entities[0].Contains("lorleza_groups") ? Convert.ToString(connectorCollection.Entities[0].Attributes["lorleza_groups"]) : string.Empty;
                            directAllowusers = connectorCollection.Entities[0].Contains("lorleza_users") ? Convert.ToString(connectorCollection.Entities[0].Attributes["lorleza_users"]) : string.Empty;

                            // Group and user resolution comes last and reuses the connector built
                            // above, so it authenticates the same way as the role definition
                            // calls.
                            WorkOnAllowDirectAccessGroupOrUsers(directAllowGroups, directAllowusers, connector, spCore, ref traceLog, config);
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Resolves comma-separated group names and user entries to SharePoint ids through Core and
        /// stores the results on the connector. Example: groups "A,B,C" where A gives 5, B gives -1
        /// and C gives 9 produce groupIds "5,9".
        /// </summary>
        private void WorkOnAllowDirectAccessGroupOrUsers(string directAllowGroupList, string directAllowUserList, Connector connector, Core spCore, ref StringBuilder traceLog, PluginConfig config)
        {
            string currentMethodName = "WorkOnAllowDirectAccessGroupOrUsers";
            string groupIds = string.Empty;
            string userIds = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", currentMethodName), config, ref traceLog);

                if (!string.IsNullOrEmpty(directAllowGroupList))
                {
                    // Entries are split on commas without trimming, so "A, B" passes " B" with its
                    // leading space to RetrieveGroupId.
                    var groupArr = directAllowGroupList.Split(',');
                    for (var i = 0; i < groupArr.Length; i++)
                    {
                        var spGroupId = spCore.RetrieveGroupId(connector, groupArr[i], config, ref traceLog);
                        // -1 is how RetrieveGroupId reports a group it could not resolve; such
                        // groups are left out of the id list and do not stop the loop.
                        if (spGroupId != -1)
                        {
                            if (String.IsNullOrEmpty(groupIds))
                                groupIds = spGroupId.ToString();
                            else
                                groupIds = groupIds + "," + spGroupId.ToString();
                        }

                    }
                }
                if (!string.IsNullOrEmpty(directAllowUserList))
                {
                    var userArr = directAllowUserList.Split(',');
                    for (var i = 0; i < userArr.Length; i++)
                    {
                        // EnsureUser returns the SharePoint user id as a string; an empty result
                        // means the entry was not resolved, and it is skipped.
                        var spUserId = spCore.EnsureUser(connector, userArr[i].ToString(), config, ref traceLog);
                        if (!string.IsNullOrEmpty(spUserId))
                        {
                            if (String.IsNullOrEmpty(userIds))
                                userIds = spUserId;
                            else
                                userIds = userIds + "," + spUserId;
                        }
                    }
                }
                // Called even when both lists are empty, in which case empty strings are written
                // for both groups and users.
                Utility.UpdateConnector(connector.connector_id, groupIds, userIds, config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Reads status, site, username and password for an update message, taking each value from
        /// the Target and falling back to the ConnectorPostImage post image; for any other message,
        /// or when either is missing, it returns with the ref values unchanged.
        /// </summary>
        public void GetInputParameterValue(ref string username,
                                        ref string password,
                                        ref EntityReference sharepointSite,
                                        ref OptionSetValue status,
                                        ref StringBuilder traceLog,
                                        PluginConfig config)
        {
            string currentMethodName = "GetInputParameterValue";

            Entity entity = null;
            Entity postImage = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", currentMethodName), config, ref traceLog);

                // Lower-casing the message name makes the comparison ignore case; any message
                // other than update skips every assignment below.
                if (config.PluginContext.MessageName.ToLower() == "update")
                {
                    // The post image is needed as a fallback for attributes that were not part of
                    // this update, so the method stops without it.
                    if (!config.PluginContext.PostEntityImages.Contains("ConnectorPostImage")
                        || config.PluginContext.PostEntityImages["ConnectorPostImage"] == null)
                    {
                        Utility.SetTrace(string.Format("{0} No PostImage exists", currentMethodName), config, ref traceLog);
                        return;
                    }

                    if (!config.PluginContext.InputParameters.Contains("Target")
                        || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Utility.SetTrace(string.Format("{0} No Target exists", currentMethodName), config, ref traceLog);
                        return;
                    }

                    // Target holds only the attributes sent with this update, while the post image
                    // holds the record after the update was saved.
                    entity = (Entity)config.PluginContext.InputParameters["Target"];

                    postImage = (Entity)config.PluginContext.PostEntityImages["ConnectorPostImage"];

                    // Target wins whenever it contains the key, even with a null value; for
                    // example, a Target with no statuscode and a post image with statuscode 5
                    // yields 5, and if neither has it the result is null.
                    status = entity.Attributes.Contains("statuscode") ? entity.GetAttributeValue<OptionSetValue>("statuscode") :
                                postImage.Attributes.Contains("statuscode") ? postImage.GetAttributeValue<OptionSetValue>("statuscode") :
                                null;

                    sharepointSite = entity.Attributes.Contains("lorleza_sharepointsite") ? entity.GetAttributeValue<EntityReference>("lorleza_sharepointsite") :
                                postImage.Attributes.Contains("lorleza_sharepointsite") ? postImage.GetAttributeValue<EntityReference>("lorleza_sharepointsite") :
                                null;

                    
                    //Changed for Azure AD authentication
                    username = entity.Attributes.Contains("lorleza_id") ? entity.GetAttributeValue<string>("lorleza_id") :
                                postImage.Attributes.Contains("lorleza_id") ? postImage.GetAttributeValue<string>("lorleza_id") :
                                string.Empty;

                    // The username is written to the trace in plain text, while the password below
                    // is reduced to "not set" or asterisks.
                    Utility.SetTrace(string.Format("Inside{0} username {1} .", currentMethodName,username), config, ref traceLog);

                    password = entity.Attributes.Contains("lorleza_passwordsecret") ? entity.GetAttributeValue<string>("lorleza_passwordsecret") :
                                postImage.Attributes.Contains("lorleza_passwordsecret") ? postImage.GetAttributeValue<string>("lorleza_passwordsecret") :
                                string.Empty;

                    // Only whether a password is present is traced, never its value, because the
                    // trace is stored with error logs.
                    Utility.SetTrace(string.Format("Inside{0} password {1} .", currentMethodName, string.IsNullOrEmpty(password) ? "not set" : "******"), config, ref traceLog);

                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Returns the lorleza_ssspermission rows linked to the given connector, ordered by name;
        /// OnUpdateOfConnectorStatusReason treats an empty result as a connector that still needs
        /// its role definitions.
        /// </summary>
        private EntityCollection RetrievePermissionRecords(Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            string currentMethodName = "RetrievePermissionRecords : ";

            EntityCollection searchEntityCollection = null;

            string fetchXml = "";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", currentMethodName), config, ref traceLog);

                #region FetchXml
                // The inner link to lorleza_connector with the id condition limits the rows to
                // permissions of this connector; the Guid is formatted straight into the condition
                // value.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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
                            </fetch>", connectorId);
                #endregion

                Utility.SetTrace(string.Format("Retrieve permission entity records  Fetch XML {0}", fetchXml), config, ref traceLog);

                // RetrieveMultiple returns one page of results, which is enough here because the
                // caller only checks whether the count is zero.
                searchEntityCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));

                Utility.SetTrace(string.Format("permission Collection {0}", searchEntityCollection.Entities.Count), config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return searchEntityCollection;
        }

        /// <summary>
        /// Creates one lorleza_ssspermission row that mirrors a SharePoint role definition, holding
        /// its name and SharePoint id and linked to the connector.
        /// </summary>
        internal void CreatePermissionRecord(Guid connectorId, SharePointSecuritySyncApp.BusinessEntity.SPPermission roleId, ref StringBuilder traceLog, PluginConfig config)
        {
            string currentMethodName = "CreatePermissionRecord";

            Entity entity = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", currentMethodName), config, ref traceLog);

                entity = new Entity("lorleza_ssspermission");
                entity["lorleza_name"] = roleId.d.Name;
                entity["lorleza_permissionid"] = roleId.d.Id;
                // The lookup to the connector is what RetrievePermissionRecords joins on, so this
                // link makes later runs see the permission.
                entity["lorleza_connector"] = new EntityReference("lorleza_connector", connectorId);

                config.Service.Create(entity);

                Utility.SetTrace(string.Format("Inside {0} {1} permission record created.", currentMethodName, roleId.d.Name), config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Fetches the connector by id together with its linked SharePoint site's absolute URL and
        /// id, exposed under the alias aq.
        /// </summary>
        private EntityCollection RetrieveConnectorRecords(Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            string currentMethodName = "RetrieveConnectorRecords : ";

            EntityCollection searchEntityCollection = null;

            string fetchXml = "";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", currentMethodName), config, ref traceLog);

                #region FetchXml
                // lorleza_sharepointsite is joined with an inner link, so the connector is
                // returned only when it has a site; the createdon ordering has no effect because
                // the filter on the primary key matches at most one row.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='lorleza_connector' >
                                    <attribute name='statuscode' />
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_sharepointsite' />
                                    <attribute name='lorleza_id' />
                                    <attribute name='lorleza_storagename' />
                                    <attribute name='statecode' />
                                    <attribute name='lorleza_authenticatedby' />
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_authtype' />
                                    <attribute name='lorleza_groups' />
                                    <attribute name='lorleza_users' />
                                    <attribute name='lorleza_groupid' />
                                    <attribute name='lorleza_userid' />
                                    <order attribute='createdon' descending='true' />
                                    <filter type='and' >
                                        <condition attribute='lorleza_connectorid' operator='eq' value='{0}' />
                                    </filter>
                                    <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='aq' >
                                     <attribute name = 'absoluteurl' /> 
                                     <attribute name='sharepointsiteid' />
                                 </link-entity>
                                </entity>
                            </fetch>", connectorId);

                #endregion

                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", fetchXml), config, ref traceLog);

                searchEntityCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));

                Utility.SetTrace(string.Format("Connector Collection {0}", searchEntityCollection.Entities.Count), config, ref traceLog);
                // Returns the same collection as the final return; either way the caller gets a
                // non-null collection and checks its count.
                if (searchEntityCollection.Entities.Count == 0)
                {
                    return searchEntityCollection;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return searchEntityCollection;
        }

        /// <summary>
        /// Creates a lorleza_sss_syncstatus row describing an action to perform: its name,
        /// serialized details, message option, entity name, and the connector it belongs to.
        /// </summary>
        internal void CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            Entity e = null;
            string currentMethodName = "CreateSyncStatusRecord";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", currentMethodName), config, ref traceLog);

                e = new Entity("lorleza_sss_syncstatus");

                e["lorleza_name"] = actionName;
                e["lorleza_actiondetails"] = actionDetails;
                // The int is stored as an option set value, so it must be one of the option values
                // defined for lorleza_message; the caller passes 1.
                e["lorleza_message"] = new OptionSetValue(message);
                e["lorleza_entityname"] = entityName;
                // Links the status row to the connector, which here is the plugin's primary record
                // id passed by the caller.
                e["lorleza_connector"] = new EntityReference("lorleza_connector", connectorId);

                config.Service.Create(e);

                Utility.SetTrace("Sync Status record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", currentMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }


    }
}
