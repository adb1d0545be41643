/*
 * Reads and writes the connector's group records through the organization service, and builds
 * lists of users who hold chosen privileges through security roles in one business unit. A group
 * is looked up by exact name under an active entity configuration for a connector, created with a
 * name, an optional business unit and a configuration, and later updated with a users string,
 * optionally guarded by row-version concurrency. GetSRWithUsers runs two role queries, merges
 * their rows and groups them into UserList items, and GetRelatedUser narrows such a list by depth
 * mask and a permission fragment. Each method appends progress to the shared traceLog through
 * Utility.SetTrace and rethrows any failure as InvalidPluginExecutionException carrying the inner
 * exception's message when there is one.
 */
namespace Solralia.SharePointSecuritySync.Workflows
{
    #region Namespace
    using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
    using Solralia.SharePointSecuritySync.Workflows.Helper;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Security;
    using System.ServiceModel;
    using System.Text; 
    #endregion
    public partial class PerformBatchingAction
    {
        /// <summary>
        ///  Retrive all group record depend on group name condition.
        /// </summary>
        /// <param name="groupName"></param>
        /// <param name="connectorId"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        public EntityCollection RetrieveGroupDependOnGrpNameCondition(string groupName, string connectorId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Used only to label the entry and exit trace lines of this method.
            const string methodName = "RetrieveGroupDependOnGrpNameCondition";
            string fetchXML = "";
            EntityCollection groupCol = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // Selects group records whose name equals groupName exactly, inner-joined to an
                // entity configuration whose connector equals connectorId and whose statecode is
                // 0; SecurityElement.Escape turns quotes, ampersands and angle brackets into
                // entities, so a name such as R&D becomes R&amp;D and cannot break the XML. All
                // matching groups are returned, ordered by name, so several groups with one name
                // under the same connector all come back.
                fetchXML = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='lorleza_sssgroup'>
                            <attribute name='lorleza_name' />
                            <attribute name='lorleza_businessunit' />
                            <attribute name='lorleza_sssgroupid' />
                            <attribute name='lorleza_user' />
                            <order attribute='lorleza_name' descending='false' />
                            <filter type='and'>
                            <condition attribute='lorleza_name' operator='eq' value='{0}' />
                            </filter>
                            <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='ad'>
                            <filter type='and'>
                            <condition attribute='lorleza_connector' operator='eq' value='{1}' />
                            <condition attribute='statecode' operator='eq' value='0' />
                            </filter>
                            </link-entity>
                            </entity>
                            </fetch>", SecurityElement.Escape(groupName), SecurityElement.Escape(connectorId));

                // Goes through config.Service, so the query runs with whatever identity that
                // service was created for.
                groupCol = config.Service.RetrieveMultiple(new FetchExpression(fetchXML));

                Utility.SetTrace(string.Format("Got Group collection. {0}", groupCol.Entities.Count), config, ref traceLog);

                // An empty result is turned into null, so callers must test for null rather than
                // Count; a non-null return holds at least one group.
                if (groupCol.Entities.Count == 0)
                {
                    groupCol = null;
                    Utility.SetTrace("Group is null", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // The original exception type and stack trace are dropped; only the message
                // survives, taken from the inner exception when it has a non-null message and
                // otherwise from the exception itself.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException exception)
            {
                // Plugin exceptions raised inside the try are wrapped again in a new one, so the
                // message passes through unchanged when there is no inner exception.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null
                    ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception ex)
            {
                // Catches everything else, so callers only ever see
                // InvalidPluginExecutionException from this method.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
            // Either null or a collection with at least one group.
            return groupCol;
        }

        /// <summary>
        /// Create group entity record
        /// </summary>
        /// <param name="groupName"></param>
        /// <param name="businessUnit"></param>
        /// <param name="entityConfiguration"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        internal Guid CreateGroupEntityRecord(string groupName, Guid businessUnit, Guid entityConfiguration, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Only a label for the trace output; it does not need to match the method name.
            const string methodName = "CreatGroupEntityRecord";
            Entity entity = null;
            Guid groupGuid = Guid.Empty;

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                // Builds a new record holding just the columns set below; the name is written as
                // given, even when it is null or empty.
                entity = new Entity("lorleza_sssgroup");

                entity["lorleza_name"] = groupName;

                // Guid.Empty means no business unit, and the lookup column is then left unset on
                // the new record.
                if (businessUnit != Guid.Empty)
                {
                    entity["lorleza_businessunit"] = new EntityReference("businessunit", businessUnit);
                }

                // The configuration lookup is always set, with no check for Guid.Empty here, so an
                // empty id reaches the service as it is.
                entity["lorleza_entityconfiguration"] = new EntityReference("lorleza_entityconfiguration", entityConfiguration);

                // Create returns the id of the new record, which becomes the method's result; on
                // failure the catch blocks throw and nothing is returned.
                groupGuid = config.Service.Create(entity);

                Utility.SetTrace("Group entity record created.", config, ref traceLog);

                Utility.SetTrace("Group entity record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException exception)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null
                    ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }

            // A non-empty id whenever the method returns normally.
            return groupGuid;
        }

        /// <summary>
        /// Get related users
        /// </summary>
        /// <param name="userLists"></param>
        /// <param name="depthMask"></param>
        /// <param name="permission"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        internal IEnumerable<UserList> GetRelatedUser(IEnumerable<UserList> userLists, string depthMask, string permission, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Only a label for the trace output.
            const string methodName = "GetRelatedUser";
            IEnumerable<UserList> relatedUsers = null;

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                // Where is lazy, so the filter runs when the caller enumerates the result, outside
                // this try block; an exception thrown then, for example by a null Name, is not
                // wrapped by the catches below. DepthMask must match exactly as a string, and
                // permission is searched inside the lower-cased Name, so it must itself be lower
                // case: read matches prvReadAccount, but Read never matches anything.
                relatedUsers = userLists.Where(relatedUser => relatedUser.DepthMask == depthMask && relatedUser.Name.ToLower().Contains(permission));

                // Logged before filtering has actually happened, because of deferred execution.
                Utility.SetTrace("Got the related users.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException exception)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null
                    ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
            // An unevaluated query over userLists; enumerating it more than once runs the filter
            // again.
            return relatedUsers;
        }

        /// <summary>
        /// Update Record
        /// </summary>
        /// <param name="groupGuid"></param>
        /// <param name="usersJson"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <param name="rowVersion"></param>
        /// <param name="count"></param>
        internal void UpdateGroupEntityRecord(Guid groupGuid,string usersJson, WorkflowConfig config, ref StringBuilder traceLog, string rowVersion = "", int count = 0)
        {
            // Only a label for the trace output.
            const string methodName = "UpdateGroupEntityRecord";
            Entity entity = null;

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);
                
                // A sparse entity holding only the id and the users string, so the update writes
                // just that one column and leaves every other column of the group unchanged.
                entity = new Entity("lorleza_sssgroup");

                entity.Id = groupGuid;
                entity["lorleza_user"] = usersJson;

                // With a row version the update is sent as an UpdateRequest with
                // IfRowVersionMatches, so the service rejects it when the record changed after
                // that version was read; the resulting fault is rethrown by the catches below, and
                // a conflict reaches the caller as an InvalidPluginExecutionException.
                if (!string.IsNullOrEmpty(rowVersion))
                {
                    Utility.SetTrace("got rowversion.", config, ref traceLog);
                    entity.RowVersion = rowVersion;
                    UpdateRequest updateRequest = new UpdateRequest
                    {
                        Target = entity,
                        ConcurrencyBehavior = ConcurrencyBehavior.IfRowVersionMatches
                    };

                    Utility.SetTrace(string.Format("rowVersion {0}.", rowVersion), config, ref traceLog);

                    config.Service.Execute(updateRequest);
                }
                else config.Service.Update(entity);

                Utility.SetTrace("Group record is updated.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException exception)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null
                    ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Retrieve security role with users
        /// </summary>
        /// <param name="pvrReadId"></param>
        /// <param name="pvrWriteId"></param>
        /// <param name="buId"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        internal IEnumerable<UserList> GetSRWithUsers(string pvrReadId, string pvrWriteId, string buId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // The list is built by ToList inside the try block, so a normal return is always a
            // list, possibly empty, and never null.
            IEnumerable<UserList> userList = null;
            const string methodName = "GetSRWithUsers";
            // Starts with no columns and stays that way when the first query finds nothing; the
            // Merge below then takes the second table's columns as they are.
            DataTable mergedDataTable = new DataTable();
            DataTable dtSRWithUsers = new DataTable();

            string fetchXML;

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", methodName), config, ref traceLog);

                #region Fetch user under Security role

                // Finds roles held by users who are in the given business unit, have access mode
                // 0, have an Azure AD object id, are not disabled and have a connection detail
                // with a SharePoint user id. Privileges are read through the role named by
                // parentrootroleid, limited to depth masks 2, 4 or 8 and to the two given
                // privilege ids. The aliases User, roleprv and prv name the columns that the
                // grouping below reads.
                fetchXML = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                        <entity name='role' >
                                            <attribute name='name' />
                                            <attribute name='businessunitid' />
                                            <attribute name='roleid' />
                                            <link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' >
                                                <link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='User' >
                                                    <attribute name='fullname' />
                                                    <attribute name='systemuserid' />
                                                    <attribute name='domainname' />
                                                    <filter type='and' >
                                                        <condition attribute='businessunitid' operator='eq' value='{0}' />
                                                        <condition attribute='accessmode' operator='eq' value='0' />
                                                        <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                                        <condition attribute='isdisabled' operator='eq' value='0' />
                                                    </filter>
                                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                                </link-entity>
                                            </link-entity>
                                                <link-entity name='role' from='roleid' to='parentrootroleid' link-type='outer' alias='parentrole'>
                                                <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' alias='roleprv'>
                                                <attribute name='privilegedepthmask' />
                                                <filter type='or' >
                                                <condition attribute='privilegedepthmask' operator='eq' value='2' />
                                                <condition attribute='privilegedepthmask' operator='eq' value='4' />
                                                <condition attribute='privilegedepthmask' operator='eq' value='8' />
                                                </filter>
                                                <link-entity name='privilege' from='privilegeid' to='privilegeid' alias='prv' >
                                                <attribute name='name' />
                                                <attribute name='privilegeid' />
                                                <filter type='and' >
                                                <condition attribute='privilegeid' operator='in' >
                                                <value>
                                                {1}
                                                </value>
                                                <value>
                                                 {2}
                                                </value>
                                                </condition>
                                                </filter>
                                                </link-entity>
                                                </link-entity>
                                                </link-entity>
                                                </entity>
                                    </fetch>", SecurityElement.Escape(buId), SecurityElement.Escape(pvrReadId), SecurityElement.Escape(pvrWriteId));

                // Only the first page of results is read here; no paging cookie is followed.
                EntityCollection usersSR = config.Service.RetrieveMultiple(new FetchExpression(fetchXML));

                #endregion

                #region Fetch user under Principal security role

                // Conversion happens only when there are rows; otherwise mergedDataTable keeps its
                // empty initial state.
                if (usersSR.Entities.Count > 0)
                {
                    Utility.SetTrace(string.Format("Got user collection - Count{0}", usersSR.Entities.Count), config, ref traceLog);
                    mergedDataTable = ConvertEntityCollToDataTable(usersSR, config, ref traceLog);
                }

                // Same user filters as the first query, but the privileges are joined directly
                // from the role itself rather than through its parent root role.
                fetchXML = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                        <entity name='role' >
                                            <attribute name='name' />
                                            <attribute name='businessunitid' />
                                            <attribute name='roleid' />
                                            <link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' >
                                                <link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='User' >
                                                    <attribute name='fullname' />
                                                    <attribute name='systemuserid' />
                                                    <attribute name='domainname' />
                                                    <filter type='and' >
                                                        <condition attribute='businessunitid' operator='eq' value='{0}' />
                                                        <condition attribute='accessmode' operator='eq' value='0' />
                                                        <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                                          <condition attribute='isdisabled' operator='eq' value='0' />
                                                    </filter>
                                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                                </link-entity>
                                            </link-entity>
                                            <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' alias='roleprv'>
                                                <attribute name='privilegedepthmask' />
                                                <filter type='or' >
                                                <condition attribute='privilegedepthmask' operator='eq' value='2' />
                                                <condition attribute='privilegedepthmask' operator='eq' value='4' />
                                                <condition attribute='privilegedepthmask' operator='eq' value='8' />
                                                </filter>
                                                <link-entity name='privilege' from='privilegeid' to='privilegeid' alias='prv' >
                                                <attribute name='name' />
                                                <attribute name='privilegeid' />
                                                <filter type='and' >
                                                <condition attribute='privilegeid' operator='in' >
                                                <value>
                                                {1}
                                                </value>
                                                <value>
                                                 {2}
                                                </value>
                                                </condition>
                                                </filter>
                                                </link-entity>
                                                </link-entity>
                                                </entity>
                                    </fetch>", SecurityElement.Escape(buId), SecurityElement.Escape(pvrReadId), SecurityElement.Escape(pvrWriteId));

                EntityCollection parentUsersSR = config.Service.RetrieveMultiple(new FetchExpression(fetchXML));

                // With no rows, dtSRWithUsers stays an empty table with no columns, and merging it
                // changes nothing.
                if (parentUsersSR.Entities.Count > 0)
                {
                    dtSRWithUsers = ConvertEntityCollToDataTable(parentUsersSR, config, ref traceLog);
                } 

                #endregion

                // Appends the second query's rows to the first; a user and privilege found by both
                // queries is now present twice until the grouping below.
                mergedDataTable.Merge(dtSRWithUsers);

                // Grouping on all seven values acts as a distinct: identical rows from the two
                // queries collapse into one UserList. ToList forces evaluation inside the try
                // block, so a missing column such as prv.name raises an ArgumentException that the
                // catches below wrap. When both queries return nothing there are no rows, Field is
                // never called, and the result is an empty list. The root columns roleid and
                // businessunitid are read without an alias prefix.
                userList = (from row in mergedDataTable.AsEnumerable()
                            group row by new { name = row.Field<string>("prv.name"), prvDepthMask = row.Field<string>("roleprv.privilegedepthmask"), userId = row.Field<string>("User.systemuserid"), userEmail = row.Field<string>("User.domainname"), privilegeId = row.Field<string>("prv.privilegeid"), roleId = row.Field<string>("roleid"), businessUnitId = row.Field<string>("businessunitid") }
                                into grp
                            select new UserList
                            {
                                // Each property is copied straight from the group key, so
                                // DepthMask holds the privilegedepthmask text that GetRelatedUser
                                // compares against.
                                Name = grp.Key.name,
                                DepthMask = grp.Key.prvDepthMask,
                                UserId = grp.Key.userId,
                                UserEmail = grp.Key.userEmail,
                                PrivilegeId = grp.Key.privilegeId,
                                RoleId = grp.Key.roleId,
                                BusinessUnitId = grp.Key.businessUnitId
                            }).ToList();
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Faults from either RetrieveMultiple call end up here, and the partial tables are
                // discarded.
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException exception)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null
                    ? exception.InnerException.Message : exception.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ?
                    ex.InnerException.Message : ex.Message);
            }
           
            // A distinct list of user, role and privilege combinations from both queries.
            return userList;
        }
    }
} 
