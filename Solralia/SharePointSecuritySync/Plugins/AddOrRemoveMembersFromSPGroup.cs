/*
 * Runs as a Dataverse plugin that makes a SharePoint group's members match the user list stored on
 * an updated group record. Execute goes on only when Utility.checkedLoggedInUserRole returns at
 * least one record and the license check passes. InitiateProcess then skips contexts that name no
 * record and hands off to AddOrRemoveMembers. That method reads the group id, user JSON and entity
 * configuration from the Target or post-image, loads the newest matching connector with its site
 * URL and fetches the current members. It then removes members missing from the list and adds
 * listed users missing from the group. One StringBuilder trace log is passed by reference through
 * every call, and on failure its text is written to the error log.
 */
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Adds or removes members of a SharePoint group based on the user list of the updated group record.
    /// </summary>
    public class AddOrRemoveMembersFromSPGroup : IPlugin
    {
        /// <summary>
        /// Entry point for plugin execution.
        /// </summary>
        /// <param name="serviceProvider">Is containing e.IServicesProvider</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            // A prefix for trace and error-log entries, marking which method wrote them.
            string className = "Execute : ";

            PluginConfig config = null;
            // A shared trace buffer that every helper appends to by reference; its whole text goes
            // into the error log if anything fails.
            StringBuilder traceLog = new StringBuilder();

            EntityCollection enabledEntity = null;

            try
            {
                // PluginConfig wraps the service provider; every method below uses its
                // PluginContext and Service.
                config = new PluginConfig(serviceProvider);

                Utility.SetTrace(string.Format("Inside  {0}", className), config, ref traceLog);

                // Work goes on only when this returns a non-null collection with at least one
                // entity; otherwise Execute ends with nothing changed.
                enabledEntity = Utility.checkedLoggedInUserRole(config, ref traceLog);

                if (enabledEntity != null && enabledEntity.Entities.Count > 0)
                {
                    // The license is validated before any SharePoint call. A failure here is
                    // caught below and logged, so the sync is skipped.
                    Utility.ValidateLicense(config);

                    InitiateProcess(ref traceLog, config);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // These handlers log at level 2 with the gathered trace and do not rethrow.
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                // Uses the inner exception's message when there is one. The inner methods rethrow
                // without an inner exception, so their message arrives here unchanged.
                string err = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(className, err, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Handled like the fault case above: each failure ends in one error-log entry
                // built from the trace so far.
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                string err = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(className, err, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                string err = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(className, err, 2, traceLog.ToString(), config);
            }
        }

        #region Method to InitiateProcess

        /// <summary>
        /// This method initiates the security process of add/remove users from group.
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            string className = "InitiateProcess : ";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", className), config, ref traceLog);

                // Logs the message name, record id, entity name and depth before any check, so the
                // trace shows the context even when the method returns early.
                Utility.SetTrace(string.Format("{0} Message Name : ", className) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", className) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", className) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", className) + config.PluginContext.Depth, config, ref traceLog);

                // Guid.Empty means the context names no record, so there is nothing to sync.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    Utility.SetTrace(string.Format("No Record Exists"), config, ref traceLog);
                    return;
                }

                AddOrRemoveMembers(ref traceLog, config);

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                // Wraps the failure in a new InvalidPluginExecutionException that holds only the
                // message text; the original type, stack and inner exception are not kept, and
                // Execute logs the text.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion

        #region AddOrRemoveMembers

        /// <summary>
        /// This method adds users to and removes users from the SharePoint group.
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void AddOrRemoveMembers(ref StringBuilder traceLog, PluginConfig config)
        {
            string className = "AddOrRemoveMembers";

            string groupId = string.Empty;
            string userJson = string.Empty;
            // The wanted membership, parsed from the record's JSON. Each entry gives UserEmail,
            // used to add users and to test removals, and Id, used to test additions.
            List<UserDataCollection> users;

            string siteUrl = string.Empty;
            UsersCollection grpUserCollection = null;
            EntityReference entityConfiguration = null;
            // Connection settings taken from the connector record and passed to every Core call
            // below.
            Connector cn = new Connector();
            Core c = new Core();
            AliasedValue aliSiteUrl = null;
            EntityCollection ec = null;
            string sharePointId = string.Empty;
            string password = string.Empty;
            // Mismatch counters for the remove and add passes; both branches reset them to 0 after
            // each outer step, so every member or user is counted from zero.
            int removeUserCounter = 0;
            int AddUserCounter = 0;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", className), config, ref traceLog);

                // Fills the three values by reference. If the message is not an update, or the
                // post-image or Target is missing, entityConfiguration stays null and nothing
                // below runs.
                GetInputParameterValue(ref groupId, ref userJson, ref entityConfiguration, ref traceLog, config);

                if (entityConfiguration != null)
                {
                    // Returns null rather than an empty collection when no connector matches.
                    ec = RetrieveConnectorRecord(entityConfiguration, ref traceLog, config);

                    if (ec != null && ec.Entities.Count > 0)
                    {

                        // Only the first row is used; the query sorts connectors by createdon
                        // descending, so this is the newest one. A missing or null attribute gives
                        // null.
                        sharePointId = ec.Entities[0].Attributes.Contains("lorleza_id") && ec.Entities[0].Attributes["lorleza_id"] != null ? (string)ec.Entities[0].Attributes["lorleza_id"] : null;

                        Utility.SetTrace(string.Format("Inside {0}: SharePoint ID {1}", className, sharePointId), config, ref traceLog);
                        password = ec.Entities[0].Attributes.Contains("lorleza_passwordsecret") && ec.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)ec.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                        // Only the fact that the secret was read is traced, not its value.
                        Utility.SetTrace(string.Format("Inside {0}: password retrieved", className), config, ref traceLog);
                        // aq.absoluteurl comes from the sharepointsite link-entity aliased aq in
                        // the fetch, so it arrives as an AliasedValue whose Value is the site URL.
                        aliSiteUrl = ec.Entities[0].Attributes["aq.absoluteurl"] != null ? (AliasedValue)ec.Entities[0].Attributes["aq.absoluteurl"] : null;
                        siteUrl = (string)aliSiteUrl.Value;
                        Utility.SetTrace(string.Format("Inside {0}: SharePoint site Url : {1}", className, siteUrl), config, ref traceLog);
                        cn.absolute_url = siteUrl;
                        // An unset auth type falls back to option value 0 before the cast to
                        // AuthType.
                        cn.auth_type_value = (AuthType)(ec.Entities[0].Attributes.Contains("lorleza_authtype") && ec.Entities[0].Attributes["lorleza_authtype"] != null ? ((OptionSetValue)ec.Entities[0].Attributes["lorleza_authtype"]).Value : 0);
                        cn.id = sharePointId;
                        cn.secret = password;
                        cn.connector_id = ec.Entities[0].Id.ToString();
                        // Keeps only the Guid of the authenticatedby lookup as a string, or null
                        // when it is unset.
                        cn.authenticatedby = ec.Entities[0].Attributes.Contains("lorleza_authenticatedby") && ec.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)ec.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                        // Parses the stored JSON into the wanted member list that drives both
                        // passes below.
                        users = userJson.Deserialize<List<UserDataCollection>>();
                        Utility.SetTrace(string.Format("Inside {0}: userDataCollection Count {1}", className, users.Count()), config, ref traceLog);
                        Utility.SetTrace(string.Format("groupId {0}", groupId), config, ref traceLog);
                        // A snapshot of the current members, read once. It is not reloaded after
                        // removals, so the add pass checks against the list as it was before any
                        // removal.
                        grpUserCollection = c.RetrieveUsersInGroup(cn, groupId, config, ref traceLog);

                        Utility.SetTrace(string.Format("Inside {0}: grpUserCollection got", className), config, ref traceLog);

                        // When no member list comes back, no changes are made.
                        if (grpUserCollection != null)
                        {

                            // For an empty group every listed user is added by email, with no
                            // comparison.
                            if (grpUserCollection.d.results.Count == 0)
                            {
                                for (int i = 0; i < users.Count; i++)
                                {
                                    Utility.SetTrace(string.Format("Inside {0}:Add user to Group", className), config, ref traceLog);
                                    c.AddUsersToGroup(cn, groupId, users[i].UserEmail, config, ref traceLog);
                                    Utility.SetTrace(string.Format("Inside {0}:Added user {1} to Group", className, users[i].UserEmail), config, ref traceLog);
                                }
                            }
                            else
                            {
                                // Remove pass: for member j, counts the listed users whose
                                // UserEmail differs from the member's UserPrincipalName. The
                                // member is removed only when every user differs. Example: users
                                // a@x and b@x, members a@x and c@x; for c@x both differ, 2 equals
                                // users.Count of 2, so c@x is removed, while a@x scores 1 and
                                // stays. With an empty user list the count 0 equals 0, so every
                                // member is removed.
                                for (int j = 0; j < grpUserCollection.d.results.Count; j++)
                                {
                                    for (int k = 0; k < users.Count; k++)
                                    {
                                        // A plain string inequality, so the match is exact and
                                        // case-sensitive.
                                        if (users[k].UserEmail != grpUserCollection.d.results[j].UserPrincipalName)
                                        {
                                            Utility.SetTrace(string.Format("Inside {0}: Remove User from Group", className), config, ref traceLog);
                                            removeUserCounter++;
                                        }
                                    }

                                    if (removeUserCounter == users.Count)
                                    {
                                        Utility.SetTrace(string.Format("Inside {0}: Remove UserofID {1} from Group", className, grpUserCollection.d.results[j].Id), config, ref traceLog);
                                        // The removal call takes the member's Id from the
                                        // retrieved list, not its email.
                                        c.RemoveUsersFromGroup(cn, groupId, grpUserCollection.d.results[j].Id, config, ref traceLog);

                                        removeUserCounter = 0;
                                    }
                                    else
                                    {
                                        removeUserCounter = 0;
                                    }
                                }
                                // Add pass: for user l, counts the members whose Id differs from
                                // the user's Id, and adds the user by email only when every member
                                // differs. Unlike the remove pass, this one matches on Id.
                                // Example: members with Ids 5 and 7, users with Ids 5 and 9; user
                                // 9 differs from both, 2 equals 2, so it is added, while user 5
                                // scores 1 and is skipped.
                                for (int l = 0; l < users.Count; l++)
                                {
                                    for (int m = 0; m < grpUserCollection.d.results.Count; m++)
                                    {
                                        if (grpUserCollection.d.results[m].Id != users[l].Id)
                                        {
                                            Utility.SetTrace(string.Format("Inside {0}: Add User from Group", className), config, ref traceLog);
                                            AddUserCounter++;
                                        }
                                    }

                                    if (AddUserCounter == grpUserCollection.d.results.Count)
                                    {
                                        Utility.SetTrace(string.Format("Inside {0}: Add UserofID {1} to Group", className, users[l].Id), config, ref traceLog);
                                        // The user is added by email even though the match above
                                        // was made on Id.
                                        c.AddUsersToGroup(cn, groupId, users[l].UserEmail, config, ref traceLog);

                                        AddUserCounter = 0;
                                    }
                                    else
                                    {
                                        AddUserCounter = 0;
                                    }
                                }

                            }

                        }
                    }

                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // The same message-only rewrap as in InitiateProcess; the text passes through
                // there unchanged to Execute's error log.
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion

        #region Method to GetInputParameterValue
        /// <summary>
        /// This method gets the input parameter values from Target and Images
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="userJson"></param>
        /// <param name="entityConfiguration"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void GetInputParameterValue(ref string groupId, ref string userJson, ref EntityReference entityConfiguration, ref StringBuilder traceLog, PluginConfig config)
        {
            string className = "GetInputParameterValue";
            Entity targetEntity = null;
            Entity postEntityImage = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", className), config, ref traceLog);

                // Only the update message is handled, compared case-insensitively; for any other
                // message the ref values stay as the caller set them.
                if (config.PluginContext.MessageName.ToLower() == "update")
                {
                    // The post-image registered as GroupPostImage supplies the attributes that
                    // this update left alone; without it the method returns and no sync happens.
                    if (!config.PluginContext.PostEntityImages.Contains("GroupPostImage") || config.PluginContext.PostEntityImages["GroupPostImage"] == null)
                    {
                        Utility.SetTrace(string.Format("{0} No PostImage exists", className), config, ref traceLog);
                            return;
                    }

                    // Target must be an Entity; if it is absent or of another type, the method
                    // returns with the values unchanged.
                    if (!(config.PluginContext.InputParameters.Contains("Target")) || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        Utility.SetTrace(string.Format("{0} No Target exists", className), config, ref traceLog);
                        return;
                    }

                    // Each value below comes from Target when Target lists the attribute, since
                    // that holds this update's change; otherwise it comes from the post-image, and
                    // otherwise it is empty or null. An attribute present in Target with a null
                    // value gives null without falling back to the post-image.
                    targetEntity = (Entity)config.PluginContext.InputParameters["Target"];
                    postEntityImage = config.PluginContext.PostEntityImages["GroupPostImage"];

                    //Get GroupId
                    groupId = targetEntity.Attributes.Contains("lorleza_groupid") ? targetEntity.GetAttributeValue<string>("lorleza_groupid") :
                        (postEntityImage.Attributes.Contains("lorleza_groupid") ? postEntityImage.GetAttributeValue<string>("lorleza_groupid") : string.Empty);
                    Utility.SetTrace(string.Format("Inside {0}: GroupId : {1}", className, groupId), config, ref traceLog);

                    //Get User JSON
                    userJson = targetEntity.Attributes.Contains("lorleza_user") ? targetEntity.GetAttributeValue<string>("lorleza_user") :
                        (postEntityImage.Attributes.Contains("lorleza_user") ? postEntityImage.GetAttributeValue<string>("lorleza_user") : string.Empty);
                    Utility.SetTrace(string.Format("Inside {0}: UserJSON : {1}", className, userJson), config, ref traceLog);

                    // Get EntityConfiguration
                    entityConfiguration = targetEntity.Attributes.Contains("lorleza_entityconfiguration") ? targetEntity.GetAttributeValue<EntityReference>("lorleza_entityconfiguration") :
                        (postEntityImage.Attributes.Contains("lorleza_entityconfiguration") ? postEntityImage.GetAttributeValue<EntityReference>("lorleza_entityconfiguration") : null);
                    // Logs the configuration id, or an empty string when none was found.
                    Utility.SetTrace(string.Format("Inside {0}: Entity Configuration : {1}", className, entityConfiguration != null ? entityConfiguration.Id.ToString() : string.Empty), config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion

        #region Method to RetrieveConnectorRecord
        /// <summary>
        /// Method returns the SharePoint connector record.
        /// </summary>
        /// <param name="entityConfiguration"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveConnectorRecord(EntityReference entityConfiguration, ref StringBuilder traceLog, PluginConfig config)
        {

            string className = "RetrieveConnectorRecord : ";

            EntityCollection enColl = null;
            string fetchXmlConfiguration = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", className), config, ref traceLog);

                // Fetches lorleza_connector rows inner-joined to the given entity configuration,
                // only while that configuration's statecode is 0, and to their sharepointsite,
                // whose absoluteurl is returned under alias aq. The inner joins drop connectors
                // that lack either link. The createdon descending order puts the newest first, and
                // distinct removes duplicate rows from the joins.
                fetchXmlConfiguration = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_filesize' />
                                <attribute name='lorleza_connectortype' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='statuscode' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='lorleza_sharepointsite' />
                                <attribute name='lorleza_authenticatedby' />
                                <attribute name='lorleza_connectorid' />
                                <order attribute='createdon' descending='true' />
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
                            </fetch>", entityConfiguration.Id);
                Utility.SetTrace(string.Format("Retrieve Enabled entity records Fetch XML {0}", fetchXmlConfiguration), config, ref traceLog);
                // Runs through the plugin's organization service; any fault is rewrapped by the
                // handlers below.
                enColl = config.Service.RetrieveMultiple(new FetchExpression(fetchXmlConfiguration));
                // An empty result becomes null, which the caller treats the same as finding no
                // connector.
                if (enColl.Entities.Count == 0)
                {
                    return null;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return enColl;
        }

        #endregion
    }
}
