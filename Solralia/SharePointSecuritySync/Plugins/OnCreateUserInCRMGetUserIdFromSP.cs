/*
 * Runs as a CRM plugin when a user record is created. After a role check and a license check, it
 * reads the new user's id from the Target input and fetches the connector records that match a
 * fixed statuscode and are joined to a SharePoint site. For each connector it looks up that user
 * among enabled users with an Azure AD object id, and makes sure the connector has a SharePoint
 * group, creating one through Core and saving its id on the connector when none is stored. It then
 * adds the user's domain name to that group and records the returned SharePoint user id in a
 * lorleza_connectiondetail row. One StringBuilder trace log is passed by reference through every
 * method. The helpers wrap failures in InvalidPluginExecutionException, and Execute catches them
 * and writes an error log instead of rethrowing.
 */
namespace Solralia.SharePointSecuritySync.Plugins
{
    #region References
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System.Text;
    using System.Collections.Generic;
    using System.ServiceModel;
    using BusinessEntity;
    using Helper;
    #endregion

    /// <summary>
    /// On creation of a user in CRM, adds the user to the SharePoint group of each active connector and stores the SharePoint user id.
    /// </summary>
    public class OnCreateUserInCRMGetUserIdFromSP : IPlugin
    {
        /// <summary>
        /// Entry point called by the platform. Work goes ahead only when
        /// Utility.checkedLoggedInUserRole returns at least one entity. Every exception is caught
        /// here, traced and passed to Utility.CreateErrorLog, and none of the handlers rethrows it.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            #region Variables Declaration
            var methodName = "Execute : ";
            PluginConfig config = null;
            // This is the one trace buffer for the whole run. It is passed by ref to every helper,
            // and its text goes to CreateErrorLog when something fails.
            StringBuilder traceLog = new StringBuilder();
            EntityCollection retrievedUserRolesResult = null;
          
            #endregion

            try
            {
                // PluginConfig wraps the service provider. Its PluginContext and Service are what
                // every helper below reads from and writes through.
                config = new PluginConfig(serviceProvider);

                //checked loggedIn User Role
                retrievedUserRolesResult = Utility.checkedLoggedInUserRole(config, ref traceLog);
                // A null or empty result from the role check ends the run silently, with no trace,
                // no license check and no processing.
                if (retrievedUserRolesResult != null && retrievedUserRolesResult.Entities.Count > 0)
                {

                    Utility.SetTrace(string.Format("Inside  {0}", methodName), config, ref traceLog);

                    //Validating License
                    Utility.ValidateLicense(config);

                    // This is reached only if Utility.ValidateLicense returned without throwing. A
                    // failed license check goes straight to the handlers below, and no connector
                    // is touched.
                    InitiateProcess(config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // The inner exception's message is used when there is one with non-null text;
                // otherwise the outer message is used. The helpers rethrow a fresh
                // InvalidPluginExecutionException built from a string, which has no inner
                // exception. So a message chosen deep in WorkOnUser comes up unchanged through
                // every level and is the text logged here.
                string message = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                // All three handlers log under ErrorSource.InitiateProcessFunction, whichever
                // method raised the error.
                Utility.CreateErrorLog(methodName, message, (int)Constants.ErrorSource.InitiateProcessFunction, traceLog.ToString(), config);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                string message = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                Utility.CreateErrorLog(methodName, message, (int)Constants.ErrorSource.InitiateProcessFunction, traceLog.ToString(), config);
            }

            catch (Exception ex)
            {
                // Exceptions leaving InitiateProcess's try block are rethrown as
                // InvalidPluginExecutionException. This branch therefore mainly receives errors
                // from PluginConfig, the role check or the license check.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                string message = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                Utility.CreateErrorLog(methodName, message, (int)Constants.ErrorSource.InitiateProcessFunction, traceLog.ToString(), config);
            }
        }
        
        /// <summary>
        /// This function checks the plugin context and starts adding the created user to the connected SharePoint sites.
        /// </summary>
        /// <param name="config">Plugin configuration</param>
        /// <param name="traceLog">Trace log</param>
        void InitiateProcess(PluginConfig config, ref StringBuilder traceLog)
        {
            var methodName = "InitiateProcess : ";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // These four traces record the pipeline context before any check. The log then
                // shows which message, record and depth triggered the run, even when the run stops
                // early.
                Utility.SetTrace(string.Format("{0} Message Name : ", methodName) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", methodName) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", methodName) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", methodName) + config.PluginContext.Depth, config, ref traceLog);

                // A run with no primary record id has nothing to sync. It ends with a trace and
                // raises no error.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    Utility.SetTrace("No Record Exists", config, ref traceLog);
                    return;
                }

                // The user id actually used further on comes from the Target input parameter, read
                // in GetInputParameterValue, not from PrimaryEntityId.
                OnCreateOfUserInCRMgetUserIdFromSP(config, ref traceLog);         
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // The rethrown exception carries only the chosen message text. The original
                // exception's type and stack trace are not kept on it.
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// Drives the per-connector loop: it reads the created user's id, loads the matching
        /// connectors and calls WorkOnUser once per connector row, in the query's
        /// createdon-descending order. If the message is not create or there is no Target, userId
        /// stays Guid.Empty and is still passed to WorkOnUser.
        /// </summary>
        void OnCreateOfUserInCRMgetUserIdFromSP(PluginConfig config, ref StringBuilder traceLog)
        {
            
            var methodName = "OnCreateOfUserInCRMgetUserIdFromSP";
            Guid userId = Guid.Empty;
            EntityCollection retrievedConnectorResult = null;
            // One Connector instance is reused across iterations. Each pass reassigns
            // absolute_url, auth_type_value, id, secret and connector_id, while authenticatedby is
            // assigned only for App connectors.
            Connector conn = new Connector();
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // userId is passed by ref. It stays Guid.Empty unless the message is create and
                // Target is an Entity.
                GetInputParameterValue(ref userId, ref traceLog, config);
                retrievedConnectorResult = RetrieveConnectorRecord(config, ref traceLog);

                // RetrieveConnectorRecord returns null rather than an empty collection when
                // nothing matches, so this check is what skips the loop.
                if (retrievedConnectorResult != null)
                {
                    for (int j = 0; j < retrievedConnectorResult.Entities.Count; j++)
                    {


                        // The site URL comes from the joined sharepointsite row. It appears under
                        // the link alias as an AliasedValue and has to be unwrapped through Value.
                        conn.absolute_url = retrievedConnectorResult.Entities[j].Attributes["aq.absoluteurl"] != null ? ((AliasedValue)retrievedConnectorResult.Entities[j].Attributes["aq.absoluteurl"]).Value.ToString() : null;
                        // A missing or null lorleza_authtype falls back to 0 cast to AuthType. The
                        // option set integer is cast directly, so its values must line up with the
                        // AuthType enum values.
                        conn.auth_type_value = (AuthType)(retrievedConnectorResult.Entities[j].Attributes.Contains("lorleza_authtype") && retrievedConnectorResult.Entities[j].Attributes["lorleza_authtype"] != null ? ((OptionSetValue)retrievedConnectorResult.Entities[j].Attributes["lorleza_authtype"]).Value : 0);
                        // GetAttributeValue returns null for a column that is absent from the row.
                        conn.id = retrievedConnectorResult.Entities[j].GetAttributeValue<string>("lorleza_id");
                        conn.secret = retrievedConnectorResult.Entities[j].GetAttributeValue<string>("lorleza_passwordsecret");
                        conn.connector_id = retrievedConnectorResult.Entities[j].Id.ToString();
                        if (conn.auth_type_value == AuthType.App)
                        {
                            // For App connectors, the id of the lorleza_authenticatedby lookup is
                            // stored as a string. A null or missing lookup stores null.
                            conn.authenticatedby = retrievedConnectorResult.Entities[j].Attributes.Contains("lorleza_authenticatedby") && retrievedConnectorResult.Entities[j].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)retrievedConnectorResult.Entities[j].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                        }
                        // The row's Guid is passed separately so that WorkOnUser can re-read the
                        // full connector, including the stored group id and name, which this query
                        // does not select.
                        WorkOnUser(conn, retrievedConnectorResult.Entities[j].Id, userId, config, ref traceLog);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Every helper uses this same three-branch pattern. Each branch traces the exit
                // and rethrows with the same message selection, so the split by exception type
                // does not change behaviour.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// Fills conn from a connector row and builds an SPService from the SharePoint id, the
        /// secret and the site URL. conn is a reference passed in, so the caller sees the updated
        /// fields. The aq.absoluteurl alias and lorleza_accesstoken are read through the indexer
        /// without a Contains check, so the row must carry both keys.
        /// </summary>
        protected SPService InitializeSPServiceObject(Connector conn, Entity connector, PluginConfig config, ref StringBuilder traceLog)
        {
            var methodName = "InitializeSPServiceObject";
            string SPId = string.Empty;
            string Pwd = string.Empty;
            string SPSiteUrl = string.Empty;
            AliasedValue objSPUrlMapping;
            SPService spService = null;
            try
            {
                SPId = connector.Attributes.Contains("lorleza_id") && connector.Attributes["lorleza_id"] != null ? (string)connector.Attributes["lorleza_id"] : null;
                Utility.SetTrace(string.Format("Inside {0}: SharePoint ID {1}", methodName, SPId), config, ref traceLog);
                Pwd = connector.Attributes.Contains("lorleza_passwordsecret") && connector.Attributes["lorleza_passwordsecret"] != null ? (string)connector.Attributes["lorleza_passwordsecret"] : null;
                Utility.SetTrace(string.Format("Inside {0}: password retrieved", methodName), config, ref traceLog);
                objSPUrlMapping = connector.Attributes["aq.absoluteurl"] != null ? (AliasedValue)connector.Attributes["aq.absoluteurl"] : null;
                SPSiteUrl = Convert.ToString(objSPUrlMapping.Value);
                Utility.SetTrace(string.Format("Inside {0}: SharePoint site Url : {1}", methodName, SPSiteUrl), config, ref traceLog);
                conn.absolute_url = SPSiteUrl;
                conn.auth_type_value = (AuthType)(connector.Attributes.Contains("lorleza_authtype") && connector.Attributes["lorleza_authtype"] != null ? ((OptionSetValue)connector.Attributes["lorleza_authtype"]).Value : 0);
                conn.id= SPId;
                conn.secret= Pwd;
                conn.token = connector.Attributes["lorleza_accesstoken"] != null ? (string)connector.Attributes["lorleza_accesstoken"] : null;

                // Only the id, the secret and the URL go to SPService. The access token and the
                // auth type stay on conn.
                spService = new SPService(SPId, Pwd, SPSiteUrl);
            
            Utility.SetTrace(string.Format("Inside {0} SpService object has been Initialized", methodName), config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
            // This line is reached only when no exception was thrown, so the value returned is the
            // service built above.
            return spService;
        }

        /// <summary>
        /// Loads connector rows whose statuscode equals the fixed value in the filter and that have
        /// a linked sharepointsite. Returns null instead of an empty collection when none match.
        /// </summary>
        EntityCollection RetrieveConnectorRecord(PluginConfig config, ref StringBuilder traceLog)
        {
            var methodName = "RetrieveConnectorRecord : ";
            EntityCollection retrievedConnectorResult = null;
            string strFetchValue = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // distinct='true' removes duplicate rows. The createdon-descending order decides
                // the order in which the caller processes connectors. The inner link-entity drops
                // connectors without a site, and its columns come back prefixed with the alias, as
                // in aq.absoluteurl.
                strFetchValue = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='lorleza_sharepointsite' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='lorleza_authenticatedby' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and' >
                                <condition attribute='statuscode' operator='eq' value='966620000' />
                                </filter>
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='aq' >
                                <attribute name = 'absoluteurl' /> 
                                <attribute name='sharepointsiteid' />
                            </link-entity>
                              </entity>
                            </fetch>";

                Utility.SetTrace(string.Format("Retrieve Entity config records Fetch XML {0}", strFetchValue), config, ref traceLog);

                retrievedConnectorResult = config.Service.RetrieveMultiple(new FetchExpression(strFetchValue));

                if (retrievedConnectorResult.Entities.Count == 0)
                {
                    // The empty case is traced before returning null so that the log explains why
                    // no connector was processed.
                    Utility.SetTrace(string.Format("Inside {0} connector collection is 0", methodName), config, ref traceLog);
                    return null;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            return retrievedConnectorResult;

        }

        /// <summary>
        /// Sets userId to the Target entity's Id for a create message, with the message name
        /// compared case-insensitively through ToLower. For other messages, a missing Target or a
        /// Target that is not an Entity, userId keeps the value it came in with.
        /// </summary>
        public void GetInputParameterValue(ref Guid userId, ref StringBuilder traceLog, PluginConfig config)
        {
            var methodName = "GetInputParameterValue";
            Entity iEntity = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                if (config.PluginContext.MessageName.ToLower() == "create")
                {
                    // The is-check guards the cast below. A Target of any other type, such as an
                    // EntityReference, fails it and ends the method quietly.
                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Utility.SetTrace(string.Format("{0} No Target exists", methodName), config, ref traceLog);
                        return;
                    }

                    iEntity = (Entity)config.PluginContext.InputParameters["Target"];
                    if (iEntity != null)
                    {
                        // This Id becomes the systemuserid value in WorkOnUser's user query.
                        userId = iEntity.Id;
                    }
                }


            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

        }

        /// <summary>
        /// Handles one connector: it looks up the created user, makes sure the connector has a
        /// SharePoint group, adds the user to that group and records the SharePoint user id. The
        /// one Core instance serves both group creation and the add call. Nothing is written when
        /// the user query returns no rows or SharePoint returns an empty response.
        /// </summary>
        private void WorkOnUser(Connector connector, Guid connectorId, Guid userId, PluginConfig config, ref StringBuilder traceLog)
        {
            //Initialize the variable
            SPUser objResponse = new SPUser();
            var methodName = "WorkOnUser";
            //Initialize the local variables.
            EntityCollection retrievedConnectorResult = null;
            var core = new Core();

            {
                try
                {
                    Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                    //Fetch the values from CRM 
                    string systemUserFetch = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                                    <entity name='systemuser' >
                                                    <attribute name='systemuserid' />
                                                    <attribute name='domainname' />
                                                    <filter type='and' >
                                                    <condition attribute='accessmode' operator='eq' value='0' />
                                                    <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                                    <condition attribute='systemuserid' operator='eq' value='{userId}'/>
                                                    <condition attribute='isdisabled' operator='eq' value='0' />
                                                    </filter>
                                                    </entity>
                                                    </fetch>";

                    // The filter keeps only enabled users (isdisabled 0) that have an
                    // azureactivedirectoryobjectid and the stated accessmode value. It matches on
                    // the primary key, so the result holds at most one row and the loop below runs
                    // zero or one time.
                    var userColl = config.Service.RetrieveMultiple(new FetchExpression(systemUserFetch));

                    if (userColl.Entities.Count > 0)
                    {
                        Utility.SetTrace(string.Format("Got user collection - Count {0}", userColl.Entities.Count), config, ref traceLog);
                        for (var i = 0; i < userColl.Entities.Count; i++)
                        {
                            #region Group
                            // The connector is re-read here to get lorleza_sharepointusergroupid
                            // and lorleza_name, which RetrieveConnectorRecord does not select. Its
                            // query matches on the connector's primary key, so Entities[0] is the
                            // single row for that id.
                            retrievedConnectorResult = RetrieveConnector(connectorId, ref traceLog, config);

                            // An absent domainname becomes an empty string and is still sent to
                            // SharePoint as the user's email.
                            string domainName = userColl.Entities[i].Contains("domainname") ? Convert.ToString(userColl.Entities[i].Attributes["domainname"]) : string.Empty;
                            Utility.SetTrace(string.Format("domainname {0}.", domainName), config, ref traceLog);
                            // An absent group id yields an empty string, which leads to group
                            // creation below.
                            string groupId = retrievedConnectorResult.Entities[0].Contains("lorleza_sharepointusergroupid") ? retrievedConnectorResult.Entities[0].Attributes["lorleza_sharepointusergroupid"].ToString() : string.Empty;
                            // Despite its name, emailId holds the connector's lorleza_name. It
                            // becomes the lorleza_name of the connection detail record.
                            var emailId = retrievedConnectorResult.Entities[0].Contains("lorleza_name") ? retrievedConnectorResult.Entities[0].Attributes["lorleza_name"].ToString() : string.Empty;

                            // A connector with no stored group gets one created here, and its id
                            // is saved. Later runs read that id and skip this branch. Example:
                            // connector X has an empty group id, CreateGroup returns 12, and "12"
                            // is written to X; the next user's run reads "12" and goes straight to
                            // AddUserToGroup.
                            if (string.IsNullOrEmpty(groupId))
                            {
                                //Group creation
                                 groupId = Convert.ToString(core.CreateGroup(connector, "lorleza_authenticated_user_group", "This lorleza_authenticated_user_group Group is created for Internal purpose regarding SharePoint Security Sync.DO NOT MODIFY OR DELETE!", config, ref traceLog));

                                //Update connector record with group id
                                UpdateConnectorWithGroupId(connectorId, groupId, config, ref traceLog);
                            }

                            // AddUserToGroup takes a list, which here holds one entry for this
                            // user.
                            List<UserList> UserList = new List<UserList>();
                            UserList objUsrList = new UserList();

                            objUsrList.UserEmail = domainName;
                            UserList.Add(objUsrList);

                            Utility.SetTrace(string.Format("groupId {0}", groupId), config, ref traceLog);
                            // groupId is parsed with Convert.ToInt32, so the value stored on the
                            // connector must be a decimal integer string.
                            var response = core.AddUserToGroup(connector, Convert.ToInt32(groupId), UserList, config, ref traceLog);
                            Utility.SetTrace(string.Format("response {0}.", response), config, ref traceLog);
                            Utility.SetTrace(string.Format("response Length {0}.", response.Length), config, ref traceLog);
                            // An empty response skips deserialization, and no connection detail
                            // record is written for this connector.
                            if (response.Length > 0)
                            {
                                // The JSON response is read as an SPUser, and d.Id is the
                                // SharePoint user id that gets stored.
                                objResponse = response.Deserialize<SPUser>();

                                //Crmrecordwithsps_connectiondetails
                                CreateConnectionDetailsEntityRecord(emailId, objResponse.d.Id, userId, connectorId, config, ref traceLog);

                            }
                            #endregion
                        }
                    }

                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                    throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
                }
                catch (InvalidPluginExecutionException ex)
                {
                    Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                    throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
                }
                catch (Exception ex)
                {
                    Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                    throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
                }
            }
        }

        /// <summary>
        /// This method retrieves the connector record with the given id together with its SharePoint site url.
        /// </summary>
        /// <param name="connectorId">Connector record Guid</param>
        /// <param name="traceLog">Used in exception tracking.</param>
        /// <param name="config">Plugin configuration</param>
        /// <returns></returns>
        EntityCollection RetrieveConnector(Guid connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            #region Variables Declaration
            var methodName = "RetrieveConnector : ";
            EntityCollection retrievedConnectorResult = null;
            string strFetchValue = "";
            #endregion

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                /// Fetch the connector record
                strFetchValue = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='lorleza_connector' >
                                    <attribute name='statuscode' />
                                    <attribute name='lorleza_name' />
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_sharepointsite' />
                                    <attribute name='lorleza_id' />
                                    <attribute name='lorleza_passwordsecret' />
                                    <attribute name='lorleza_storagename' />
                                    <attribute name='lorleza_authenticatedby' />
                                    <attribute name='lorleza_authtype' />
                                    <attribute name='statecode' />
                                    <attribute name='lorleza_sharepointusergroupid' />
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

                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", strFetchValue), config, ref traceLog);
                // The filter is on the primary key lorleza_connectorid, so at most one row comes
                // back and the createdon order has nothing to sort.
                retrievedConnectorResult = config.Service.RetrieveMultiple(new FetchExpression(strFetchValue));

                // An unmatched id returns null, not an empty collection.
                if (retrievedConnectorResult.Entities.Count == 0)
                    return null;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            return retrievedConnectorResult;
        }

        /// <summary>
        /// Writes only lorleza_sharepointusergroupid on the connector. The Entity holds just the id
        /// and that one column, so Update leaves the connector's other columns as they are.
        /// </summary>
        private void UpdateConnectorWithGroupId(Guid connectorId, string groupId, PluginConfig config, ref StringBuilder traceLog)
        {
            var methodName = "UpdateConnectorWithGroupId";
            Entity spConnector = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);
                // This line and the success line below append straight to traceLog rather than
                // going through Utility.SetTrace.
                traceLog.AppendLine(string.Format("connectorId {0} and groupId {1}.", connectorId, groupId));

                spConnector = new Entity("lorleza_connector");
                spConnector.Id = connectorId;
                spConnector["lorleza_sharepointusergroupid"] = groupId;
                config.Service.Update(spConnector);

                traceLog.AppendLine("Connector record is updated.");
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// This method creates a SharePoint user record holding the CRM user, the connector and the assigned SharePoint userId
        /// </summary>
        /// <param name="userId">Sharepoint userId</param>
        /// <param name="userRecordId">User record Guid</param>
        /// <param name="connectorId">Connector record Guid</param>
        /// <param name="config">Auth instance</param>
        /// <param name="traceLog">tracelog</param>
        private void CreateSharePointUserEntityRecord(string userId, Guid userRecordId, Guid connectorId, PluginConfig config, ref StringBuilder traceLog)
        {
            var methodName = "CreateSharePointUserEntityRecord";
            Entity spUserEntityRecord = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                //Create an entity to store the values for connection details
                spUserEntityRecord = new Entity("lorleza_sss_sharepointuserid");
                // The SharePoint id arrives as a string and is stored as text in
                // lorleza_sharepointuserid.
                spUserEntityRecord["lorleza_sharepointuserid"] = Convert.ToString(userId);
                spUserEntityRecord["lorleza_user"] = new EntityReference("systemuser", userRecordId);
                spUserEntityRecord["lorleza_connector"] = new EntityReference("lorleza_connector", connectorId);


                // Each call creates one new row. No lookup for an existing row with the same user
                // and connector is made first.
                config.Service.Create(spUserEntityRecord);
                traceLog.AppendLine("SharePoint User Entity record is created.");
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
        }


        /// <summary>
        /// Creates one lorleza_connectiondetail row linking the CRM user and the connector to the
        /// SharePoint user id. connectorName fills lorleza_name; when called from WorkOnUser it
        /// holds the connector's own lorleza_name. No existing row is looked up, so each successful
        /// add creates a new row.
        /// </summary>
        private void CreateConnectionDetailsEntityRecord(string connectorName, string userId, Guid userRecordId, Guid connectorId, PluginConfig config, ref StringBuilder traceLog)
        {
            var methodName = "CreateConnectionDetailsEntityRecord";
            Entity CRMUserRecordWithNewUserId = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                //Create an entity to store the values for connection details
                CRMUserRecordWithNewUserId = new Entity("lorleza_connectiondetail");
                CRMUserRecordWithNewUserId["lorleza_name"] = connectorName;
                CRMUserRecordWithNewUserId["lorleza_sharepointuserid"] = Convert.ToString(userId);
                CRMUserRecordWithNewUserId["lorleza_user"] = new EntityReference("systemuser", userRecordId);
                // Both lookups are built from Guids supplied by the caller: the systemuser id from
                // the Target and the connector id from the connector query row.
                CRMUserRecordWithNewUserId["lorleza_connector"] = new EntityReference("lorleza_connector", connectorId);

                config.Service.Create(CRMUserRecordWithNewUserId);
                // The success message is written both through SetTrace and directly into traceLog.
                Utility.SetTrace("Connection Details  Entity record is created.", config, ref traceLog);
                traceLog.AppendLine("Connection Details  Entity record is created.");
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message);
            }
        }
    }
}
