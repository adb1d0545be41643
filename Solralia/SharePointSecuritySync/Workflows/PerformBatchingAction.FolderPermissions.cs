/*
 * Grants SharePoint folder access for a Dataverse record in two passes, first to groups and then
 * to the record owner's SharePoint user. AssignGroupToFolderInSP loads the connector row and picks
 * group records either by business unit or by running the caller's fetchXml. It hands them to
 * AssignGroupToFolderAndUpdateGroupInCRM and then calls WorkOnUsersHavingUserLevelPrevillage. That
 * method uses getDetailsOfOwner to find the owner's SharePoint user id and a user-level privilege
 * name, maps the name to a read or write permission id through RetrievePermissionRecords, and
 * calls Core.AssignGroupOrUserToFolder. The four methods with try blocks append to one ref
 * StringBuilder trace and rethrow every failure as InvalidPluginExecutionException.
 */
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using static Solralia.SharePointSecuritySync.Workflows.Helper.WorkFlowExtensions;
namespace Solralia.SharePointSecuritySync.Workflows
{
    public partial class PerformBatchingAction
    {
        /// <summary>
        /// create group in sharepoint, assign folder, and assign permission to group
        /// </summary>
        /// <param name="actionDetails"></param>
        /// <param name="syncStatusCollection"></param>
        /// <param name="entityConfig">Entity lookup in connector</param>
        /// <param name="fetchXml">FetchXml</param>
        /// <param name="processedRecords">processed Wf records</param>
        /// <param name="config"></param>
        public bool AssignGroupToFolderInSP(ActionDetails actionDetails, EntityCollection syncStatusCollection, Guid entityConfig, string fetchXml, int processedRecords, OptionSetValue message, WorkflowConfig config)
        {
            // PluginName only labels trace lines and the exit trace written before rethrowing, so
            // renaming it changes log text and nothing else.
            string PluginName = "AssignGroupToFolderInSP";
            string CLevelEntityName = string.Empty;
            string entitylogicalname = string.Empty;
            EntityCollection ownerCollection = null;
            EntityCollection connectorCollection = null;
            string logicalname = string.Empty;
            bool bReturn = false;
            StringBuilder traceLog = new StringBuilder();
            Connector connector = new Connector();
            string bussinessunit = string.Empty;
            try
            {
                Utility.SetTrace("Inside AssignGroupToFolderInSP", config, ref traceLog);
                // The connector lookup result gates the whole method: when it is null nothing runs
                // and false is returned, but when it is non-null the code below reads Entities[0]
                // without checking the count.
                connectorCollection = RetrieveConnectorRecord(entityConfig, config, ref traceLog);
                Utility.SetTrace("connectorCollection", config, ref traceLog);
                if (connectorCollection != null)
                {
                    Utility.SetTrace("connectorCollection got", config, ref traceLog);
                    // A connector row without lorleza_connectorid yields Guid.Empty, which is
                    // still passed on to every later lookup and filter rather than stopping the
                    // flow.
                    Guid connectorId = connectorCollection.Entities[0].Contains("lorleza_connectorid") ? new Guid(connectorCollection.Entities[0].Attributes["lorleza_connectorid"].ToString()) : Guid.Empty;
                    Utility.SetTrace(string.Format("Inside connectorId {0} {1}", PluginName, connectorId), config, ref traceLog);
                    // The business-unit path is taken only when role details are present and
                    // processedRecords is exactly 1; for example, processedRecords 2 with role
                    // details still falls to the fetchXml path.
                    if (actionDetails.entityAndRoles != null && processedRecords == 1)
                        {
                        Utility.SetTrace(string.Format("Inside BU 1"), config, ref traceLog);
                        Utility.SetTrace(string.Format("BU - {0}", actionDetails.entityAndRoles.BusinessUnit), config, ref traceLog);
                        bussinessunit = actionDetails.entityAndRoles.BusinessUnit;
                        // The location string is lower-cased before it is used for the group
                        // lookup; bussinessunit is captured here so it can be passed on below, and
                        // stays empty on the other path.
                        ownerCollection = GetOrgGroupDependOnBU(actionDetails.parentLocRelativeUrl.ToLower(), connectorId, ownerCollection, actionDetails.entityAndRoles.BusinessUnit, config, ref traceLog);
                    }
                    else
                    {
                        Utility.SetTrace(string.Format("Inside BU 2 {0}", fetchXml), config, ref traceLog);
                        // On this path the groups come from running the caller's fetchXml, so the
                        // shape of that query decides which group rows flow into the assignment
                        // step.
                        ownerCollection = GetGroupDependOnOwner(fetchXml, config, ref traceLog);
                    }
                    // With no group rows the method returns false and the user-level owner step
                    // below is skipped as well.
                    if (ownerCollection != null && ownerCollection.Entities.Count > 0)
                    {
                        if (processedRecords == 1)
                        {
                            // For the first processed record the group list is replaced by the
                            // result of GetOrgGroupDependOnOwner, which receives the current list
                            // as input; later records keep the list as fetched.
                            ownerCollection = GetOrgGroupDependOnOwner(actionDetails.parentLocRelativeUrl.ToLower(), connectorId, ownerCollection, config, ref traceLog);
                        }
                        logicalname = actionDetails.entityName;
                        Utility.SetTrace(string.Format("Inside {0} relativeUrl {1}", PluginName, logicalname), config, ref traceLog);

                        // parentLocRelativeUrl is passed here without lower-casing, while the
                        // privilege lookup on the next line gets the lower-cased form.
                        string primaryFieldName = GetEntityPrimaryField(Convert.ToString(actionDetails.parentLocRelativeUrl), config, ref traceLog);
                        // getDetailsOfOwner later reads the first two entries of this list as
                        // privilege ids, so it must hold at least two items or the owner step
                        // fails and is rethrown as InvalidPluginExecutionException.
                        List<SecurityPrivilegeMetadata> prevRequest = GetPrivilagesData(actionDetails.parentLocRelativeUrl.ToLower(), config, ref traceLog);

                        // The method's return value is the result of the group assignment alone;
                        // the owner step after it does not change bReturn but can still throw.
                        bReturn = AssignGroupToFolderAndUpdateGroupInCRM(ownerCollection, logicalname, actionDetails.parentLocRelativeUrl, fetchXml, connectorId, connectorCollection, processedRecords, message, actionDetails.entityLogicalName, actionDetails.supportedEntityLogicalName, bussinessunit, config, ref traceLog, "");
                        // Arguments are positional: parentLocRelativeUrl fills the parameter named
                        // entityName and actionDetails.entityName fills the one named relativeUrl.
                        // regardingId must parse as a Guid or the Guid constructor throws.
                        WorkOnUsersHavingUserLevelPrevillage(prevRequest, new Guid(actionDetails.regardingId), actionDetails.parentLocRelativeUrl, primaryFieldName, logicalname, connectorId, connectorCollection, config, ref traceLog);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Each catch writes an exit trace and rethrows a new
                // InvalidPluginExecutionException carrying only a message, preferring the inner
                // exception's message when there is one; the same pattern is repeated in every
                // method below that has a try block.
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException efv)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((efv.InnerException != null && efv.InnerException.Message != null) ? efv.InnerException.Message : efv.Message);
            }
            catch (Exception e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((e.InnerException != null && e.InnerException.Message != null) ? e.InnerException.Message : e.Message);
            }
            // Reached only when nothing threw; false here means no connector row or no group rows
            // were found.
            return bReturn;
        }

        /// <summary>
        /// Uses reflection over the public properties of the object's runtime type, looking only at
        /// string-typed ones. It returns true at the first string that is null or empty. An object
        /// with no string properties, or with all of them filled, gives false. A null argument
        /// throws before the loop.
        /// </summary>
        private bool IsAnyNullOrEmpty(object myObject)
        {
            foreach (PropertyInfo pi in myObject.GetType().GetProperties())
            {
                if (pi.PropertyType == typeof(string))
                {
                    // Non-string properties are skipped entirely, so a null list or zero number
                    // never makes the result true.
                    string value = (string)pi.GetValue(myObject);
                    if (string.IsNullOrEmpty(value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Grants the SharePoint user of the record owner Read or Write permission on the folder,
        /// depending on the owner's user-level privilege.
        /// </summary>
        /// <param name="prvData">privilage Data</param>
        /// <param name="regardingId">Guid id of Regarding</param>
        /// <param name="entityName">entity on which we work</param>
        /// <param name="primaryFieldName">primaryfield(Uniqueidentifier) of entity on which we work</param>
        /// <param name="relativeUrl">relative url</param>
        /// <param name="connectorId">connector id</param>
        /// <param name="connectorCollection">connector Collection</param>
        /// <param name="config"></param>
        internal void WorkOnUsersHavingUserLevelPrevillage(List<SecurityPrivilegeMetadata> prvData, Guid regardingId, string entityName, string primaryFieldName, string relativeUrl, Guid connectorId, EntityCollection connectorCollection, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string PluginName = "WorkOnUsersHavingUserLevelPrevillage";
            EntityCollection ownerCollection = null;
            string permission = string.Empty;
            PrimaryEntityAttributes primaryEntityAttribute = null;
            string ownerId = string.Empty;
            string privilegeName = string.Empty;
            Connector connector = new Connector();
            Core coreObj = new Core();
            GroupOfFolder folder = new GroupOfFolder();
            string[] oids = new string[0];
            try
            {
                // The connector fields are rebuilt from the first connector row. The absolute URL
                // is read as an AliasedValue, so it must come from a joined entity aliased aq in
                // the connector query. Missing or null attributes become null rather than failing.
                connector.absolute_url = connectorCollection.Entities[0].Contains("aq.absoluteurl") && connectorCollection.Entities[0].Attributes["aq.absoluteurl"] != null ? ((AliasedValue)connectorCollection.Entities[0].Attributes["aq.absoluteurl"]).Value.ToString() : null;
                // A missing auth type falls back to 0 before the cast to AuthType.
                connector.auth_type_value = (AuthType)((connectorCollection.Entities[0].Contains("lorleza_authtype") && connectorCollection.Entities[0].Attributes["lorleza_authtype"] != null) ? ((OptionSetValue)connectorCollection.Entities[0].Attributes["lorleza_authtype"]).Value : 0);
                connector.id = connectorCollection.Entities[0].Contains("lorleza_id") && connectorCollection.Entities[0].Attributes["lorleza_id"] != null ? (string)connectorCollection.Entities[0].Attributes["lorleza_id"] : null;
                connector.secret = connectorCollection.Entities[0].Contains("lorleza_passwordsecret") && connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                // connector_id is the row's own Id as a string, and that string is the value
                // getDetailsOfOwner filters lorleza_connector on.
                connector.connector_id = connectorCollection.Entities[0].Id.ToString();
                connector.authenticatedby = (connectorCollection.Entities[0].Contains("lorleza_authenticatedby") && connectorCollection.Entities[0].Attributes["lorleza_authenticatedby"] != null) ? ((EntityReference)connectorCollection.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;
                // primaryFieldName is parsed into PrimaryEntityAttributes, and its Id is used as
                // the join column from the regarding entity in the owner queries.
                primaryEntityAttribute = Helper.WorkFlowExtensions.Deserialize<PrimaryEntityAttributes>(primaryFieldName);
                // The returned rows are the owner's SharePoint user id joined with user-depth
                // privilege rows; both parts are needed to choose read or write below.
                ownerCollection = getDetailsOfOwner(prvData, regardingId, entityName, primaryEntityAttribute.Id, connector.connector_id, config, ref traceLog);
                if (ownerCollection != null)
                {
                    int countOfColl = ownerCollection.Entities.Count;
                    Utility.SetTrace(string.Format("Inside {0} countOfColl {1}", PluginName, countOfColl), config, ref traceLog);
                    // No row with a matching privilege means the owner holds neither privilege at
                    // user depth, so the code falls back to the owner's SharePoint user alone.
                    if (countOfColl == 0)
                    {
                        ownerCollection = getOwnerIdOfRecord(regardingId, entityName, primaryEntityAttribute.Id, connector, config, ref traceLog);
                        if (ownerCollection.Entities.Count > 0)
                        {
                            Utility.SetTrace(string.Format("Inside {0} countOfColl {1}", PluginName, ownerCollection.Entities.Count), config, ref traceLog);
                            ownerId = ownerCollection.Entities[0].Contains("SPUser.lorleza_sharepointuserid") ? Convert.ToString(((AliasedValue)ownerCollection.Entities[0].Attributes["SPUser.lorleza_sharepointuserid"]).Value) : string.Empty;
                            // In the fallback the owner always gets read, whatever the owner's
                            // roles are.
                            privilegeName = "read";
                        }
                    }
                    else
                    {
                        // When rows exist, the last row decides. Because getDetailsOfOwner appends
                        // its second query's rows after the first's, a match found directly on the
                        // user's role wins over one found through the parent role. For example,
                        // with 3 rows, index 2 is used.
                        ownerId = ownerCollection.Entities[countOfColl - 1].Contains("SPUser.lorleza_sharepointuserid") ? Convert.ToString(((AliasedValue)ownerCollection.Entities[countOfColl - 1].Attributes["SPUser.lorleza_sharepointuserid"]).Value) : string.Empty;
                        // The privilege name is taken from the prv alias; a row without it leaves
                        // an empty name, which then maps to write below.
                        privilegeName = ownerCollection.Entities[countOfColl - 1].Contains("prv.name") ? Convert.ToString(((AliasedValue)ownerCollection.Entities[countOfColl - 1].Attributes["prv.name"]).Value) : string.Empty;
                    }
                }
                // Any name containing "read" in lower case gets read; everything else gets write,
                // including an empty name when the owner collection was null.
                if (privilegeName.ToLower().Contains("read"))
                {
                    permission = RetrievePermissionRecords(connectorId, "read", config, ref traceLog);
                }
                else
                {
                    permission = RetrievePermissionRecords(connectorId, "write", config, ref traceLog);
                }
                // Both values are required: an owner without a SharePoint user id or a connector
                // without a matching permission record leaves the folder unchanged, with no error.
                if (!string.IsNullOrEmpty(ownerId) && !string.IsNullOrEmpty(permission))
                {
                    // The folder path passed here is the relativeUrl parameter, which the caller
                    // fills with actionDetails.entityName.
                    coreObj.AssignGroupOrUserToFolder(connector, relativeUrl, ownerId, permission, config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException efv)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((efv.InnerException != null && efv.InnerException.Message != null) ? efv.InnerException.Message : efv.Message);
            }
            catch (Exception e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((e.InnerException != null && e.InnerException.Message != null) ? e.InnerException.Message : e.Message);
            }

        }

        /// <summary>
        /// Returns the lorleza_permissionid of one lorleza_ssspermission record under the given
        /// connector whose name contains permissionName, or an empty string when none matches.
        /// </summary>
        internal string RetrievePermissionRecords(Guid connectorId, string permissionName, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string PluginName = "RetrievePermissionRecords : ";
            EntityCollection permissionRecords = null;
            string recordid = string.Empty;
            String _strFetchXml = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", PluginName), config, ref traceLog);

                // The like pattern wraps the name in wildcards, so "read" matches any permission
                // name containing it; results are sorted by name ascending and only the first is
                // used, so with two matches the one whose name sorts first wins.
                _strFetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='lorleza_ssspermission'>
                            <attribute name='lorleza_name' />
                            <attribute name='createdon' />
                            <attribute name='lorleza_permissionid' />
                            <attribute name='lorleza_ssspermissionid' />
                            <order attribute='lorleza_name' descending='false' />
                            <filter type='and'>
                            <condition attribute='lorleza_name' operator='like'  value='%{0}%' />
                            </filter>
                            <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' link-type='inner' alias='ad'>
                            <filter type='and'>
                            <condition attribute='lorleza_connectorid' operator='eq'  value='{1}' />
                            </filter>
                            </link-entity>
                            </entity>
                            </fetch>", permissionName, connectorId);
                // The query runs through config.Service with the caller's identity and privileges.
                permissionRecords = config.Service.RetrieveMultiple(new FetchExpression(_strFetchXml));
                if (permissionRecords.Entities.Count > 0)
                {
                    // The permission id is returned as stored text; a matching row without that
                    // attribute also yields an empty string, which the caller treats the same as
                    // no match.
                    recordid = permissionRecords.Entities[0].Contains("lorleza_permissionid") ? Convert.ToString(permissionRecords.Entities[0].Attributes["lorleza_permissionid"]) : string.Empty;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException efv)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((efv.InnerException != null && efv.InnerException.Message != null) ? efv.InnerException.Message : efv.Message);
            }
            catch (Exception e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((e.InnerException != null && e.InnerException.Message != null) ? e.InnerException.Message : e.Message);
            }
            // Empty string means no matching record; WorkOnUsersHavingUserLevelPrevillage then
            // skips the assignment.
            return recordid;
        }

        /// <summary>
        /// Retrieves the SharePoint user and user-level privileges of the owner of the record's document location.
        /// </summary>
        /// <param name="prvData"></param>
        /// <param name="regardingId"></param>
        /// <param name="entityName"></param>
        /// <param name="primaryFieldName"></param>
        /// <param name="connectorId"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        internal EntityCollection getDetailsOfOwner(List<SecurityPrivilegeMetadata> prvData, Guid regardingId, string entityName, string primaryFieldName, string connectorId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            EntityCollection entityColl = null;
            EntityCollection entityColl2 = null;
            string PluginName = "getDetailsOfOwner";
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", PluginName), config, ref traceLog);
                // The first query starts from the record's document location, joins to the record
                // through its primary column, and then to the owning user, who must be enabled and
                // have an Azure AD object id. It joins a connection detail holding a SharePoint
                // user id for this connector and walks the user's roles through the outer-joined
                // parent root role to its role privileges. Only depth mask 1 rows for the two
                // given privilege ids are kept. Both ids come from prvData, so the list needs at
                // least two entries.
                string entityconnectionRequest = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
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
                                    <condition attribute='regardingobjectid' operator='eq' value='{0}' />
                                  </filter>
                                  <link-entity name='{1}' from='{2}' to='regardingobjectid' link-type='inner' alias='ae'>
                                    <link-entity name='systemuser' from='systemuserid' to='owninguser' link-type='inner' alias='user'>
                                      <filter type='and'>
                                        <condition attribute='accessmode' operator='eq' value='0' />
                                        <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                        <condition attribute='isdisabled' operator='eq' value='0' />
                                      </filter>
                                        <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                          <attribute name='lorleza_sharepointuserid' />
                                          <filter type='and'>
                                            <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                            <condition attribute='lorleza_connector' operator='eq' value='{3}' />
                                          </filter>
                                        </link-entity>
                                      <link-entity name='systemuserroles' from='systemuserid' to='systemuserid' visible='false' intersect='true'>
                                        <link-entity name='role' from='roleid' to='roleid' alias='role'>
                                          <link-entity name='role' from='roleid' to='parentrootroleid' link-type='outer' alias='parentrole'>
                                            <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' alias='roleprv'>
                                              <attribute name='privilegedepthmask' />
                                                <filter type='or'>
                                                    <condition attribute='privilegedepthmask' operator='eq' value='1' />
                                                </filter>
                                                <link-entity name='privilege' from='privilegeid' to='privilegeid' alias='prv'>
                                                    <attribute name='name' />
                                                    <attribute name='privilegeid' />
                                                    <filter type='and'>
                                                        <condition attribute='privilegeid' operator='in'>
                                                            <value>
                                                            {4}
                                                            </value>
                                                            <value>
                                                            {5}
                                                            </value>
                                                        </condition>
                                                    </filter>
                                                </link-entity>
                                            </link-entity>
                                          </link-entity>
                                        </link-entity>
                                      </link-entity>
                                    </link-entity>
                                  </link-entity>
                                </entity>
                              </fetch>", regardingId, entityName, primaryFieldName, connectorId, Convert.ToString(prvData[0].PrivilegeId), Convert.ToString(prvData[1].PrivilegeId));

                // The first result set becomes the collection that is returned; rows from the
                // second query are appended to it.
                entityColl = config.Service.RetrieveMultiple(new FetchExpression(entityconnectionRequest));
                // The second query matches the first except that role privileges are joined
                // straight to the user's role instead of to its parent root role, so privileges
                // granted on the role itself are found here.
                string entityconnectionRequest2 = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true' >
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
                                <condition attribute='regardingobjectid' operator='eq' value='{0}' />
                                </filter>
                                <link-entity name='{1}' from='{2}' to='regardingobjectid' link-type='inner' alias='ae' >
                                 <link-entity name='systemuser' from='systemuserid' to='owninguser' link-type='inner' alias='user' >
                                <filter type='and' >
                                <condition attribute='accessmode' operator='eq' value='0' />                                
                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                <condition attribute='isdisabled' operator='eq' value='0' />
                                </filter>
                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                <attribute name='lorleza_sharepointuserid' />
                                <filter type='and'>
                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                <condition attribute='lorleza_connector' operator='eq' value='{3}' />
                                </filter>
                                </link-entity>
                                <link-entity name='systemuserroles' from='systemuserid' to='systemuserid' visible='false' intersect='true' >
                                <link-entity name='role' from='roleid' to='roleid' alias='role' >
                                <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' alias='roleprv' >
                                <attribute name='privilegedepthmask' />
                                <filter type='or' >
                                <condition attribute='privilegedepthmask' operator='eq' value='1' />
                                </filter>
                                <link-entity name='privilege' from='privilegeid' to='privilegeid' alias='prv' >
                                <attribute name='name' />
                                <attribute name='privilegeid' />
                                <filter type='and' >
                                <condition attribute='privilegeid' operator='in' >
                                <value>
                                 {4}
                                </value>
                                <value>
                                 {5}
                                </value>
                                </condition>
                                </filter>
                                </link-entity>
                                </link-entity>
                                </link-entity>
                                </link-entity>
                                </link-entity>
                                </link-entity>
                                </entity>
                                </fetch>", regardingId, entityName, primaryFieldName, connectorId, Convert.ToString(prvData[0].PrivilegeId), Convert.ToString(prvData[1].PrivilegeId));
                // distinct applies only within each query, so a row returned by both queries
                // appears twice in the merged result.
                entityColl2 = config.Service.RetrieveMultiple(new FetchExpression(entityconnectionRequest2));

                if (entityColl2 != null)
                {

                    for (int i = 0; i < entityColl2.Entities.Count; i++)
                    {
                        // Appending keeps the first query's rows in front, which is why the caller
                        // reading the last row favours a row from this second query when there is
                        // one.
                        entityColl.Entities.Add(entityColl2.Entities[i]);

                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException efv)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((efv.InnerException != null && efv.InnerException.Message != null) ? efv.InnerException.Message : efv.Message);
            }
            catch (Exception e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", PluginName), config, ref traceLog);
                throw new InvalidPluginExecutionException((e.InnerException != null && e.InnerException.Message != null) ? e.InnerException.Message : e.Message);
            }
            // The returned collection can be empty but is not null when both queries succeed.
            return entityColl;
        }
    }
}
