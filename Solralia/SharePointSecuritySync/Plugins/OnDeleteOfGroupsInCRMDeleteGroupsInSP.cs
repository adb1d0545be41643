/*
 * Removes a SharePoint group through Core when a CRM record holding that group's id is deleted,
 * unless another connector still uses the site. Execute runs the work only when the calling user
 * has at least one role. InitiateProcess then traces the context and calls OnDeleteOfGroup.
 * OnDeleteOfGroup reads the group id and entity configuration from the pre-image, loads that
 * configuration joined to its connector and SharePoint site, and uses Core and RetrieveConnectors
 * to decide whether to delete and at which site URL. One StringBuilder trace log is passed by
 * reference through every call, and every inner method rethrows failures as
 * InvalidPluginExecutionException for Execute to record.
 */
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Security;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Plugin class with no fields, so all state lives in locals that are passed between the
    /// methods as arguments or ref parameters.
    /// </summary>
    public class OnDeleteOfGroupsInCRMDeleteGroupsInSP : IPlugin
    {
        /// <summary>
        /// Builds the config, checks the calling user's roles, and runs the delete logic only when
        /// checkedLoggedInUserRole returns at least one role. No exception leaves this method, so a
        /// failure is written to the error log instead of being raised back to the platform.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            string MethodName = "Execute : ";
            // Declared outside the try so every catch block can pass it to SetTrace and
            // CreateErrorLog; it is still null there if the PluginConfig constructor itself
            // throws.
            PluginConfig config = null;
            // This single trace buffer is shared by reference with every helper, so the error log
            // receives the whole path taken up to the failure.
            StringBuilder traceLog = new StringBuilder();
            EntityCollection loggedInUserRoles = null;
            try
            {
                config = new PluginConfig(serviceProvider);
                Utility.SetTrace(string.Format("Inside  {0}", MethodName), config, ref traceLog);

                loggedInUserRoles = Utility.checkedLoggedInUserRole(config, ref traceLog);

                // A null or empty role collection skips the work: no group is touched and nothing
                // is logged as an error.
                if (loggedInUserRoles != null && loggedInUserRoles.Entities.Count > 0)
                {
                    InitiateProcess(ref traceLog, config);
                }

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                // The inner message is preferred when present; exceptions rethrown by the helpers
                // below are built from a message alone with no InnerException, so for them their
                // own Message is used.
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                // All three catch blocks behave the same, so a service fault, a plugin exception
                // and any other exception all end in one error log entry carrying the trace
                // gathered so far.
                Utility.CreateErrorLog(MethodName, exceptionMessage, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                Utility.CreateErrorLog(MethodName, exceptionMessage, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                Utility.CreateErrorLog(MethodName, exceptionMessage, 2, traceLog.ToString(), config);
            }
        }

        /// <summary>
        /// Initiate the process of deleting the group
        /// </summary>
        /// <param name="traceLog">used to capture log</param>
        /// <param name="config">Plugin Config</param>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            string MethodName = "InitiateProcess";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", MethodName), config, ref traceLog);
                // The message, primary entity and Depth are traced before any work so that an
                // error log shows which step and nesting level fired; lower-casing the message
                // name here affects only the trace text.
                Utility.SetTrace(string.Format("{0} Message Name : ", MethodName) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", MethodName) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", MethodName) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", MethodName) + config.PluginContext.Depth, config, ref traceLog);
                OnDeleteOfGroup(ref traceLog, config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                // Every exception, including an InvalidPluginExecutionException coming from
                // OnDeleteOfGroup, is rethrown as a new InvalidPluginExecutionException that
                // carries only the chosen message. Execute therefore always receives one exception
                // type with a flat message, and the original stack and inner exception are not
                // passed on.
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
        }

        /// <summary>
        /// delete the group in SharePoint when no other active connector uses the site
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void OnDeleteOfGroup(ref StringBuilder traceLog, PluginConfig config)
        {
            string MethodName = "OnDeleteOfGroup";
            string groupId = string.Empty;
            EntityReference entityConfiguration = null;
            EntityCollection entityConfigurations = null;
            string Absolute_url = string.Empty;
            string authtypevalue = string.Empty;
            string connector = string.Empty;
            string secret = string.Empty;
            AliasedValue aliasedValue = null;
            // Holds the connector values read from the configuration query; its absolute_url may
            // later be replaced by the parent site URL before DeleteGroup is called.
            Connector connectorCollection = new Connector();
            Core corecode = new Core();
            EntityCollection retrieveConnectors = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", MethodName), config, ref traceLog);
                // Fills groupId and entityConfiguration from the pre-image; entityConfiguration
                // has to be non-null here because its Id is read on the next line.
                GetInputParameterValue(ref groupId, ref entityConfiguration, ref traceLog, config);
                // The helper returns null rather than an empty collection when no row matches; the
                // check below handles both.
                entityConfigurations = RetrieveEntityConfigurationRecord(entityConfiguration.Id, ref traceLog, config);
                Utility.SetTrace(string.Format("Inside {0} entityconfiguration collection count {1}", MethodName, entityConfigurations != null ? entityConfigurations.Entities.Count : 0), config, ref traceLog);
                // If the configuration has no joined connector and site row, the method returns
                // without deleting anything.
                if (entityConfigurations != null && entityConfigurations.Entities.Count != 0)
                {

                    // Joined columns come back as AliasedValue under 'alias.attribute' keys, so
                    // each value is unwrapped through .Value. The site URL and connector id are
                    // read through the indexer without a Contains check, so those keys must be
                    // present in the row.
                    connectorCollection.absolute_url = (entityConfigurations.Entities[0].Attributes["spsite.absoluteurl"]) != null ? ((AliasedValue)(entityConfigurations.Entities[0].Attributes["spsite.absoluteurl"])).Value.ToString() : null;
                    Utility.SetTrace(string.Format("Absolute Url {0}", connectorCollection.absolute_url), config, ref traceLog);
                    // A missing auth type falls back to 0 cast to AuthType; a missing id or secret
                    // falls back to an empty string, and a missing authenticated-by reference
                    // falls back to null.
                    connectorCollection.auth_type_value = (AuthType)(entityConfigurations.Entities[0].Attributes.Contains("connector.lorleza_authtype") ? ((OptionSetValue)((AliasedValue)(entityConfigurations.Entities[0].Attributes["connector.lorleza_authtype"])).Value).Value : 0);
                    Utility.SetTrace(string.Format("AuthType {0}", connectorCollection.auth_type_value), config, ref traceLog);
                    connectorCollection.id = entityConfigurations.Entities[0].Attributes.Contains("connector.lorleza_id") ? ((AliasedValue)(entityConfigurations.Entities[0].Attributes["connector.lorleza_id"])).Value.ToString() : string.Empty;
                    Utility.SetTrace(string.Format("Connector {0}", connectorCollection.id), config, ref traceLog);
                    connectorCollection.secret = entityConfigurations.Entities[0].Attributes.Contains("connector.lorleza_passwordsecret") ? ((AliasedValue)(entityConfigurations.Entities[0].Attributes["connector.lorleza_passwordsecret"])).Value.ToString() : string.Empty;
                    // Only whether a secret was found is traced, so the secret value itself never
                    // enters the trace log.
                    Utility.SetTrace(string.Format("Secret retrieved {0}", !string.IsNullOrEmpty(connectorCollection.secret)), config, ref traceLog);
                    connectorCollection.authenticatedby = entityConfigurations.Entities[0].Attributes.Contains("connector.lorleza_authenticatedby") ? ((EntityReference)((AliasedValue)(entityConfigurations.Entities[0].Attributes["connector.lorleza_authenticatedby"])).Value).Id.ToString() : null;
                    connectorCollection.connector_id = (entityConfigurations.Entities[0].Attributes["connector.lorleza_connectorid"]) != null ? ((AliasedValue)(entityConfigurations.Entities[0].Attributes["connector.lorleza_connectorid"])).Value.ToString() : string.Empty;

                    // An empty result from GetParentSite takes the first branch, which checks
                    // child sites of this URL. A non-empty result is a path that the else branch
                    // locates inside absolute_url to build the parent site URL.
                    string parentWeb = corecode.GetParentSite(connectorCollection, config, ref traceLog);
                    if (string.IsNullOrEmpty(parentWeb))
                    {
                        SubsiteColl subsiteColl = corecode.GetAllChildSitesFromParentSite(connectorCollection, config, ref traceLog);
                        // If child sites exist, the group is deleted only when RetrieveConnectors
                        // finds no connector in the filtered status linked to any of those child
                        // URLs; if there are none, it is deleted at once.
                        if (subsiteColl.d.results.Count > 0)
                        {
                            retrieveConnectors = RetrieveConnectors(connectorCollection.absolute_url, ref traceLog, config, subsiteColl);
                            if (retrieveConnectors.Entities.Count == 0)
                            {
                                corecode.DeleteGroup(connectorCollection, groupId, config, ref traceLog);
                            }
                        }
                        else
                        {
                            corecode.DeleteGroup(connectorCollection, groupId, config, ref traceLog);
                        }
                        Utility.SetTrace(string.Format("Inside {0} Group has been deleted.", MethodName), config, ref traceLog);
                    }
                    else
                    {
                        if (parentWeb == "/")
                        {
                            parentWeb = connectorCollection.absolute_url.Split(Convert.ToChar(parentWeb))[0].ToString() + "/" + parentWeb + connectorCollection.absolute_url.Split(Convert.ToChar(parentWeb))[2].ToString();
                        }
                        else
                        {
                            parentWeb = connectorCollection.absolute_url.Split(new[] { parentWeb }, StringSplitOptions.None)[0].ToString() + parentWeb;

                        }
                        // Passing null instead of a child-site list makes RetrieveConnectors match
                        // this parent URL exactly.
                        retrieveConnectors = RetrieveConnectors(parentWeb, ref traceLog, config, null);
                        if (retrieveConnectors.Entities.Count == 0)
                        {
                            // The URL is replaced before DeleteGroup so the group is removed at
                            // the parent site rather than at the connector's own site.
                            connectorCollection.absolute_url = parentWeb;
                            corecode.DeleteGroup(connectorCollection, groupId, config, ref traceLog);
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
        }

        /// <summary>
        /// retrieve active connectors of the SharePoint site or its subsites
        /// </summary>
        /// <param name="sharepointSite"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <param name="subsiteColl"></param>
        internal EntityCollection RetrieveConnectors(string sharepointSite, ref StringBuilder traceLog, PluginConfig config, SubsiteColl subsiteColl)
        {
            string MethodName = "RetrieveConnectors : ";
            EntityCollection connectorsResult = null;
            string fetchXml = string.Empty;
            string filtercondition = "";
            string subsitecondition = "";
            string subsitecondition1 = "";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", MethodName), config, ref traceLog);
                // With a child-site list, each child's server-relative URL is prefixed with the
                // scheme and host of sharepointSite; without a list, sharepointSite itself is
                // matched.
                if (subsiteColl != null)
                {
                    if (subsiteColl.d.results.Count == 1)
                    {
                        subsitecondition = string.Format("<condition attribute='absoluteurl' operator='eq' value='{0}{1}'/>", SecurityElement.Escape(new Uri(sharepointSite).GetLeftPart(UriPartial.Authority)), SecurityElement.Escape(subsiteColl.d.results[0].ServerRelativeUrl));
                    }
                    else
                    {
                        // Two or more children become one value element each inside an in
                        // condition; the caller passes a list only when it has at least one
                        // result.
                        for (int i = 0; i < subsiteColl.d.results.Count; i++)
                        {
                            subsitecondition1 += string.Format("<value>{0}{1}</value>", SecurityElement.Escape(new Uri(sharepointSite).GetLeftPart(UriPartial.Authority)), SecurityElement.Escape(subsiteColl.d.results[i].ServerRelativeUrl));
                        }
                        subsitecondition = string.Format(@"<condition attribute='absoluteurl' operator='in'>
                            {0}
                            </condition>", subsitecondition1);
                    }
                }
                else
                {

                    subsitecondition = "<condition attribute='absoluteurl' operator='eq' value='" + SecurityElement.Escape(sharepointSite) + "' />";
                }
                // Asks for connectors with the fixed statuscode value, inner-joined to
                // sharepointsite so that only connectors whose linked site URL meets the condition
                // are returned. distinct avoids duplicate connector rows, and callers only test
                // whether the count is zero.
                filtercondition = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                <condition attribute='statuscode' operator='eq' value='966620000' />
                                </filter>
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='sharepoint' >
                                <attribute name = 'absoluteurl' /> 
                                <attribute name='sharepointsiteid' />
                                <filter type='and'>
                                {0}
                                </filter>
                            </link-entity>
                              </entity>
                            </fetch>", subsitecondition);



                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", filtercondition), config, ref traceLog);
                // Because the caller only checks for zero rows, the single page that
                // RetrieveMultiple returns is enough.
                connectorsResult = config.Service.RetrieveMultiple(new FetchExpression(filtercondition));
                Utility.SetTrace(string.Format("Retrieve Connectors Count  {0}", connectorsResult.Entities.Count), config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            // Returns the collection as RetrieveMultiple produced it; every error leaves through
            // the catch blocks as InvalidPluginExecutionException.
            return connectorsResult;
        }

        /// <summary>
        /// get inputparameters value
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="entityConfiguration"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void GetInputParameterValue(ref string groupId, ref EntityReference entityConfiguration, ref StringBuilder traceLog, PluginConfig config)
        {
            string MethodName = "GetInputParameterValue";
            Entity target = null;
            Entity preImage = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", MethodName), config, ref traceLog);

                // Only the Delete message, compared case-insensitively through ToLower, sets the
                // outputs; for any other message groupId and entityConfiguration keep the values
                // the caller passed in.
                if (config.PluginContext.MessageName.ToLower() == "delete")
                {
                    if (config.PluginContext.InputParameters.Contains("Target") && config.PluginContext.InputParameters["Target"] is Entity)
                    {
                        target = (Entity)config.PluginContext.InputParameters["Target"];
                        Utility.SetTrace("Got Target", config, ref traceLog);
                    }
                    // The step needs a pre-image registered as GroupPreImage that holds
                    // lorleza_groupid and lorleza_entityconfiguration. preImage is read
                    // unconditionally below, so without that image the attribute reads fail and
                    // the error surfaces as InvalidPluginExecutionException.
                    if (config.PluginContext.PreEntityImages != null && config.PluginContext.PreEntityImages.Contains("GroupPreImage"))
                    {
                        preImage = config.PluginContext.PreEntityImages["GroupPreImage"];
                        Utility.SetTrace("Got PreImage", config, ref traceLog);
                    }
                    // A missing group id becomes an empty string, and OnDeleteOfGroup still passes
                    // it on to DeleteGroup.
                    groupId = preImage.Attributes.Contains("lorleza_groupid") ? preImage.GetAttributeValue<string>("lorleza_groupid") : string.Empty;
                    Utility.SetTrace(string.Format("Inside {0}: GroupId : {1}", MethodName, groupId), config, ref traceLog);
                    entityConfiguration = preImage.Attributes.Contains("lorleza_entityconfiguration") ? preImage.GetAttributeValue<EntityReference>("lorleza_entityconfiguration") : null;
                    // entityConfiguration.Id is read here, so a pre-image without
                    // lorleza_entityconfiguration stops the run at this line, before any query is
                    // made.
                    Utility.SetTrace(string.Format("Inside {0}: EntityConfiguration : {1}", MethodName, entityConfiguration.Id), config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
        }

        /// <summary>
        /// retrieve the entity configuration record with its connector and SharePoint site
        /// </summary>
        /// <param name="entityConfigId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveEntityConfigurationRecord(Guid entityConfigId, ref StringBuilder traceLog, PluginConfig config)
        {
            string MethodName = "RetrieveConnectorRecords : ";
            EntityCollection connectorsResult = null;
            string fetchXml = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", MethodName), config, ref traceLog);
                // Looks up the one configuration by id and inner-joins its connector (alias
                // connector) and that connector's SharePoint site (alias spsite). These aliases
                // produce the 'connector.' and 'spsite.' key prefixes that OnDeleteOfGroup reads.
                // Because both joins are inner, a configuration without a connector or a site
                // returns no row. The Guid is written in its default hyphenated form.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_entityconfiguration'>
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_entityconfigurationid' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_entityconfigurationid' operator='eq'  value='{0}' />
                                </filter>
                                <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' link-type='inner' alias='connector'>
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_sharepointsite' />
                                    <attribute name='lorleza_id' />
                                    <attribute name='lorleza_storagename' />
                                    <attribute name='lorleza_passwordsecret' />
                                    <attribute name='lorleza_authtype' />
                                    <attribute name='lorleza_authenticatedby' />
                                  <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='spsite'>
                                    <attribute name = 'absoluteurl' /> 
                                    <attribute name='sharepointsiteid' />
                                  </link-entity>
                                </link-entity>
                              </entity>
                            </fetch>", entityConfigId);
                Utility.SetTrace(string.Format("Retrieve entityconfiuration records  Fetch XML {0}", fetchXml), config, ref traceLog);
                connectorsResult = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                // An empty result is turned into null, so a caller has to test for null as well as
                // for the count.
                if (connectorsResult.Entities.Count == 0) { return null; }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", MethodName), config, ref traceLog);
                var exceptionMessage = ex.InnerException == null || ex.InnerException.Message == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidPluginExecutionException(exceptionMessage);
            }
            // Reached only when at least one row came back; OnDeleteOfGroup uses the first row,
            // which the createdon ordering makes the newest.
            return connectorsResult;
        }
    }
}
