/*
 * Decides, when a permission record is deleted, whether the matching SharePoint role definition
 * should be removed too. Execute first checks the calling user's roles. InitiateProcess traces the
 * execution context, then OnDeleteOfPermission reads the permission id and connector from the
 * pre-image, loads that connector with its SharePoint site URL, and asks Core for the site's
 * parent. The role definition is deleted through Core only when no connector with the filtered
 * status is found on the related sites: the child sites when there is no parent, otherwise the
 * parent site. One StringBuilder trace log is passed by ref through every method, and inner
 * failures are rewrapped so that Execute can log them.
 */
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Plugin entry type; all work runs synchronously inside Execute and the helpers it calls, with
    /// no fields, so each invocation keeps its own state in locals.
    /// </summary>
    public class OnDeleteOfPermissionsDeletePermissionsInSP : IPlugin
    {
        /// <summary>
        /// Catches every exception and records it with Utility.CreateErrorLog instead of
        /// rethrowing, so the plugin returns normally and a failure shows up only in the error log.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Label written into trace lines and passed to CreateErrorLog as the source of the
            // error.
            string _className = "Execute : ";

            // Declared outside the try so the catch blocks can still pass it to SetTrace and
            // CreateErrorLog; it stays null if the PluginConfig constructor throws.
            PluginConfig _config = null;
            // Shared trace buffer; every helper appends to it by ref, and its full text is stored
            // with the error log when something fails.
            StringBuilder _traceLog = new StringBuilder();

            EntityCollection _checkedUserRole = null;
            try
            {
                _config = new PluginConfig(serviceProvider);
                Utility.SetTrace(string.Format("Inside  {0}", _className), _config, ref _traceLog);
                // Processing goes ahead only when this role check returns at least one record; a
                // null or empty result ends Execute quietly, with no trace of the skip.
                _checkedUserRole = Utility.checkedLoggedInUserRole(_config, ref _traceLog);
                if (_checkedUserRole != null && _checkedUserRole.Entities.Count > 0)
                {
                    InitiateProcess(ref _traceLog, _config);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), _config, ref _traceLog);

                // Prefers the inner exception's message. The inner layers already rethrow with
                // only a message, so the text that reaches this point is normally the original
                // failure's message.
                var msg = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                // The value 2 is passed through to CreateErrorLog unchanged, along with the
                // accumulated trace text.
                Utility.CreateErrorLog(_className, msg, 2, _traceLog.ToString(), _config);

            }
            catch (InvalidPluginExecutionException icx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), _config, ref _traceLog);

                var msg = (icx.InnerException != null) && (icx.InnerException.Message != null) ? icx.InnerException.Message : icx.Message;
                Utility.CreateErrorLog(_className, msg, 2, _traceLog.ToString(), _config);
            }
            catch (Exception icx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), _config, ref _traceLog);

                var msg = (icx.InnerException != null) && (icx.InnerException.Message != null) ? icx.InnerException.Message : icx.Message;
                Utility.CreateErrorLog(_className, msg, 2, _traceLog.ToString(), _config);
            }
        }

        /// <summary>
        /// Traces the message name, primary entity id, primary entity name and depth for diagnosis,
        /// then runs the deletion logic. Any exception is converted to
        /// InvalidPluginExecutionException carrying only a message.
        /// </summary>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            string _className = "InitiateProcess";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _className), config, ref traceLog);
                // Calls ToLower on MessageName, so a null message name throws here and ends up in
                // Execute's error log.
                Utility.SetTrace(string.Format("{0} Message Name : ", _className) + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", _className) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", _className) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", _className) + config.PluginContext.Depth, config, ref traceLog);
                OnDeleteOfPermission(ref traceLog, config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                // The new exception has no inner exception, so each outer layer that repeats this
                // pattern passes the same message upward unchanged.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException icx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException((icx.InnerException != null) && (icx.InnerException.Message != null) ? icx.InnerException.Message : icx.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Core routine. It gets the permission id and connector reference, loads the connector
        /// row, builds a Connector object for Core's SharePoint calls, and then decides which site
        /// URL to check for other connectors. It deletes the role definition only when that check
        /// finds none.
        /// </summary>
        private void OnDeleteOfPermission(ref StringBuilder traceLog, PluginConfig config)
        {
            string _className = "OnDeleteOfPermission";
            string permissionId = string.Empty;
            string permissionName = string.Empty;
            EntityReference connector = new EntityReference();
            EntityCollection connectorLoto = null;
            string sharepointId = string.Empty;
            string password = string.Empty;
            AliasedValue alisasValue = null;
            string sharepointSite = string.Empty;
            // Connection details handed to every Core call; absolute_url may be replaced with the
            // parent site URL before the delete call.
            Connector con = new Connector();
            Core _core = new Core();
            EntityCollection retrieveConnectors = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _className), config, ref traceLog);
                // Fills permissionId, permissionName and connector from the pre-image; these ref
                // values are the only inputs taken from the plugin context.
                GetInputParameterValue(ref permissionId, ref permissionName, ref  connector, ref traceLog, config);

                // Returns null rather than an empty collection when nothing matches, which is why
                // both cases are checked next. Only the first row is read, and it is the newest by
                // createdon because of the query's descending sort.
                connectorLoto = RetrieveConnectorRecord(connector, ref traceLog, config);
                if (connectorLoto != null && connectorLoto.Entities.Count > 0)
                {
                    sharepointId = connectorLoto.Entities[0].Attributes.Contains("lorleza_id") && connectorLoto.Entities[0].Attributes["lorleza_id"] != null ? (string)connectorLoto.Entities[0].Attributes["lorleza_id"] : null;
                    Utility.SetTrace(string.Format("Inside {0}: SharePoint ID {1}", _className, sharepointId), config, ref traceLog);
                    password = connectorLoto.Entities[0].Attributes.Contains("lorleza_passwordsecret") && connectorLoto.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)connectorLoto.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                    Utility.SetTrace(string.Format("Inside {0}: password {1}", _className, string.IsNullOrEmpty(password) ? "not set" : "****"), config, ref traceLog);
                    // The site URL comes from the linked sharepointsite row, which the query
                    // aliases as 'aq', so it arrives as an AliasedValue under the key
                    // "aq.absoluteurl" and not as a plain attribute.
                    alisasValue = connectorLoto.Entities[0].Attributes["aq.absoluteurl"] != null ? (AliasedValue)connectorLoto.Entities[0].Attributes["aq.absoluteurl"] : null;
                    sharepointSite = (string)alisasValue.Value;
                    Utility.SetTrace(string.Format("Inside {0}: SharePoint site Url : {1}", _className, sharepointSite), config, ref traceLog);
                    con.absolute_url = sharepointSite;

                    // The option set's integer value is cast straight to the AuthType enum; a
                    // missing or null lorleza_authtype becomes 0.
                    con.auth_type_value = (Solralia.SharePointSecuritySync.Plugins.BusinessEntity.AuthType)(connectorLoto.Entities[0].Attributes.Contains("lorleza_authtype") && (connectorLoto.Entities[0].Attributes["lorleza_authtype"]) != null ? ((OptionSetValue)connectorLoto.Entities[0].Attributes["lorleza_authtype"]).Value : 0);
                    con.id = sharepointId;
                    con.secret = password;
                    // Stores only the Guid of the authenticating user reference as a string, or
                    // null when the attribute is absent.
                    con.authenticatedby = connectorLoto.Entities[0].Attributes.Contains("lorleza_authenticatedby") && connectorLoto.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)connectorLoto.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                    con.connector_id = connectorLoto.Entities[0].Id.ToString();
                    // The result controls the branch below. A null or empty value treats the
                    // connector's own site as the parent; anything else is a server-relative path
                    // used to rebuild the parent site's absolute URL.
                    string parentSite = _core.GetParentSite(con, config, ref traceLog);    
                    if (string.IsNullOrEmpty(parentSite))
                    {
                        // Lists the child sites under the connector's site so that connectors
                        // configured on any child can keep the role definition alive.
                        SubsiteColl subsiteColl = _core.GetAllChildSitesFromParentSite(con, config, ref traceLog);
                        if (subsiteColl.d.results.Count > 0)
                        {
                            // Searches for connectors on the child sites, matched by URL. The role
                            // definition is removed only when none of the children has a matching
                            // connector.
                            retrieveConnectors = RetrieveConnectors(con.absolute_url, ref traceLog, config, subsiteColl);
                            if (retrieveConnectors.Entities.Count == 0)
                            {
                                _core.DeleteRoleDefinition(con, permissionId, config, ref traceLog);
                            }
                        }
                        else
                        {
                            // With no child sites there is nothing else that could still use the
                            // role definition, so it is deleted straight away.
                            _core.DeleteRoleDefinition(con, permissionId, config, ref traceLog);
                        }

                        Utility.SetTrace(string.Format("Delete Role Definition."), config, ref traceLog);
                    }
                    else
                    {
                        if(parentSite == "/")
                        {
                            parentSite = con.absolute_url.Split(Convert.ToChar(parentSite))[0].ToString() + "/" + parentSite + con.absolute_url.Split(Convert.ToChar(parentSite))[2].ToString();
                        }
                        else
                        {
                            parentSite = con.absolute_url.Split(new[] { parentSite }, StringSplitOptions.None)[0].ToString() + parentSite;
                        }                      
                            // The null subsite collection makes RetrieveConnectors match this
                            // single URL exactly instead of building a child-site list.
                            retrieveConnectors = RetrieveConnectors(parentSite, ref traceLog, config, null);
                        if (retrieveConnectors.Entities.Count == 0)
                        {
                            // The delete is aimed at the parent site, so absolute_url is
                            // overwritten just before the call; the other fields of con still come
                            // from the deleted permission's connector.
                            con.absolute_url = parentSite;
                            _core.DeleteRoleDefinition(con, permissionId, config, ref traceLog);
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException icx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException((icx.InnerException != null) && (icx.InnerException.Message != null) ? icx.InnerException.Message : icx.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }


        /// <summary>
        /// Builds and runs a FetchXML query for lorleza_connector rows with statuscode 966620000
        /// whose linked sharepointsite absoluteurl matches the given site or sites. Callers use
        /// only the count of rows returned.
        /// </summary>
        internal EntityCollection RetrieveConnectors(string sharepointSite, ref StringBuilder traceLog, PluginConfig config, SubsiteColl subsiteColl)
        {
            string _className = "RetrieveConnectors : ";
            EntityCollection enableSetting = null;
            string entityname = string.Empty;
            string filter = "";
            string siteFilter = "";
            string relativeUrl = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _className), config, ref traceLog);
                if (subsiteColl != null)
                {
                    // A single child uses an 'eq' condition, and several children use an 'in'
                    // condition with one value element each. The caller passes the collection only
                    // when it holds at least one result.
                    if (subsiteColl.d.results.Count == 1)
                    {
                        // SecurityElement.Escape encodes XML-special characters such as
                        // apostrophes and ampersands, so a URL cannot break out of the attribute
                        // value in the FetchXML string.
                        siteFilter = string.Format(@"<condition attribute='absoluteurl' operator='eq' value='{0}{1}'/>", SecurityElement.Escape(new Uri(sharepointSite).GetLeftPart(UriPartial.Authority)), SecurityElement.Escape(subsiteColl.d.results[0].ServerRelativeUrl));
                    }
                    else
                    {
                        for (int i = 0; i < subsiteColl.d.results.Count; i++)
                        {
                            // new Uri is built again on every pass; a relative or malformed
                            // sharepointSite throws UriFormatException, which is rewrapped by the
                            // catch below.
                            relativeUrl += string.Format(@"<value>{0}{1}</value>", SecurityElement.Escape(new Uri(sharepointSite).GetLeftPart(UriPartial.Authority)), SecurityElement.Escape(subsiteColl.d.results[i].ServerRelativeUrl));
                        }
                        siteFilter = string.Format(@"<condition attribute='absoluteurl' operator='in'>
                            {0}
                            </condition>", relativeUrl);
                    }

                }
                else
                {
                    // Exact match on one absolute URL, escaped the same way; the stored
                    // absoluteurl must equal this text exactly, including any trailing slash, for
                    // a row to count.
                    siteFilter = "<condition attribute='absoluteurl' operator='eq' value='" + SecurityElement.Escape(sharepointSite) + "' />";
                }

                // The inner link-entity limits the results to connectors whose site matches, and
                // distinct avoids counting the same connector twice. Only createdon and the linked
                // site columns are returned, because callers look at Entities.Count alone.
                filter = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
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
                            </fetch>", siteFilter);

                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", filter), config, ref traceLog);

                // Runs under the plugin's organization service; a fault from the query is caught
                // below and rethrown as InvalidPluginExecutionException.
                enableSetting = config.Service.RetrieveMultiple(new FetchExpression(filter));
                Utility.SetTrace(string.Format("Retrieve Connectors Count  {0}", enableSetting.Entities.Count), config, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException icx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException((icx.InnerException != null) && (icx.InnerException.Message != null) ? icx.InnerException.Message : icx.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            // Never null when control reaches this point, because every failure path throws;
            // callers rely on this when they read Entities.Count directly.
            return enableSetting;

        }

        /// <summary>
        /// Reads the permission's values from the pre-image registered as "PermissionPreImage",
        /// which holds the record's attributes as they were before the delete. For any message
        /// other than "delete", the ref arguments are left unchanged.
        /// </summary>
        private void GetInputParameterValue(ref string permissionId, ref string permissionName, ref EntityReference connector, ref StringBuilder traceLog, PluginConfig config)
        {
            string _className = "GetInputParameterValue";
            Entity obj = null;
            Entity objPreImage = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _className), config, ref traceLog);
                // Compares the lower-cased message name, so any casing of "Delete" is accepted.
                if (config.PluginContext.MessageName.ToLower() == "delete")
                {
                    if (config.PluginContext.InputParameters.Contains("Target") && config.PluginContext.InputParameters["Target"] is Entity)
                    {
                        obj = (Entity)config.PluginContext.InputParameters["Target"];
                        Utility.SetTrace("Got Target", config, ref traceLog);
                    }
                    if (config.PluginContext.PreEntityImages != null && config.PluginContext.PreEntityImages.Contains("PermissionPreImage"))
                    {
                        objPreImage = config.PluginContext.PreEntityImages["PermissionPreImage"];
                        Utility.SetTrace("Got PreImage", config, ref traceLog);
                    }
                    // A missing attribute gives an empty string; GetAttributeValue<string> gives
                    // null if the attribute exists with no value.
                    permissionId = objPreImage.Attributes.Contains("lorleza_permissionid") ? objPreImage.GetAttributeValue<string>("lorleza_permissionid") : string.Empty;
                    Utility.SetTrace(string.Format("Inside {0}: PermissionId : {1}", _className, permissionId), config, ref traceLog);
                    permissionName = objPreImage.Attributes.Contains("lorleza_name") ? objPreImage.GetAttributeValue<string>("lorleza_name") : string.Empty;
                    Utility.SetTrace(string.Format("Inside {0}: PermissionName : {1}", _className, permissionName), config, ref traceLog);
                    // The connector reference gives the Id that RetrieveConnectorRecord uses in
                    // its lookup.
                    connector = objPreImage.Attributes.Contains("lorleza_connector") ? objPreImage.GetAttributeValue<EntityReference>("lorleza_connector") : null;
                    Utility.SetTrace(string.Format("Inside {0}: Connector : {1}", _className, connector.Id), config, ref traceLog);
                }

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException icx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException((icx.InnerException != null) && (icx.InnerException.Message != null) ? icx.InnerException.Message : icx.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Loads one connector row by its id, restricted to statuscode 966620000, along with its
        /// auth, secret, id and site columns. It returns null when no row matches.
        /// </summary>
        private EntityCollection RetrieveConnectorRecord(EntityReference connector, ref StringBuilder traceLog, PluginConfig config)
        {
            string _className = "RetrieveConnectorRecord : ";
            EntityCollection enableSetting = null;
            String filter = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", _className), config, ref traceLog);


                // The linked sharepointsite is aliased 'aq', which sets the "aq.absoluteurl" key
                // that OnDeleteOfPermission reads; the inner link drops connectors that have no
                // site.
                filter = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_filesize' />
                                <attribute name='lorleza_connectortype' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='statuscode' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='lorleza_sharepointsite' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_authenticatedby' />
                                <order attribute='createdon' descending='true' />
                               <filter type='and'>
                                    <condition attribute='lorleza_connectorid' operator='eq' value='{0}' />
                                    <condition attribute='statuscode' operator='eq' value='966620000' />
                                </filter>
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='aq' >
                                <attribute name = 'absoluteurl' /> 
                                <attribute name='sharepointsiteid' />
                            </link-entity>
                              </entity>
                            </fetch>", connector.Id);


                Utility.SetTrace(string.Format("Retrieve Enabled entity records Fetch XML {0}", filter), config, ref traceLog);

                enableSetting = config.Service.RetrieveMultiple(new FetchExpression(filter));
                // An empty result is turned into null, so callers must test for null as well as
                // for a count.
                if (enableSetting.Entities.Count == 0)
                {
                    return null;
                }

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException icx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException((icx.InnerException != null) && (icx.InnerException.Message != null) ? icx.InnerException.Message : icx.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", _className), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // Reached only when at least one row was found; the rows are ordered newest createdon
            // first.
            return enableSetting;
        }
    }
}
