/*
 * Routes SharePoint group, user, role and folder-permission operations to an SPService instance,
 * and chooses how to build that instance from connector.auth_type_value. On the App path, a method
 * reads the license record to derive _crmUrl. It then calls RetrieveConnectionDetails to load
 * stored tokens, takes the first returned record, and calls the matching _App operation with that
 * record's Id. On the Credential path, it builds SPService from the connector's id, secret and URL
 * and calls the plain operation. Each method traces its entry into traceLog. It turns any
 * exception into an InvalidPluginExecutionException that carries the inner exception's message
 * when one exists.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using SharePointSecuritySyncApp.BusinessEntity;
namespace Solralia.SharePointSecuritySync.Plugins.Helper
{
    /// <summary>
    /// Holds token and URL state that each App-path call overwrites before it builds its SPService.
    /// Credential-path calls never touch these fields, so after mixed calls they reflect the most
    /// recent App call only. Apart from these fields and the shared RetrieveConnectionDetails
    /// helper, the public methods do not depend on one another and can be called in any order.
    /// </summary>
    public class Core
    {
        /// <summary>
        /// Set from lorleza_accesstoken of the first connection-detail record on every App call. It
        /// is passed to the SPService constructor and, in most App operations, also as the explicit
        /// token argument.
        /// </summary>
        private string _accessToken = null;
        /// <summary>
        /// Set from lorleza_refreshtoken of the same record that supplies _accessToken. In this
        /// class it reaches SPService only through the constructor and is never passed to an
        /// operation directly.
        /// </summary>
        private string _refreshToken = null;
        private string _crmUrl = null;

        /// <summary>
        /// Get Users from Specified group of Specified SharePoint Site.
        /// </summary>
        /// <param name="connector">Connector</param>
        /// <param name="config">PluginConfig.</param>
        /// <param name="traceLog">Debug log.</param>
        /// <returns>UsersCollection </returns>
        public UsersCollection RetrieveUsersInGroup(Connector connector, string groupId, PluginConfig config, ref StringBuilder traceLog)
        {
            // Used only to label the entry and exit traces, so a log line can be tied back to this
            // method.
            string strFunctionName = "RetrieveUsersInGroup";
            // Each method creates its own SPService for the single call it makes. No service
            // instance is kept on the class or reused between calls.
            SPService spService = null;
            UsersCollection usersCollection = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            try
            {
                // The entry trace is written before the auth switch. Even a failure in the license
                // read or the token lookup is therefore bracketed by entry and exit lines in
                // traceLog.
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // Selects the authentication path. There is no default case, so a value matching
                // neither App nor Credential skips the switch, and the method returns null because
                // usersCollection keeps its initial value.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // The license record is read only on the App path. It supplies
                        // lorleza_server, the host from which _crmUrl is built.
                        licenseRec = Utility.ReadLicenseRecord(config);

                        // Contains is tested before the indexer, so a record without
                        // lorleza_server takes the empty-string branch instead of throwing.
                        // Convert.ToString turns a null attribute value into an empty string,
                        // which IsNullOrEmpty then sends to the same branch.
                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"])))
                            _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else
                            _crmUrl = string.Empty;

                        //Retrieves Access & Refresh Tokens.
                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        // Entities[0] needs at least one connection-detail record. An empty result
                        // throws an out-of-range exception here, and the general catch below
                        // rethrows it as InvalidPluginExecutionException. The fetch already
                        // excludes records with null tokens, so the null arms of these
                        // conditionals only matter if the query changes.
                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);

                        // Besides the access token, the App operation receives the
                        // connection-detail record's Id and the site URL. The site URL is passed
                        // again here although the constructor already received it.
                        usersCollection = spService.RetrieveUsersInGroup_App(connector, connDetails.Entities[0].Id, connector.absolute_url, groupId, _accessToken, config);
                        Utility.SetTrace("Users in Group Retrieved.", config, ref traceLog);
                        break;
                    // The Credential path builds SPService from connector.id, connector.secret and
                    // the site URL. It never reads the license record or the connection details
                    // and leaves all three fields as they were.
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        usersCollection = spService.RetrieveUsersInGroup(connector.absolute_url, groupId, config);
                        Utility.SetTrace("Users in Group Retrieved.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                // Every catch block writes an exit trace before rethrowing. Together with the
                // entry trace, this shows in the log that the method was left by an exception
                // rather than by its return.
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                // The new exception keeps only a message: the inner exception's message when an
                // inner exception exists, otherwise the fault's own message. For a fault wrapping
                // an inner error whose message is "denied", the plugin sees "denied". The original
                // exception type and stack trace are not carried into the new exception.
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                // This handler sits before the general Exception catch because the more specific
                // type must come first. An InvalidPluginExecutionException that has an inner
                // exception resurfaces with the inner message instead of its own outer message.
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                // All remaining exception types end here, including an out-of-range read of
                // Entities[0] and failures thrown from SPService. The platform then always
                // receives an InvalidPluginExecutionException from this method.
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            // This line is reached only without an exception. The value is null if the auth type
            // matched neither case, otherwise whatever SPService returned.
            return usersCollection;
        }

        /// <summary>
        /// Reset Role Inheritance Of Specified Folder.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="relativeUrl">Relative  URL.</param>
        /// <param name="config">PluginConfig.</param>
        /// <param name="traceLog">Debug log.</param>
        public void ResetRoleInheritanceOfSPFolder(Connector connector, string relativeUrl, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "ResetRoleInheritanceOfSPFolder- Core";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // Logs the target folder's relative URL before branching. The trace then records
                // which folder was involved even when the later SharePoint call fails.
                Utility.SetTrace(string.Format("Relative URL {0}.", relativeUrl), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    // App branch. The license read, token lookup and service construction below
                    // are repeated on every call, not cached between calls.
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        // Uses the same server-to-URL derivation as the other App paths. Because
                        // _crmUrl is reassigned on every App call, a changed license server takes
                        // effect on the next call without a new Core instance.
                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"])))
                            _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else
                            _crmUrl = string.Empty;

                        // Fetches the token record for connector.authenticatedby. The query's
                        // not-null conditions, not this method, guarantee that both token
                        // attributes are present on any returned record.
                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        // Tokens are read fresh from the record on each call instead of reusing
                        // the values left in the fields by an earlier call.
                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // The folder operation receives the relative URL plus the record Id and
                        // token. The site itself comes from connector.absolute_url, given to the
                        // constructor above.
                        spService.ResetRoleInheritanceOfSPFolder_App(connector, connDetails.Entities[0].Id, relativeUrl, _accessToken, config);
                        Utility.SetTrace("Reset Role Inheritance  from SP Folder.", config, ref traceLog);
                        break;

                    // Credential branch for the folder reset. No license or connection-detail
                    // lookup takes place.
                    case AuthType.Credential:

                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential reset takes only relativeUrl. Unlike most Credential
                        // calls in this class, it is passed no config.
                        spService.ResetRoleInheritanceOfSPFolder(relativeUrl);
                        Utility.SetTrace("Reset Role Inheritance from SP Folder.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Creates Role Definition
        /// </summary>
        /// <param name="connector">Connector</param>
        /// <param name="name">Name.</param>
        /// <param name="description">Description</param>
        /// <param name="high">High Permission</param>
        /// <param name="low">Low Permissions.</param>
        /// <param name="config">config.</param>
        /// <param name="traceLog">Debug Log.</param>
        /// <returns>Id of the created Permission.</returns>
        public SPPermission CreateRoleDefinition(Connector connector, string name, string description, string high, string low, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "CreateRoleDefinition-Core";
            SPService spService = null;
            SPPermission sharePointPermissionProperties = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            try
            {
                // Entry trace for role creation. On failure, one of the catch blocks below adds
                // the matching exit trace.
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // When the auth type matches neither case, sharePointPermissionProperties stays
                // null and is returned as null.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        licenseRec = Utility.ReadLicenseRecord(config);

                        // Same lorleza_server test as elsewhere, written on one line. An absent or
                        // empty server value leaves _crmUrl empty for this App call.
                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;
                        // Only this method traces the derived _crmUrl, which makes the license
                        // server value visible in the log when role creation fails.
                        Utility.SetTrace(string.Format("CRM Url {0}.", _crmUrl), config, ref traceLog);

                        // Connection details are looked up after the license step. Both must
                        // succeed before any SharePoint call is made.
                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Two differences from the other App calls. The token argument is
                        // connector.token rather than the _accessToken just read, and config is
                        // passed by ref. If the App operation reassigns config, the trace that
                        // follows in this method uses the new instance, while the caller's own
                        // reference is unchanged because this method received config by value.
                        sharePointPermissionProperties = spService.CreateRoleDefinition_App(connector, connDetails.Entities[0].Id, name, description, high, low, connector.token, ref config);
                        Utility.SetTrace("Role Created.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential variant receives the whole connector together with the
                        // name, description, high and low strings. Its SPPermission result is
                        // handed back unchanged.
                        sharePointPermissionProperties = spService.CreateRoleDefinition(connector, name, description, high, low, config);
                        Utility.SetTrace("Role Created.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }

            // The value is null when neither case ran. Otherwise it is the SPPermission from the
            // branch that executed.
            return sharePointPermissionProperties;
        }

        /// <summary>
        /// Removes a Specified User from a Specified Group.
        /// </summary>
        /// <param name="connector">Connector</param>
        /// <param name="groupId">Group Id</param>
        /// <param name="userId">Personal Url of the User.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        public void RemoveUsersFromGroup(Connector connector, string groupId, string userId, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "RemoveUsersFromGroup";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            try
            {
                // Entry trace for removing a user from a group. It is written before the auth type
                // is examined.
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        licenseRec = Utility.ReadLicenseRecord(config);

                        // Builds _crmUrl from the license server, or clears it to an empty string.
                        // This runs on every App call.
                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        // Throws, and is rewrapped by the handlers below, if the connection-detail
                        // query itself fails. An empty result instead fails on the Entities[0]
                        // reads that follow.
                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // As in CreateRoleDefinition, this App call takes connector.token as its
                        // token argument. The freshly read _accessToken reaches SPService only
                        // through the constructor. userId is forwarded exactly as given.
                        spService.RemoveUsersFromGroup_App(connector, connDetails.Entities[0].Id, connector.absolute_url, groupId, userId, connector.token, config);
                        Utility.SetTrace("Users from group removed.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // Credential removal takes the site URL, group id and user id. Nothing is
                        // returned, so success shows only as the absence of an exception and the
                        // trace line after it.
                        spService.RemoveUsersFromGroup(connector.absolute_url, groupId, userId, config);
                        Utility.SetTrace("Users from group removed.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Adds a User to a given Group.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="groupId">Id of Group.</param>
        /// <param name="userName">Login name of User.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug log.</param>
        public void AddUsersToGroup(Connector connector, string groupId, string userName, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "AddUsersToGroup";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // No default case: an auth type other than App or Credential makes this void
                // method return without error, having done nothing and written no success trace.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"])))
                            _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else
                            _crmUrl = string.Empty;

                        // The connection lookup runs again for this call. Its first record's
                        // tokens overwrite the fields immediately afterwards.
                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Adds one user, by login name, to the group identified by the string
                        // groupId. AddUserToGroup, further down, instead takes an int group id and
                        // a sequence of users and returns a result string.
                        spService.AddUsersToGroup_App(connector, connDetails.Entities[0].Id, connector.absolute_url, groupId, userName, _accessToken, config);
                        Utility.SetTrace("Users added to group.", config, ref traceLog);
                        break;
                    case AuthType.Credential:

                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential add passes the site URL explicitly along with groupId and
                        // userName. No value is returned.
                        spService.AddUsersToGroup(connector.absolute_url, groupId, userName, config);
                        Utility.SetTrace("Users added to group.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Returns  the Id of the specified Group.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="name">Name of the Group.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        /// <returns>Id of the Group.</returns>
        public int RetrieveGroupId(Connector connector, string name, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "RetrieveGroupId";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            // Starts at 0 and is returned unchanged when the auth type matches neither case.
            int id = 0;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // A fixed marker written after the service is built and before the group
                        // lookup. It lets the log separate a failing setup from a failing lookup.
                        Utility.SetTrace("pass1.", config, ref traceLog);
                        // RetrieveGroups_App turns the group name into its integer id, which this
                        // method returns as is. The trace after it uses the same text as the
                        // add-to-group methods.
                        id = spService.RetrieveGroups_App(connector, connDetails.Entities[0].Id, name, _accessToken, config);
                        Utility.SetTrace("Users added to group.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential lookup takes only the group name and config. The site
                        // comes from the URL given to the constructor.
                        id = spService.RetrieveGroups(name, config);
                        Utility.SetTrace("Users added to group.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            return id;
        }

        /// <summary>
        /// Ensures whether a User Exists.
        /// </summary>
        /// <param name="connector">Connector</param>
        /// <param name="email">Login Name of User.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug log.</param>
        /// <returns>Alpha Numeric string</returns>
        public string EnsureUser(Connector connector, string email, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "EnsureUser";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            // Initialised to an empty string rather than null, so an unmatched auth type returns
            // an empty string.
            string userId = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Sends the email as the login to ensure, together with the record Id and
                        // access token. The returned string is passed straight back to the caller.
                        userId = spService.EnsureUser_App(connector, connDetails.Entities[0].Id, email, _accessToken, config);
                        Utility.SetTrace("Users added to group.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The argument order differs from the App call: the email comes first,
                        // then the site URL, then config.
                        userId = spService.EnsureUser(email, connector.absolute_url, config);
                        Utility.SetTrace("Users added to group.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            return userId;
        }

        /// <summary>
        /// Creates a Group of aspecified Name with Specified Description.
        /// </summary>
        /// <param name="connector">Custom Connector Object.</param>
        /// <param name="groupName">Name of the Group.</param>
        /// <param name="groupDescription">Description of the group.</param>
        /// <param name="config">Config</param>
        /// <param name="traceLog">Debug Log.</param>
        /// <returns>int </returns>
        public int CreateGroup(Connector connector, string groupName, string groupDescription, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "CreateGroup-Core";
            SPService spService = null;
            // Stays 0 unless one of the cases assigns the new group's id.
            int id = 0;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            try
            {
                // Entry trace for group creation. It is written before the license and
                // connection-detail lookups that the App path needs.
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // The group name and description are forwarded untouched. The integer
                        // result is whatever SPService returns for the new group.
                        id = spService.CreateGroup_App(connector, connDetails.Entities[0].Id, groupName, groupDescription, _accessToken, config);
                        Utility.SetTrace("Group Created.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential creation needs only the name, description and config,
                        // because the site is fixed by the constructor.
                        id = spService.CreateGroup(groupName, groupDescription, config);
                        Utility.SetTrace("Group Created.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            return id;
        }

        /// <summary>
        /// Add a User to a Group.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="groupId">Id of Group.</param>
        /// <param name="userEmail">Email of User as Login Name</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        /// <returns></returns>
        public string AddUserToGroup(Connector connector, int groupId, IEnumerable<UserList> userEmail, PluginConfig config, ref StringBuilder traceLog)
        {

            string strFunctionName = "AddUserToGroup";
            SPService spService = null;
            // Initialised to an empty string, so an unmatched auth type yields an empty result
            // rather than null.
            string result = string.Empty;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // The whole userEmail sequence goes to SPService in one call. This method
                        // never enumerates it, so any deferred query behind it runs inside
                        // SPService.
                        result = spService.AddUserToGroup_App(connector, connDetails.Entities[0].Id, groupId, userEmail, _accessToken, config);
                        Utility.SetTrace("User added to Group.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential variant takes the int group id and the same user
                        // sequence. Its string result becomes this method's return value.
                        result = spService.AddUserToGroup(groupId, userEmail, config);
                        Utility.SetTrace("User added to Group.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Delete a Role Definition.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="roleId">Role Id.</param>
        /// <param name="config">Config</param>
        /// <param name="traceLog">Debug Log.</param>
        public void DeleteRoleDefinition(Connector connector, string roleId, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "DeleteRoleDefinition";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // Chooses the delete path. An unmatched auth type leaves the role definition
                // untouched and raises no error.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // roleId is the string id of the role definition to delete. It is
                        // forwarded with the connection-detail record Id and the access token.
                        spService.DeleteRoleDefinition_App(connector, connDetails.Entities[0].Id, roleId, _accessToken, config);
                        Utility.SetTrace("Permissions Deleted.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential delete needs only roleId and config.
                        spService.DeleteRoleDefinition(roleId, config);
                        Utility.SetTrace("Permissions Deleted.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Returns the Url of the parent Site.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug log.</param>
        /// <returns>Url of the parent Site.</returns>
        public string GetParentSite(Connector connector, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "GetParentSite";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            // Empty string until a branch assigns the parent site URL. It stays empty for an
            // unmatched auth type.
            string url = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Neither branch of this method writes a success trace. For a normal run
                        // the log shows only the entry line, and on failure the entry and exit
                        // lines.
                        url = spService.GetParentSite_App(connector, connDetails.Entities[0].Id, _accessToken, config);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential call receives connector.absolute_url explicitly as the
                        // site whose parent is requested.
                        url = spService.GetParentSite(connector.absolute_url, config);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            return url;
        }

        /// <summary>
        /// Retrieves all Sub Sites pertaining to the Parent Site. 
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        /// <returns>SubsiteColl object with all the Subsites of Parent Site.</returns>
        public SubsiteColl GetAllChildSitesFromParentSite(Connector connector, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "GetAllChildSitesFromParentSite";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;
            // Starts as an empty SubsiteColl rather than null, so an unmatched auth type yields an
            // empty collection. Either case replaces it with the collection that SPService
            // returns.
            SubsiteColl subsites = new SubsiteColl();
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        // Token lookup for the subsite listing. An empty result fails on the
                        // Entities[0] reads below and surfaces through the general catch.
                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);

                        // Lists the subsites of the connector's site using the record Id and
                        // access token. Like GetParentSite, this method writes no success trace.
                        subsites = spService.GetAllSubsitesOfParentSite_App(connector, connDetails.Entities[0].Id, _accessToken, config);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential listing passes the site URL explicitly and returns
                        // SPService's collection directly.
                        subsites = spService.GetAllSubsitesOfParentSite(connector.absolute_url, config);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            return subsites;
        }

        /// <summary>
        /// Deletes a Group.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="grpId">Alphanumeric Group Id.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        public void DeleteGroup(Connector connector, string grpId, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "DeleteGroup";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;

            try
            {
                // Entry trace for group deletion. It is written before the App or Credential path
                // is chosen.
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // grpId is the string group id. Both the App and the Credential call
                        // receive it unchanged.
                        spService.DeleteGroup_App(connector, connDetails.Entities[0].Id, grpId, _accessToken, config);
                        Utility.SetTrace("Group Deleted.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential delete takes only the group id and config.
                        spService.DeleteGroup(grpId, config);
                        Utility.SetTrace("Group Deleted.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Breaks Inheritance of a  Folder from SharePoint.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="relativeUrl">Relative Url of Folder.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        public void BreakInheritanceOfSPFolder(Connector connector, string relativeUrl, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "BreakInheritanceOfSPFolder- Core";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // Logs the folder URL before branching, the same way the reset method does, so
                // both inheritance changes can be followed in the trace.
                Utility.SetTrace(string.Format("Relative URL {0}.", relativeUrl), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Folder counterpart of ResetRoleInheritanceOfSPFolder, with the same
                        // arguments: connector, record Id, relative URL, access token and config.
                        spService.BreakInheritanceOfSPFolder_App(connector, connDetails.Entities[0].Id, relativeUrl, _accessToken, config);
                        Utility.SetTrace("Inheritance break from SP Folder.", config, ref traceLog);
                        break;
                    case AuthType.Credential:

                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential call takes only relativeUrl and no config, matching the
                        // Credential reset.
                        spService.BreakInheritanceOfSPFolder(relativeUrl);
                        Utility.SetTrace("Inheritance break from SP Folder.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Breaks Inheritance of a Site in SharePoint.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="relativeUrl">Relative Url of Folder.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        public void BreakInheritanceOfSPSite(Connector connector, string relativeUrl, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "BreakInheritanceOfSPSite- Core";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // Here relativeUrl addresses a site rather than a folder. It is traced before
                // branching.
                Utility.SetTrace(string.Format("Relative URL {0}.", relativeUrl), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Same shape as the folder method but calls the site variant. The success
                        // trace after it reads "SP Folder", so the entry line naming
                        // BreakInheritanceOfSPSite is what tells the two operations apart in a
                        // log.
                        spService.BreakInheritanceOfSPSite_App(connector, connDetails.Entities[0].Id, relativeUrl, _accessToken, config);
                        Utility.SetTrace("Inheritance break from SP Folder.", config, ref traceLog);
                        break;
                    case AuthType.Credential:

                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential site call takes only relativeUrl.
                        spService.BreakInheritanceOfSPSite(relativeUrl);
                        Utility.SetTrace("Inheritance break from SP Folder.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Assigns a Role with a Group or User to a Specified Folder of SharePoint.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="relativeUrl">Relative URL to Folder.</param>
        /// <param name="groupId">Alpha Numeric Id of SharePoint Group.</param>
        /// <param name="permissionId">Permission Id of SharePoint Role</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        public void AssignGroupOrUserToFolder(Connector connector, string relativeUrl, string groupId, string permissionId, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "AssignGroupOrUserToFolder";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                // An unmatched auth type makes this void method return without assigning anything
                // or raising an error.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // groupId and permissionId are forwarded as strings, together with the
                        // folder's relativeUrl, the record Id and the access token.
                        spService.AssignGroupOrUserToFolder_App(connector, connDetails.Entities[0].Id, relativeUrl, groupId, permissionId, _accessToken, config);
                        Utility.SetTrace("Group Or User assigned to folder.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential call takes only relativeUrl, groupId and permissionId,
                        // with no config.
                        spService.AssignGroupOrUserToFolder(relativeUrl, groupId, permissionId);
                        Utility.SetTrace("Group Or User assigned to folder.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Removes permissions from a SharePoint Folder.
        /// </summary>
        /// <param name="connector">Connector.</param>
        /// <param name="relativeUrl">Relative URL to Folder.</param>
        /// <param name="groupId">Among others Used to remove user Id of a User.</param>
        /// <param name="config">Config.</param>
        /// <param name="traceLog">Debug Log.</param>
        public void RemoveGroupOrUserFromFolder(Connector connector, string relativeUrl, string groupId, PluginConfig config, ref StringBuilder traceLog, string permissionId = null)
        {
            // permissionId is optional and defaults to null. It is forwarded last in both paths,
            // so callers that omit it pass null through to SPService.
            string strFunctionName = "RemoveGroupOrUserFromFolder";
            SPService spService = null;
            EntityCollection connDetails = null;
            Entity licenseRec = null;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", strFunctionName), config, ref traceLog);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:

                        licenseRec = Utility.ReadLicenseRecord(config);

                        if (licenseRec.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseRec["lorleza_server"]))) _crmUrl = "https://" + Convert.ToString(licenseRec["lorleza_server"]);
                        else _crmUrl = string.Empty;

                        connDetails = RetrieveConnectionDetails(connector, config, ref traceLog);

                        _accessToken = connDetails.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = connDetails.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)connDetails.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Unlike the Assign method, permissionId comes after config here, matching
                        // the optional parameter's position in this method's own signature.
                        spService.RemoveGroupOrUserFromFolder_App(connector, connDetails.Entities[0].Id, relativeUrl, groupId, _accessToken, config, permissionId);
                        Utility.SetTrace("Group Or User removed to folder.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        //Initialize SharePoint Web Service.
                        spService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The Credential removal takes relativeUrl, groupId and the optional
                        // permissionId, which may be null.
                        spService.RemoveGroupOrUserFromFolder(relativeUrl, groupId, permissionId);
                        Utility.SetTrace("Group Or User removed to folder.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
        }

        /// <summary>
        /// Queries lorleza_connectiondetail records whose lorleza_user equals
        /// connector.authenticatedby and whose access and refresh tokens are both non-null, ordered
        /// by lorleza_name ascending. Every App path in this class reads Entities[0] of the result,
        /// so when several records match, the one whose name sorts first is used. An empty
        /// collection is returned as is, and the callers fail on it.
        /// </summary>
        public EntityCollection RetrieveConnectionDetails(Connector connector, PluginConfig config, ref StringBuilder traceLog)
        {
            string strFunctionName = "RetrieveConnectionDetails";
            EntityCollection connDetails = null;
            string fetchXML = "";
            try
            {
                // Entry trace for the token lookup. It appears in the log inside the calling
                // method's own entry and exit traces.
                Utility.SetTrace(string.Format("Inside {0}", strFunctionName), config, ref traceLog);
                // The user value is converted to text and passed through SecurityElement.Escape
                // before it is placed inside the single-quoted value attribute. Characters such as
                // ' & < > are written as XML entities, so a'b becomes a&apos;b. The conditions are
                // combined with and, so all three must hold for a record to be returned.
                fetchXML = string.Format(
              @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_connectiondetail'>
                                <attribute name='lorleza_connectiondetailid' />
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_accesstoken' />
                                <attribute name='lorleza_refreshtoken' />
                                <attribute name='createdon' />
                                <order attribute='lorleza_name' descending='false' />
                                <filter type='and'>
                                    <condition attribute='lorleza_user' operator='eq' value='{0}' />
                                    <condition attribute='lorleza_accesstoken' operator='not-null' />
                                    <condition attribute='lorleza_refreshtoken' operator='not-null' />
                                </filter>
                              </entity>
                            </fetch>", System.Security.SecurityElement.Escape(Convert.ToString(connector.authenticatedby)));
                // The full FetchXML, including the escaped user value, goes into the trace, which
                // shows exactly which user the lookup used.
                Utility.SetTrace("Retrieve connection details entity records Fetch XML "
                + fetchXML, config, ref traceLog);

                // Runs the fetch through the organization service carried on config.Service. Each
                // returned Entity includes the id, name, both tokens and createdon.
                connDetails = config.Service.RetrieveMultiple(new FetchExpression(fetchXML));
                // Traces the record count. A count of zero here predicts the Entities[0] failure
                // in the calling method.
                Utility.SetTrace(string.Format("Retrieve connection details entity records {0}", connDetails.Entities.Count), config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> fex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                // This helper rewraps its own failures as well. The caller's
                // InvalidPluginExecutionException handler then rewraps once more, and because the
                // new exception has no inner exception, the caller keeps this same message text.
                throw new InvalidPluginExecutionException((fex.InnerException != null) ? (fex.InnerException.Message != null ? fex.InnerException.Message : fex.Message) : fex.Message);
            }
            catch (InvalidPluginExecutionException iex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((iex.InnerException != null) ? (iex.InnerException.Message != null ? iex.InnerException.Message : iex.Message) : iex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", strFunctionName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null) ? (ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message) : ex.Message);
            }
            // Returned without any check on the count, so the collection may be empty.
            return connDetails;
        }
    }
}
