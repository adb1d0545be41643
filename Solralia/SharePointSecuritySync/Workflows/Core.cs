/*
 * Routes each SharePoint group and folder permission operation to one of two SPService modes,
 * chosen by the connector's auth type. On the App path, a method first reads the license record to
 * build a CRM URL. It then queries the connection-detail records through
 * RetrieveConnectionDetails, copies the first row's access and refresh tokens into instance
 * fields, and calls the matching _App method with that row's Id. On the Credential path, it builds
 * SPService from the connector's id, secret and site URL and calls the plain method. Each public
 * method turns any failure into an InvalidPluginExecutionException after writing an exit trace.
 */
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Text;
using System.ServiceModel;

namespace Solralia.SharePointSecuritySync.Workflows
{
    /// <summary>
    /// Contains common methods for SharePoint group and folder permission operations
    /// </summary>
    public class Core
    {
        #region "Private members"

        /// <summary>
        /// Access token from the first connection-detail row. Each App-path call overwrites it
        /// before building SPService, so after a call it holds the token read by the latest call on
        /// this instance.
        /// </summary>
        private string _accessToken = null;
        /// <summary>
        /// Refresh token from the same row as the access token. It is handed to the SPService
        /// constructor together with the access token, and each App-path call overwrites it.
        /// </summary>
        private string _refreshToken = null;
        private string _crmUrl = null;

        #endregion

        #region "Constructor"

        /// <summary>
        /// Nothing to set up: the fields start null and are filled only by App-path calls, so the
        /// Credential path never reads or writes them.
        /// </summary>
        public Core()
        { }

        #endregion

        #region "Public methods"

        /// <summary>
        /// Creates site group in SharePoint.
        /// </summary>
        /// <param name="connector">Connector entity</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="groupName">Group name</param>
        /// <returns>Id on success.</returns>
        public int CreateGroup(Connector connector, string groupName, string groupDescription, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Used only in the entry trace and in the exit trace that every catch block writes.
            const string methodName = "CreateGroup";
            SPService objSPService = null;
            // Stays 0 when auth_type_value matches neither case: the switch has no default branch,
            // so nothing runs and 0 is returned.
            int id = 0;
            EntityCollection ec;
            Entity licenseEntity = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", methodName), config, ref traceLog);

                // Only AuthType.App and AuthType.Credential are handled; any other value leaves
                // the method with no SharePoint call and no trace beyond the entry line.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // The license record is read before the connection details because the CRM
                        // URL it yields must be ready when SPService is constructed below.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // Only Entities[0] is used below. With no matching rows, that index
                        // throws, and the general catch rethrows it as
                        // InvalidPluginExecutionException.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        // The fetch keeps only rows whose tokens are not null, so this attribute
                        // is present in the row. The token must be stored before SPService is
                        // built, because the constructor takes it.
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        // The App-mode constructor receives the site URL, both tokens, the
                        // connector and the CRM URL. The access token is also passed again to the
                        // call below, together with the Id of the connection-detail row that was
                        // read.
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        id = objSPService.CreateGroup_App(connector, ec.Entities[0].Id, groupName, groupDescription, _accessToken, config);
                        Utility.SetTrace("Group Created.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        // The Credential-mode constructor uses connector.id, connector.secret and
                        // the site URL; this path makes no reads of license or connection records.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The new group's id is returned to the caller unchanged.
                        id = objSPService.CreateGroup(groupName, groupDescription, config);
                        Utility.SetTrace("Group Created.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Each catch writes the exit trace, then rethrows only a message. That message is
                // the inner exception's when there is one, else the caught exception's own, so the
                // original type and stack trace are not carried on. Catch blocks run from specific
                // to general; the compiler rejects a general catch placed before a specific one.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Exceptions already of this type, such as those raised inside SPService, are
                // rewrapped too. If one has an inner exception, the inner message replaces its
                // own.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Catches everything else, including an index error on an empty connection-detail
                // result.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // Reached only when no exception escaped the switch.
            return id;
        }

        /// <summary>
        /// Adding user to group in SharePoint site.
        /// </summary>
        /// <param name="connector">Connector entity</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="groupId">Group Id</param>
        /// <param name="userEmail">Users to add</param>
        /// <returns>Response.</returns>
        public string AddUserToGroup(Connector connector, int groupId, System.Collections.Generic.IEnumerable<BusinessEntity.UserList> userEmail, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Used only by the exit traces in the catch blocks; this method writes no entry trace.
            const string methodName = "AddUserToGroup";
            SPService objSPService = null;
            // Returned as string.Empty when the auth type matches neither case.
            string strResult = string.Empty;
            EntityCollection ec;
            Entity licenseEntity = null;
            try
            {
                // Same two-way dispatch as CreateGroup: App reads tokens from the stored
                // connection, Credential uses the connector's own id and secret.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // Same license and connection-detail setup as CreateGroup. Each call reads
                        // the records again, so token values from a previous call on this instance
                        // are not reused.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // An empty result fails at Entities[0] on the next line, and the general
                        // catch turns that into InvalidPluginExecutionException.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        // Both tokens are stored before the service object is built, since the
                        // constructor takes them.
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // The whole user list goes to SPService in one call, and its result string
                        // is passed back unchanged.
                        strResult = objSPService.AddUserToGroup_App(connector, ec.Entities[0].Id, groupId, userEmail, _accessToken, config);
                        Utility.SetTrace("User added to group.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        // Credential mode needs no CRM lookup, only the connector fields.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // Returns whatever string the credential variant produces.
                        strResult = objSPService.AddUserToGroup(groupId, userEmail, config);
                        Utility.SetTrace("User added to group.", config, ref traceLog);
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Fault from the organization service, for example during the license read or the
                // fetch, rethrown with its message only.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rewrapped like the other catches, so callers only ever see
                // InvalidPluginExecutionException from this method.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an empty connection-detail result, ends up as
                // InvalidPluginExecutionException.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // The result string from the chosen SPService method; empty if neither case ran.
            return strResult;
        }

        /// <summary>
        /// Resets the role inheritance from parent to the specified folder
        /// </summary>
        /// <param name="relativeUrl">Relative URL of the folder</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="traceLog">Trace StringBuilder</param>
        public void ResetRoleInheritanceOfSPFolder(Connector connector, string relativeUrl, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // The "- Core" suffix distinguishes this method's trace lines from those of the
            // SPService method with the same name.
            const string methodName = "ResetRoleInheritanceOfSPFolder- Core";
            SPService objSPService = null;
            EntityCollection ec;
            Entity licenseEntity = null;
            try
            {
                // Entry trace written before the dispatch, so the log shows the method was reached
                // even if setup fails.
                Utility.SetTrace(string.Format("Inside {0}.", methodName), config, ref traceLog);

                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // Same token setup as the other App paths, repeated on every call.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // The first returned row supplies both the tokens and the Id passed along
                        // below.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        // Built fresh for this call with the tokens just read.
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Returns nothing, so a failure inside SPService shows up only as an
                        // exception.
                        objSPService.ResetRoleInheritanceOfSPFolder_App(connector, ec.Entities[0].Id, relativeUrl, _accessToken, config);
                        Utility.SetTrace("Reset Role Inheritance  from SP Folder.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        // Credential service built from the connector's id, secret and site URL.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The credential variant takes only the relative URL, without config.
                        objSPService.ResetRoleInheritanceOfSPFolder(relativeUrl);
                        Utility.SetTrace("Reset Role Inheritance from SP Folder.", config, ref traceLog);
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Exit trace, then the message is rethrown as InvalidPluginExecutionException.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // An InvalidPluginExecutionException is rewrapped with the same message-selection
                // rule.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is converted the same way.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }

        /// <summary>
        /// Checks if Folder is already broken inherited
        /// </summary>
        /// <param name="relativeUrl">Relative URL of the folder</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="traceLog">Trace StringBuilder</param>
        public bool CheckAlreadyBreakInheritedFolder(Connector connector, string relativeUrl, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Appears in the entry trace and in the exit traces.
            const string methodName = "CheckAlreadyBreakInheritedFolder- Core";
            SPService objSPService = null;
            EntityCollection ec;
            Entity licenseEntity = null;
            // Returned as false when the auth type matches neither case, which looks the same to a
            // caller as a folder whose inheritance is not broken.
            bool isAlreadyBreaked = false;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", methodName), config, ref traceLog);
                // The relative URL is traced before any work, so it is in the log even when the
                // lookup fails.
                Utility.SetTrace(string.Format("Relative URL {0}.", relativeUrl), config, ref traceLog);

                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // Same license and connection-detail setup as the other App paths.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // The query returns every stored connection for the connector's
                        // authenticating user, but only the first row is used.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        // Service built with the tokens just read from that first row.
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // The App variant's boolean is returned unchanged; no success trace is
                        // written on either path.
                        isAlreadyBreaked = objSPService.CheckAlreadyBreakInheritedFolder_App(connector, ec.Entities[0].Id, relativeUrl, _accessToken, config);
                        break;
                    case AuthType.Credential:
                        // Credential mode uses the connector's own id and secret.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The credential variant needs only the relative URL.
                        isAlreadyBreaked = objSPService.CheckAlreadyBreakInheritedFolder(relativeUrl);
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Exit trace, then rethrow with the message-selection rule.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rewrapped like every other catch here.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Covers failures such as an empty connection result.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            // True only when the selected SPService variant reported it.
            return isAlreadyBreaked;

        }

        /// <summary>
        /// Breaks role inheritance from parent to the specified folder
        /// </summary>
        /// <param name="relativeUrl">Relative URL of the folder</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="traceLog">Trace StringBuilder</param>
        public void BreakInheritanceOfSPFolder(Connector connector, string relativeUrl, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Traced on entry and on exit after a failure.
            const string methodName = "BreakInheritanceOfSPFolder- Core";
            SPService objSPService = null;
            EntityCollection ec;
            Entity licenseEntity = null;
            try
            {
                // Entry trace written before the auth-type dispatch.
                Utility.SetTrace(string.Format("Inside {0}.", methodName), config, ref traceLog);

                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // Same App setup: license read, CRM URL, first connection row's tokens.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // An empty result fails at the Entities[0] reads that follow.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        // Constructed with the tokens and CRM URL computed just above.
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // No result is returned; success is traced only after the call completes
                        // without throwing.
                        objSPService.BreakInheritanceOfSPFolder_App(connector, ec.Entities[0].Id, relativeUrl, _accessToken, config);
                        Utility.SetTrace("Inheritance break from SP Folder.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        // Credential service built from connector fields only.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The credential variant takes only the relative URL.
                        objSPService.BreakInheritanceOfSPFolder(relativeUrl);
                        Utility.SetTrace("Inheritance break from SP Folder.", config, ref traceLog);
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Exit trace, then the message is rethrown as InvalidPluginExecutionException.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rewrapped so the message-selection rule is applied here as well.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // General catch for every remaining exception type.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }

        /// <summary>
        /// Assigns the security group or user to the specified folder
        /// </summary>
        /// <param name="connector">Connector</param>
        /// <param name="relativeUrl">Relative URL of the folder</param>
        /// <param name="groupId">Security Group</param>
        /// <param name="permissionId">Permission Level Id</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="traceLog">Trace StringBuilder</param>
        public void AssignGroupOrUserToFolder(Connector connector, string relativeUrl, string groupId, string permissionId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Appears only in the failure traces; this method writes no entry or success trace.
            const string methodName = "AssignGroupOrUserToFolder";
            SPService objSPService = null;
            EntityCollection ec;
            Entity licenseEntity = null;
            try
            {
                // Dispatch on auth type; an unmatched value returns silently with no SharePoint
                // call.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // Same license and token setup as the other App paths.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // Tokens and the row Id below come from the first returned row.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // groupId and permissionId are forwarded as strings without parsing; how
                        // they are interpreted is up to SPService.
                        objSPService.AssignGroupOrUserToFolder_App(connector, ec.Entities[0].Id, relativeUrl, groupId, permissionId, _accessToken, config);
                        break;
                    case AuthType.Credential:
                        // Credential service built from the connector's id, secret and site URL.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The credential variant gets no config and no trace log.
                        objSPService.AssignGroupOrUserToFolder(relativeUrl, groupId, permissionId);
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Exit trace, then rethrow with the message only.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rewrapped with the same rule as the other catches.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is converted the same way.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }

        /// <summary>
        /// Removes the security group or user from folder
        /// </summary>
        /// <param name="relativeUrl">Relative URL of the folder</param>
        /// <param name="groupId">Group Id</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="traceLog">Trace StringBuilder</param>
        public void RemoveGroupOrUserFromFolder(Connector connector, string relativeUrl, string groupId, WorkflowConfig config, ref StringBuilder traceLog, string permissionId = null)
        {
            // Used only by the exit traces in the catch blocks.
            const string methodName = "RemoveGroupOrUserFromFolder";
            SPService objSPService = null;
            EntityCollection ec;
            Entity licenseEntity = null;
            try
            {
                // Two-way dispatch like the other methods; no entry trace is written.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // Same App setup, repeated per call.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // The first row of the result supplies the tokens and the Id.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // permissionId defaults to null and is forwarded unchanged; its handling,
                        // including null, is decided inside SPService.
                        objSPService.RemoveGroupOrUserFromFolder_App(connector, ec.Entities[0].Id, relativeUrl, groupId, _accessToken, config, permissionId);
                        Utility.SetTrace("Group or User removed from folder.", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        // Credential path needs only connector fields.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // The same optional permissionId is forwarded here as well.
                        objSPService.RemoveGroupOrUserFromFolder(relativeUrl, groupId, permissionId);
                        Utility.SetTrace("Group or User removed from folder.", config, ref traceLog);
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Exit trace, then rethrow with the message only.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rewrapped so that callers see a single exception type.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, including index errors on an empty connection result, is
                // converted here.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Gets the groups of a folder
        /// </summary>
        /// <param name="relativeUrl">Relative URL of the folder</param>
        /// <param name="config">Workflow configuration</param>
        /// <param name="traceLog">Trace StringBuilder</param>
        public GroupOfFolder GetGroupsFromFolder(Connector connector, string relativeUrl, WorkflowConfig config, ref StringBuilder traceLog, string permissionId = null)
        {
            // Appears only in the failure traces.
            const string methodName = "GetGroupsFromFolder";
            SPService objSPService = null;
            EntityCollection ec;
            Entity licenseEntity = null;
            // Starts as a new empty GroupOfFolder, which is what the caller receives when the auth
            // type matches neither case.
            GroupOfFolder groups = new GroupOfFolder();
            try
            {
                // Dispatch on auth type, as in the other methods.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // Same license and token setup as the other App paths.
                        licenseEntity = Utility.ReadLicenseRecord(config);
                        _crmUrl = licenseEntity.Contains("lorleza_server") && !string.IsNullOrEmpty(Convert.ToString(licenseEntity["lorleza_server"])) ? "https://" + Convert.ToString(licenseEntity["lorleza_server"]) : string.Empty;
                        // An empty result fails at the Entities[0] reads that follow.
                        ec = RetrieveConnectionDetails(connector, config, ref traceLog);
                        _accessToken = ec.Entities[0].Attributes["lorleza_accesstoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_accesstoken"] : null;
                        _refreshToken = ec.Entities[0].Attributes["lorleza_refreshtoken"] != null ? (string)ec.Entities[0].Attributes["lorleza_refreshtoken"] : null;
                        objSPService = new SPService(connector.absolute_url, _accessToken, _refreshToken, connector, _crmUrl);
                        // Replaces the default object with the one returned by the App variant.
                        groups = objSPService.RetrieveGroupsFromFolder_App(connector, ec.Entities[0].Id, relativeUrl, _accessToken, config);
                        // Reads groups.d.results.Count. If d or results is null here, the
                        // resulting NullReferenceException is caught below and rethrown as
                        // InvalidPluginExecutionException.
                        Utility.SetTrace($"{groups.d.results.Count} grpsAnm", config, ref traceLog);
                        break;
                    case AuthType.Credential:
                        // Credential service built from connector fields.
                        objSPService = new SPService(connector.id, connector.secret, connector.absolute_url);
                        // Unlike the App path, this path writes no count trace.
                        groups = objSPService.RetrieveGroupsFromFolder(relativeUrl, config);
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Exit trace, then rethrow with the message only.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rewrapped with the same message-selection rule.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Also catches a null dereference from the count trace on the App path.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // The retrieved groups, or the empty default when neither case ran.
            return groups;
        }

        /// <summary>
        /// Queries the connection-detail records whose lorleza_user equals
        /// connector.authenticatedby and where both tokens are set, sorted by lorleza_name
        /// ascending. Every App path reads Entities[0], so of rows named "B" and "A" the row "A" is
        /// used. The full collection is returned unchecked, so an empty result becomes the caller's
        /// index error.
        /// </summary>
        public EntityCollection RetrieveConnectionDetails(Connector connector, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Used in the entry trace and in the exit traces.
            string methodName = "RetrieveConnectionDetails";

            // Set only by a successful RetrieveMultiple; every failure path throws instead of
            // returning.
            EntityCollection ec = null;
            string fetchxml = "";
            try
            {
                // Entry trace written before the query is built.
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The two not-null conditions guarantee that both token attributes are present in
                // every returned row, which lets the callers index them directly.
                // SecurityElement.Escape turns <, >, &, quote and apostrophe into XML entities, so
                // the user value cannot end the single-quoted value attribute or change the
                // filter.
                fetchxml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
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

                // Runs through the organization service held in config; a fault from it is caught
                // by the first catch below.
                ec = config.Service.RetrieveMultiple(new FetchExpression(fetchxml));
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Exit trace, then the fault message is rethrown as
                // InvalidPluginExecutionException.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Rewrapped with the same rule as the public methods, so their catches see this
                // type and rewrap it once more.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a formatting or service error, is converted the same
                // way.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // The possibly empty collection; callers read Entities[0] without checking the count.
            return ec;
        }

        #endregion
    }
}
