/*
 * Finds the users who reach a given read or write privilege through roles held by their teams in
 * one business unit, and links group records into a parent-child structure.
 * GetSRWithUsersFromTeams runs two FetchXML queries, converts each result to a DataTable, merges
 * the tables and collapses the rows into distinct UserList entries. MergeListWithDistinct joins
 * such a list with another list through a custom equality comparer.
 * UpdateGroupEntityRecordWithParentChild flags a parent group and then associates each child group
 * with it. Every method appends to the shared trace log and rethrows any failure as an
 * InvalidPluginExecutionException that carries only a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Text;
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace Solralia.SharePointSecuritySync.Workflows
{
    public partial class PerformBatchingAction
    {
        /// <summary>
        /// Get users with permission and roles from various teams
        /// </summary>
        internal IEnumerable<UserList> GetSRWithUsersFromTeams(string pvrReadId, string pvrWriteId, string buId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Stays null only when an exception is thrown, and every handler rethrows, so a normal
            // return always hands the caller a list, which may be empty.
            IEnumerable<UserList> dictUserList = null;
            string uniqueMethodName = "GetSRWithUsersFromTeams";
            // Both tables start with no columns and no rows. DataTable.Merge with default settings
            // adds any columns it lacks, so if only the second query returns rows, its schema and
            // rows still end up in dtUserFromTeam. If neither query returns rows, the grouping
            // below yields an empty list.
            DataTable dtUserFromTeam = new DataTable();
            DataTable dtUserRec = new DataTable();
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", uniqueMethodName), config, ref traceLog);

                #region Fetch User with Share PointUserId and have permission through Teams

                // Walks from each role to the teams that hold it, to their members, and through an
                // inner join to connection details that have a SharePoint user id. Members must
                // belong to buId, have an Azure AD object id, have access mode 0 and not be
                // disabled. Privileges are reached through the role whose id equals this role's
                // parentrootroleid and are limited to depth masks 2, 4 or 8 and to the two
                // privilege ids passed in. Each id is XML-escaped before it is placed in the query
                // text.
                string fetchuser = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                        <entity name='role' >
                                            <attribute name='name' />
                                            <attribute name='businessunitid' />
                                            <attribute name='roleid' />
                                            <link-entity name='teamroles' from='roleid' to='roleid' visible='false' intersect='true'>
                                                <link-entity name='team' from='teamid' to='teamid' alias='ac'>
                                                <link-entity name='teammembership' from='teamid' to='teamid' visible='false' intersect='true'>
                                                <link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='User' >
                                                <filter type='and' >
                                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                                <condition attribute='businessunitid' operator='eq' value='{0}' />
                                                <condition attribute='accessmode' operator='eq' value='0' />
                                                <condition attribute='isdisabled' operator='eq' value='0' />                                
                                                </filter> 
                                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <attribute name='lorleza_sharepointuserid' />
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity> 
                                                <attribute name='fullname' />
                                                <attribute name='systemuserid' />
                                                <attribute name='domainname' />
                                                </link-entity>
                                                </link-entity>
                                                </link-entity>
                                                </link-entity>
                                                <link-entity name='role' from='roleid' to='parentrootroleid' link-type='outer' alias='parentrole'>
                                                <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false'  alias='roleprv'>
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

                EntityCollection ecUser = config.Service.RetrieveMultiple(new FetchExpression(fetchuser));
                // Conversion runs only when rows came back; otherwise dtUserFromTeam keeps its
                // empty default.
                if (ecUser.Entities.Count > 0)
                {
                    Utility.SetTrace(string.Format("Got user collection - Count{0}", ecUser.Entities.Count), config, ref traceLog);
                    //Convert collection to Datatable
                    dtUserFromTeam = ConvertEntityCollToDataTable(ecUser, config, ref traceLog);

                }
                #endregion

                #region Fetch User with Share PointUserId and have permission through teams

                // Follows the same team and member path as the first query, but joins
                // roleprivileges directly on the role's own id rather than through
                // parentrootroleid, so privileges attached to the team role itself are found. The
                // second accessmode filter on systemuser repeats a condition that is already in
                // the first filter.
                string fetchuserWithoutBuRoles = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                        <entity name='role' >
                                            <attribute name='name' />
                                            <attribute name='businessunitid' />
                                            <attribute name='roleid' />
                                            <link-entity name='teamroles' from='roleid' to='roleid' visible='false' intersect='true'>
                                                <link-entity name='team' from='teamid' to='teamid' alias='ac'>
                                                <link-entity name='teammembership' from='teamid' to='teamid' visible='false' intersect='true'>
                                                <link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='User' >
                                                <filter type='and' >
                                                <condition attribute='accessmode' operator='eq' value='0' />
                                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                                <condition attribute='isdisabled' operator='eq' value='0' />
                                                <condition attribute='businessunitid' operator='eq' value='{0}' />
                                                </filter> 
                                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <attribute name='lorleza_sharepointuserid' />
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                                <attribute name='fullname' />
                                                <attribute name='systemuserid' />
                                                <attribute name='domainname' />
                                                <filter type='and' >
                                                <condition attribute='accessmode' operator='eq' value='0' />
                                                </filter>
                                                </link-entity>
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

                EntityCollection ecRec = config.Service.RetrieveMultiple(new FetchExpression(fetchuserWithoutBuRoles));
                // Same guard as for the first query. An empty result leaves dtUserRec with no
                // columns, so merging it adds nothing.
                if (ecRec.Entities.Count > 0)
                {
                    Utility.SetTrace(string.Format("Got user collection - Count {0}", ecRec.Entities.Count), config, ref traceLog);
                    //Convert collection to datatable
                    dtUserRec = ConvertEntityCollToDataTable(ecRec, config, ref traceLog);
                }
                #endregion

                #region Merge Both datatable in to one datatable
                //Merge both datatables
                dtUserFromTeam.Merge(dtUserRec);

                //Groupwise grouping
                dictUserList = dtUserFromTeam.AsEnumerable()
                .GroupBy(row => new
                {
                    name = row.Field<string>("prv.name"),
                    prvDepthMask = row.Field<string>("roleprv.privilegedepthmask"),
                    userId = row.Field<string>("User.systemuserid"),
                    userEmail = row.Field<string>("User.domainname"),
                    privilegeId = row.Field<string>("prv.privilegeid"),
                    roleId = row.Field<string>("roleid"),
                    businessUnitId = row.Field<string>("businessunitid")
                })
                .Select(grp => new UserList()
                {
                    Name = grp.Key.name,
                    DepthMask = grp.Key.prvDepthMask,
                    UserId = grp.Key.userId,
                    UserEmail = grp.Key.userEmail,
                    PrivilegeId = grp.Key.privilegeId,
                    RoleId = grp.Key.roleId,
                    BusinessUnitId = grp.Key.businessUnitId
                }).ToList();
                #endregion

            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                // Each of the three handlers logs the exit and rethrows an
                // InvalidPluginExecutionException. It uses the inner exception's message when
                // there is one and the exception's own message otherwise, so the original
                // exception type and stack trace are not passed on.
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(fault.InnerException != null && fault.InnerException.Message != null ? fault.InnerException.Message : fault.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                // An InvalidPluginExecutionException raised inside, for example by the table
                // conversion, is wrapped again rather than passed through unchanged.
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception err)
            {
                // Catches anything else. For example, Field<string> throws InvalidCastException
                // when a merged column does not hold strings.
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(err.InnerException != null && err.InnerException.Message != null ? err.InnerException.Message : err.Message);
            }
            // The list was built by grouping the merged rows on privilege name, depth mask, user
            // id, domain name, privilege id, role id and business unit, so rows that match on all
            // seven collapse into one entry. For example, a user who is in two teams holding the
            // same role with the same privilege and mask yields two rows, one per team, but only
            // one UserList, because the team is not part of the key. ToList makes the result a
            // concrete list, so it is built only once.
            return dictUserList;
        }

        /// <summary>
        /// Combines two user lists. Entries from dtUser come first, followed by entries from
        /// dtUserFromTeam that userListComparer does not treat as equal to any earlier entry.
        /// Duplicates inside either list are also dropped, because Union yields each distinct
        /// element only once.
        /// </summary>
        internal IEnumerable<UserList> MergeListWithDistinct(IEnumerable<UserList> dtUser, IEnumerable<UserList> dtUserFromTeam, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string uniqueMethodName = "MergeListWithDistinct";
            IEnumerable<UserList> mergedList = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", uniqueMethodName), config, ref traceLog);

                // Union checks its arguments right away, so a null list throws here and is
                // rewrapped by the handlers below. The entries themselves are compared only when
                // the returned sequence is enumerated, so a comparer exception would surface at
                // the caller rather than in these handlers.
                mergedList = dtUser.Union(dtUserFromTeam, new userListComparer());
                // Because Union is deferred, this trace line records that the merge was set up,
                // not that any comparison has run.
                Utility.SetTrace("Merging of users done.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(fault.InnerException != null && fault.InnerException.Message != null ? fault.InnerException.Message : fault.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception err)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(err.InnerException != null && err.InnerException.Message != null ? err.InnerException.Message : err.Message);
            }
            // Returns the deferred sequence, not a materialised list, so enumerating it twice runs
            // the comparison twice.
            return mergedList;
        }

        /// <summary>
        /// Expects each entity in dtChildGroupGuid to carry an aliased group.lorleza_sssgroupid
        /// value. It first marks the parent group, then attaches each child group to the parent
        /// through the lorleza_group_group relationship.
        /// </summary>
        internal void UpdateGroupEntityRecordWithParentChild(EntityCollection dtChildGroupGuid, Guid parentGroupId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string uniqueMethodName = "UpdateGroupEntityRecordWithParentChild";
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", uniqueMethodName), config, ref traceLog);

                //Set lorleza_isparentchildbusinessunit to true
                Entity entity = new Entity("lorleza_sssgroup");
                // The flag is written before any association is made, so it stays set even if the
                // loop later aborts on a malformed row.
                entity.Id = parentGroupId;
                entity["lorleza_isparentchildbusinessunit"] = true;
                config.Service.Update(entity);
                Utility.SetTrace("Record is updated.", config, ref traceLog);


                // The parent reference is built once and reused as the related-entities argument
                // for every child association.
                EntityReferenceCollection parentlist = new EntityReferenceCollection();
                parentlist.Add(new EntityReference("lorleza_sssgroup", parentGroupId));
                Utility.SetTrace(string.Format("parentGroupId {0}.", parentGroupId), config, ref traceLog);

                // Both sides of lorleza_group_group are lorleza_sssgroup. For such a relationship
                // the platform needs PrimaryEntityRole to tell which side the target plays.
                Relationship relationship = new Relationship("lorleza_group_group");
                // With Referencing, each child passed as the Associate target is the referencing
                // record, and the parent in parentlist is the related record.
                relationship.PrimaryEntityRole = EntityRole.Referencing;

                // An empty collection skips the loop entirely, leaving only the flag update.
                for (int i = 0; i < dtChildGroupGuid.Entities.Count; i++)
                {
                    // A service fault on one association is swallowed so that the remaining
                    // children are still linked. Nothing in the trace records which association
                    // failed.
                    try
                    {
                        // The attribute must be present and must be an AliasedValue; otherwise a
                        // KeyNotFoundException or InvalidCastException escapes this inner handler
                        // and the outer catch ends the whole loop. Going through the value's
                        // string form lets the Guid constructor accept either a Guid or a GUID
                        // string.
                        Guid groupRecordId = new Guid(Convert.ToString(((AliasedValue)dtChildGroupGuid.Entities[i].Attributes["group.lorleza_sssgroupid"]).Value));
                        Utility.SetTrace(string.Format("groupRecordId {0}.", groupRecordId), config, ref traceLog);
                        // The target is the child group and the parent reference is the related
                        // record, so each call adds one child-to-parent link.
                        config.Service.Associate("lorleza_sssgroup", groupRecordId, relationship, parentlist);
                    }
                    catch (FaultException<OrganizationServiceFault>)
                    {
                    }
                }
                // Logged after the loop even when some associations failed silently.
                Utility.SetTrace("Group record is updated.", config, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                // Same handling as the other methods: log the exit, then rethrow as an
                // InvalidPluginExecutionException carrying the inner message when one exists,
                // otherwise the fault's own message.
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(fault.InnerException != null && fault.InnerException.Message != null ? fault.InnerException.Message : fault.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception err)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", uniqueMethodName), config, ref traceLog);
                throw new InvalidPluginExecutionException(err.InnerException != null && err.InnerException.Message != null ? err.InnerException.Message : err.Message);
            }
        }


    }
}
