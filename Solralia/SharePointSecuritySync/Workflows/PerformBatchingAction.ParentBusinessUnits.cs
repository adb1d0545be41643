/*
 * Grants permissions on a SharePoint folder to a set of group records, then links those groups to
 * the matching groups of the parent business unit. AssignGroupToFolderAndUpdateGroupInCRM builds a
 * connector from the first connector row. It can capture the folder's existing role assignments,
 * reset and break inheritance, and re-apply them before assigning each group row to the folder. It
 * then finds the parent unit's groups through GetGroupDependOnParentBU and saves the identical
 * query text from GetGroupDependOnParentBUFetchXml on the batching record the workflow runs on.
 * Every method traces its entry and rethrows any failure as an InvalidPluginExecutionException
 * carrying the inner exception's message when there is one.
 */
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Workflows
{
    public partial class PerformBatchingAction
    {
        /// <summary>
        /// Returns true only when a parent business unit was resolved and its group query ran. In
        /// that case the parent groups are linked to the rows of groupCollection and the batching
        /// record's fetch XML is replaced. Without a parent unit it returns false. When
        /// processRecords is 1, role assignments already on the folder are also carried over for
        /// the connector's listed group and user IDs.
        /// </summary>
        internal bool AssignGroupToFolderAndUpdateGroupInCRM(EntityCollection groupCollection, string relativeUrl, string entityName, string fetchXml, Guid connectorId, EntityCollection connectorCollection, int processRecords, OptionSetValue message, string ownerLogicalName, string ownerSupportedLogicalName, string currentBU, WorkflowConfig config, ref StringBuilder traceLog, string syncStatusId = "")
        {
            // Name used in the trace messages written on entry and on failure.
            string ss = "AssignGroupToFolderAndUpdateGroupInCRM";
            string csGroupId = string.Empty;
            Guid groupTypeId =Guid.Empty;
            string permissionId = string.Empty;
            Guid parentBusinessUnitId = Guid.Empty;
            AliasedValue _aliasGroupId = null;
            AliasedValue _aliasGroupTypeId = null;
            AliasedValue _aliasPermissionId = null;
            EntityCollection parentBusinessUnitSharepointGroup = null;
            string parentBusinessUnitFetchForBatchUpdate = string.Empty;
            bool isFolderBasicPermission = false;
            Core core = new Core();
            Connector connectorEntity = new Connector();
            GroupOfFolder groupFolders = new GroupOfFolder();
            // Starts empty rather than null, so the Length check below is safe when no IDs are
            // configured.
            string[] grpOrUserIdsArray = new string[] { };
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", ss), config, ref traceLog);
                // This key is read by indexer without a Contains check, so the connector query
                // must always return the aliased absolute URL column.
                connectorEntity.absolute_url = connectorCollection.Entities[0].Attributes["aq.absoluteurl"] != null ? ((AliasedValue)(connectorCollection.Entities[0].Attributes["aq.absoluteurl"])).Value.ToString() : null;
                // A missing or null auth type becomes 0 cast to AuthType, so whatever member 0
                // maps to is used by default.
                connectorEntity.auth_type_value = (AuthType)(connectorCollection.Entities[0].Attributes.Contains("lorleza_authtype") && connectorCollection.Entities[0].Attributes["lorleza_authtype"] != null ? ((OptionSetValue)(connectorCollection.Entities[0].Attributes["lorleza_authtype"])).Value : 0);
                connectorEntity.id = connectorCollection.Entities[0].Attributes.Contains("lorleza_id") && connectorCollection.Entities[0].Attributes["lorleza_id"] != null ? (string)connectorCollection.Entities[0].Attributes["lorleza_id"] : string.Empty;
                connectorEntity.secret = connectorCollection.Entities[0].Attributes.Contains("lorleza_passwordsecret") && connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                connectorEntity.connector_id = connectorCollection.Entities[0].Id.ToString();
                connectorEntity.authenticatedby = connectorCollection.Entities[0].Attributes.Contains("lorleza_authenticatedby") && connectorCollection.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)(connectorCollection.Entities[0].Attributes["lorleza_authenticatedby"])).Id.ToString() : null;
                // Only key presence is checked here, so a present but null value gives null, which
                // the IsNullOrEmpty tests below treat the same as empty.
                connectorEntity.grpids = connectorCollection.Entities[0].Attributes.Contains("lorleza_groupid") ? (string)connectorCollection.Entities[0].Attributes["lorleza_groupid"] : string.Empty;
                connectorEntity.userids = connectorCollection.Entities[0].Attributes.Contains("lorleza_userid") ? (string)connectorCollection.Entities[0].Attributes["lorleza_userid"] : string.Empty;

                Utility.SetTrace(string.Format("processRecords {0}", processRecords), config, ref traceLog);
                // The capture-and-restore of existing folder permissions only happens in this
                // mode; other values skip straight to assigning the group rows.
                if (processRecords == 1)
                {
                    Utility.SetTrace(string.Format("grpids {0} userId {1}", connectorEntity.grpids, connectorEntity.userids), config, ref traceLog);

                    string grpOrUserId = string.Empty;
                    // Merges the two comma-separated lists. For example, grpids "5,7" and userids
                    // "12" give "5,7,12" and an array of three IDs. If both are empty, grpOrUserId
                    // stays empty and nothing is captured.
                    if (string.IsNullOrEmpty(connectorEntity.grpids) && !string.IsNullOrEmpty(connectorEntity.userids))
                    {
                        grpOrUserId = connectorEntity.userids;
                    }
                    else if (!string.IsNullOrEmpty(connectorEntity.grpids) && string.IsNullOrEmpty(connectorEntity.userids))
                    {
                        grpOrUserId = connectorEntity.grpids;
                    }
                    else if (!string.IsNullOrEmpty(connectorEntity.grpids) && !string.IsNullOrEmpty(connectorEntity.userids))
                    {
                        grpOrUserId = connectorEntity.grpids + "," + connectorEntity.userids;
                    }

                    if (!string.IsNullOrEmpty(grpOrUserId))
                    {
                        // Entries are not trimmed, so IDs must be stored without spaces around the
                        // commas to match PrincipalId.ToString() below.
                        grpOrUserIdsArray = grpOrUserId.Split(',');
                    }
                    if (grpOrUserIdsArray.Length > 0)
                    {
                        // Fetched before any reset or break of inheritance, so the assignments can
                        // be re-applied after those calls change the folder.
                        groupFolders = core.GetGroupsFromFolder(connectorEntity, relativeUrl, config, ref traceLog);
                        if (groupFolders.d.results.Count > 0)
                        {
                            // Keeps only role assignments whose principal appears in the
                            // configured list; every other principal on the folder is ignored.
                            groupFolders.d.results = groupFolders.d.results.Where(s => grpOrUserIdsArray.Contains(s.PrincipalId.ToString())).ToList();
                        }
                    }
                    bool hasUniqueRoleAssignments = core.CheckAlreadyBreakInheritedFolder(connectorEntity, relativeUrl, config, ref traceLog);
                    Utility.SetTrace("hasUniqueRoleAssignments." + hasUniqueRoleAssignments.ToString(), config, ref traceLog);
                    // A folder that already has unique permissions is reset and broken again only
                    // when owner and supported owner are both systemuser or both team. For any
                    // other pairing, its current permissions are left as they are.
                    if (hasUniqueRoleAssignments)
                    {
                        if ((ownerLogicalName.ToLower() == "systemuser" && ownerSupportedLogicalName.ToLower() == "systemuser") || (ownerLogicalName.ToLower() == "team" && ownerSupportedLogicalName.ToLower() == "team"))
                        {
                            Utility.SetTrace(string.Format("owner and subowner {0} & {1}", ownerLogicalName.ToLower(), ownerSupportedLogicalName.ToLower()), config, ref traceLog);
                            core.ResetRoleInheritanceOfSPFolder(connectorEntity, relativeUrl, config, ref traceLog);
                            // A path of exactly four segments, such as "a/b/c/d", first has
                            // inheritance broken on its two-segment prefix "a/b", then on the full
                            // path. Other depths only break the full path.
                            var arrayForFolderPath = relativeUrl.Split('/');
                            if (arrayForFolderPath.Length == 4)
                            {
                                core.BreakInheritanceOfSPFolder(connectorEntity, arrayForFolderPath[0] + "/" + arrayForFolderPath[1], config, ref traceLog);
                            }
                            core.BreakInheritanceOfSPFolder(connectorEntity, relativeUrl, config, ref traceLog);
                        }
                    }
                    else
                    {
                        var arrayForFolderPath = relativeUrl.Split('/');
                        if (arrayForFolderPath.Length == 4)
                        {
                            core.BreakInheritanceOfSPFolder(connectorEntity, arrayForFolderPath[0] + "/" + arrayForFolderPath[1], config, ref traceLog);
                        }
                        core.BreakInheritanceOfSPFolder(connectorEntity, relativeUrl, config, ref traceLog);
                    }

                    // Guarded by the same condition that filled groupFolders. When no IDs were
                    // configured, the freshly constructed GroupOfFolder is never dereferenced
                    // here.
                    if (!string.IsNullOrEmpty(grpOrUserId))
                    {
                        Utility.SetTrace(string.Format("grps.d.results.Count 1 {0}", groupFolders.d.results.Count), config, ref traceLog);
                        if (groupFolders.d.results.Count > 0)
                        {
                            Utility.SetTrace(string.Format("grps.d.results.Count {0}", groupFolders.d.results.Count), config, ref traceLog);
                            // Re-applies each captured principal with each of its role
                            // definitions, one call per pair. A principal with two bindings gives
                            // two assignments.
                            for (int i = 0; i < groupFolders.d.results.Count; i++)
                            {
                                for (int j = 0; j < groupFolders.d.results[i].RoleDefinitionBindings.results.Count; j++)
                                {
                                    core.AssignGroupOrUserToFolder(connectorEntity, relativeUrl, groupFolders.d.results[i].PrincipalId.ToString(), groupFolders.d.results[i].RoleDefinitionBindings.results[j].Id.ToString(), config, ref traceLog);
                                }
                            }
                        }
                    }
                }

                if (groupCollection != null)
                {
                    // Each row assigns its group to the folder with its own permission ID. If a
                    // row lacks one of the aliased values, the value from the previous row is
                    // used.
                    for (int i = 0; i < groupCollection.Entities.Count; i++)
                    {
                        _aliasGroupId = groupCollection.Entities[i].Attributes["group.lorleza_groupid"] != null ? (AliasedValue)(groupCollection.Entities[i].Attributes["group.lorleza_groupid"]) : null;
                        if (_aliasGroupId != null)
                        {
                            csGroupId = Convert.ToString(_aliasGroupId.Value);
                        }
                        _aliasGroupTypeId = groupCollection.Entities[i].Attributes["group.lorleza_sssgroupid"] != null ? (AliasedValue)(groupCollection.Entities[i].Attributes["group.lorleza_sssgroupid"]) : null;
                        if (_aliasGroupTypeId != null)
                        {
                            groupTypeId = new Guid(Convert.ToString(_aliasGroupTypeId.Value));
                        }
                        _aliasPermissionId = groupCollection.Entities[i].Attributes["group.lorleza_permissionid"] != null ? (AliasedValue)(groupCollection.Entities[i].Attributes["group.lorleza_permissionid"]) : null;
                        if (_aliasPermissionId != null)
                        {
                            permissionId = Convert.ToString(_aliasPermissionId.Value);
                        }
                        // Always read from the first row, so every iteration resolves the same
                        // parent. It tries the aliased bunit column first, then a direct
                        // parentbusinessunitid, and finally looks the parent up from currentBU.
                        parentBusinessUnitId = groupCollection.Entities[0].Attributes.Contains("bunit.parentbusinessunitid") ? ((EntityReference)(object)((AliasedValue)groupCollection.Entities[0].Attributes["bunit.parentbusinessunitid"]).Value).Id : (groupCollection.Entities[0].Attributes.Contains("parentbusinessunitid") ? ((EntityReference)groupCollection.Entities[0].Attributes["parentbusinessunitid"]).Id : GetParentBusinessUnit(currentBU, ref traceLog, config));

                        Utility.SetTrace(string.Format("{0} - {1} grp str", i, parentBusinessUnitId), config, ref traceLog);
                        core.AssignGroupOrUserToFolder(connectorEntity, relativeUrl, csGroupId, permissionId, config, ref traceLog);
                    }
                    // If groupCollection has no rows, parentBusinessUnitId stays Guid.Empty. The
                    // query below then returns null, the fetch XML is empty, and the method
                    // returns false.
                    parentBusinessUnitSharepointGroup = GetGroupDependOnParentBU(parentBusinessUnitId, entityName, connectorId, config, ref traceLog);
                    parentBusinessUnitFetchForBatchUpdate = GetGroupDependOnParentBUFetchXml(parentBusinessUnitId, entityName, connectorId, config, ref traceLog);
                    // Only a null result is tested, so an executed query with zero matches still
                    // updates the batching record and sets the return value to true.
                    if (parentBusinessUnitSharepointGroup != null)
                    {
                        for (int i = 0; i < parentBusinessUnitSharepointGroup.Entities.Count; i++)
                        {

                            Utility.SetTrace("parentBUGrp started", config, ref traceLog);
                            // Each parent unit group ID is taken from the aliased group column and
                            // passed along with the full child groupCollection.
                            UpdateGroupEntityRecordWithParentChild(groupCollection, new Guid(Convert.ToString(((AliasedValue)parentBusinessUnitSharepointGroup.Entities[i].Attributes["group.lorleza_sssgroupid"]).Value)), config, ref traceLog);
                        }
                        // Stores the parent unit query on the batching record so later processing
                        // can rerun it. It must be the same text as the query just executed.
                        UpdateBatchingRecordWithFetchXml(parentBusinessUnitFetchForBatchUpdate, config, ref traceLog);
                        isFolderBasicPermission = true;
                    }
                    Utility.SetTrace("Assign folder to Group done.", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return isFolderBasicPermission;
        }

        /// <summary>
        /// Returns the groups of the given business unit that belong to an active entity
        /// configuration for entityName and connectorId. Returns null when BUId is Guid.Empty,
        /// without calling the service.
        /// </summary>
        protected EntityCollection GetGroupDependOnParentBU(Guid BUId, string entityName, Guid connectorId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string ss = "GetGroupDependOnParentBU : ";
            string fetchXml = "";
            EntityCollection groupCollectionForParent = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", ss), config, ref traceLog);
                if (BUId != Guid.Empty)
                {
                    // Both link-entities are inner joins, so a unit with no matching group, or a
                    // group without an active matching configuration, yields no rows. The brackets
                    // in the like pattern make the underscore literal instead of a
                    // single-character wildcard. entityName is XML-escaped because it is placed
                    // inside an attribute value.
                    fetchXml = string.Format(
                                @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                <entity name='businessunit'>
                                <attribute name='name' />
                                <attribute name='parentbusinessunitid' />
                                <attribute name='businessunitid' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                <condition attribute='businessunitid' operator='eq'  value='{0}' />
                                </filter>
                                <link-entity name='lorleza_sssgroup' from='lorleza_businessunit' to='businessunitid' link-type='inner' alias='group'>
                                <attribute name='lorleza_groupid' />
                                <attribute name='lorleza_permissionid' />
                                <attribute name='lorleza_sssgroupid' />
                                <attribute name='lorleza_businessunit' />
                                <filter type='and'>
                                <condition attribute='lorleza_name' operator='like' value='%PC[_]BU%' />
                                </filter>
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='aa'>
                                <filter type='and'>
                                <condition attribute='lorleza_entityname' operator='eq' value='{1}' />
                                <condition attribute='lorleza_connector' operator='eq' value='{2}' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </link-entity>
                                </link-entity>
                                </entity>
                                </fetch>", BUId, SecurityElement.Escape(entityName), connectorId);
                    // Returned rows carry the group columns under the "group." alias prefix, which
                    // the caller relies on when reading lorleza_sssgroupid.
                    groupCollectionForParent = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return groupCollectionForParent;
        }

        /// <summary>
        /// Builds the same query as GetGroupDependOnParentBU without executing it, for storage on
        /// the batching record. The two query texts must be kept identical. Returns an empty string
        /// when BUId is Guid.Empty.
        /// </summary>
        protected string GetGroupDependOnParentBUFetchXml(Guid BUId, string entityName, Guid connectorId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string ss = "GetGroupDependOnParentBUFetchXml : ";
            string fetchXml = "";
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", ss), config, ref traceLog);
                if (BUId != Guid.Empty)
                {
                    fetchXml = string.Format(
                                @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                <entity name='businessunit'>
                                <attribute name='name' />
                                <attribute name='parentbusinessunitid' />
                                <attribute name='businessunitid' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                <condition attribute='businessunitid' operator='eq'  value='{0}' />
                                </filter>
                                <link-entity name='lorleza_sssgroup' from='lorleza_businessunit' to='businessunitid' link-type='inner' alias='group'>
                                <attribute name='lorleza_groupid' />
                                <attribute name='lorleza_permissionid' />
                                <attribute name='lorleza_sssgroupid' />
                                <attribute name='lorleza_businessunit' />
                                <filter type='and'>
                                <condition attribute='lorleza_name' operator='like' value='%PC[_]BU%' />
                                </filter>
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='aa'>
                                <filter type='and'>
                                <condition attribute='lorleza_entityname' operator='eq' value='{1}' />
                                <condition attribute='lorleza_connector' operator='eq' value='{2}' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </link-entity>
                                </link-entity>
                                </entity>
                                </fetch>", BUId, SecurityElement.Escape(entityName), connectorId);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return fetchXml;
        }

        /// <summary>
        /// Sends a sparse update containing only statuscode, so the record's other columns are left
        /// unchanged.
        /// </summary>
        internal void UpdateSyncStatusEntityRecord(Guid SyncStatusId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string ss = "UpdateSyncStatusEntityRecord";
            // Fixed status reason value written to the sync status record.
            int status = 966620003;
            Entity client = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", ss), config, ref traceLog);
                client = new Entity("lorleza_sss_syncstatus");
                client.Id = SyncStatusId;
                client["statuscode"] = new OptionSetValue(status);
                config.Service.Update(client);
                Utility.SetTrace("Sync Status record is updated.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Updates the batching record identified by the workflow's primary entity ID, so the
        /// workflow must be running on a lorleza_sss_batching record.
        /// </summary>
        internal void UpdateBatchingRecordWithFetchXml(string fetchXml, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string ss = "UpdateBatchingRecordWithFetchXml";
            Entity client = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", ss), config, ref traceLog);
                client = new Entity("lorleza_sss_batching");
                client.Id = config.WorkflowContext.PrimaryEntityId;
                // Overwrites any previously stored query. An empty string is written as is.
                client["lorleza_fetchxml"] = fetchXml;
                config.Service.Update(client);
                Utility.SetTrace("Batching is updated.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Records how deep the current workflow execution is nested by copying the context Depth
        /// into the batching record. Like the fetch XML update, it targets the workflow's primary
        /// record.
        /// </summary>
        internal void UpdateBatchingRecordWithCurrentItreation(WorkflowConfig config, ref StringBuilder traceLog)
        {
            string ss = "UpdateBatchingRecordWithCurrentItreation";
            Entity client = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", ss), config, ref traceLog);
                client = new Entity("lorleza_sss_batching");
                client.Id = config.WorkflowContext.PrimaryEntityId;
                client["lorleza_currentiteration"] = config.WorkflowContext.Depth;
                config.Service.Update(client);
                Utility.SetTrace("Batching is updated.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", ss), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
    }
}
