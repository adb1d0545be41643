/*
 * Keeps JSON member lists on group records in step with a user's security-role changes, and looks
 * up the connector, group and user records that this work needs. AssociateSecurityRoleToUser
 * compares the depth mask of the role being changed with the value GetRoles returns for the user.
 * It then finds one group for the role's own depth and, when that value is positive, a second
 * group for the existing depth. WorkForAddUserToGroup edits the first group's member list and
 * WorkForRemoveUserFromGroup edits the second, each writing the whole serialized list back. Every
 * method records its progress in the shared traceLog and rethrows any error as
 * InvalidPluginExecutionException.
 */
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Xrm.Sdk;
using System;
using System.Activities;
using System.Text;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;

namespace Solralia.SharePointSecuritySync.Workflows
{
    public partial class PerformBatchingAction
    {
        #region Retrieve Collection
        /// <summary>
        /// Returns the connector rows tied to an active entity configuration, newest first, or null
        /// when no row matches.
        /// </summary>
        internal EntityCollection RetrieveConnectorRecord(Guid entityConfigId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string methodName = "RetrieveConnectorRecord : ";
            EntityCollection entityCollect = null;
            string connectorFetchExpression = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);

                // The configuration id is a Guid, so it can be formatted straight into the fetch
                // without escaping. The inner join to sharepointsite drops any connector whose
                // SharePoint site lookup is empty, and it adds the site's absoluteurl to each row.
                connectorFetchExpression = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='lorleza_sharepointsite' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='lorleza_authenticatedby' />
                                <attribute name='lorleza_accesstoken' />
                                <attribute name='lorleza_groupid' />
                                <attribute name='lorleza_userid' />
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
                            </fetch>"
                                           , entityConfigId);
                entityCollect = config.Service.RetrieveMultiple(new FetchExpression(connectorFetchExpression));
                // An empty result becomes null rather than an empty collection, so callers must
                // test for null and not for Count.
                if (entityCollect.Entities.Count == 0)
                {
                    Utility.SetTrace(string.Format("Inside {0} connector collection is 0", methodName), config, ref traceLog);
                    return null;
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // Each catch logs the exit and rethrows as InvalidPluginExecutionException. The
                // new exception carries the inner exception's message when there is one, otherwise
                // the caught exception's own message. The original exception type and stack trace
                // are not carried over.
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            return entityCollect;
        }
        #endregion

        #region Sub Window
        /// <summary>
        /// Entry point for one user and one role privilege. It works out which group the user
        /// should join or leave and which group for an existing depth should change the other way.
        /// It then hands the member-list edits to the two WorkFor methods.
        /// </summary>
        public void AssociateSecurityRoleToUser(ActionDetails actionDetails, string entityName, Roles roles, Guid userId, string connectorId, OptionSetValue message, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string methodName = "AssociateSecurityRoleToUser";
            string groupGeneralSearchByName = string.Empty;
            string groupRemoveSearchByName = string.Empty;
            EntityCollection crmGroupEntityCollAdd = null;
            EntityCollection crmGroupEntityCollRem = null;
            string description = String.Empty;
            string security = String.Empty;
            // collectUser and groupId are passed on empty. Both WorkFor methods overwrite the
            // matching parameters before reading them, so these values are never used.
            List<UserList> collectUser = new List<UserList>();
            String groupId = String.Empty;
            int isUserExist = 0;
            
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // A positive result is treated as a depth mask the user already holds. It is used
                // both in the comparison below and in the search for the group to update second.
                isUserExist = this.GetRoles(userId.ToString(), roles.PrivilegeID.ToString(), roles.PrivilegeDepthMask, ref traceLog, config);
                // A depth argument of 0 builds the search text for the group that matches the
                // role's own depth.
                groupGeneralSearchByName = CreateConditionSearchByName(roles, config, ref traceLog, 0);
                // Only a user with an existing depth gets a second search text. Otherwise the
                // removal lookup below is skipped.
                groupRemoveSearchByName = isUserExist > 0 ? CreateConditionSearchByName(roles, config, ref traceLog, isUserExist) : string.Empty;
                // Nothing changes unless the role's depth mask is numerically greater than the
                // returned value. For example, mask "8" against an existing 4 proceeds, while mask
                // "4" against an existing 8 does nothing. The mask must parse as an integer, or
                // Convert.ToInt32 throws.
                if (Convert.ToInt32(roles.PrivilegeDepthMask) > isUserExist)
                {
                    // The add lookup relies on the default depthMask of 0, so for a role with mask
                    // "8" it searches groups that have no business unit.
                    crmGroupEntityCollAdd = RetrieveGroupDependOnCondition(entityName, roles.BusinessUnitId, groupGeneralSearchByName, connectorId, roles, config, ref traceLog);
                    // The removal lookup passes the existing depth, which always forces a
                    // business-unit match in RetrieveGroupDependOnCondition.
                    crmGroupEntityCollRem = String.IsNullOrEmpty(groupRemoveSearchByName) ? null : RetrieveGroupDependOnCondition(entityName, roles.BusinessUnitId, groupRemoveSearchByName, connectorId, roles, config, ref traceLog, isUserExist);

                    if (crmGroupEntityCollAdd != null && crmGroupEntityCollAdd.Entities.Count > 0)
                    {
                        // The add-side edit runs first. Its update is guarded by the group's row
                        // version, so a concurrent change to that group ends up in the catch
                        // blocks below.
                        WorkForAddUserToGroup(roles, crmGroupEntityCollAdd, collectUser, groupId, userId, message, config, ref traceLog);
                    }
                    if(crmGroupEntityCollRem != null
                        && crmGroupEntityCollRem.Entities.Count > 0)
                    {
                        WorkForRemoveUserFromGroup(roles, crmGroupEntityCollRem, collectUser, groupId, userId, message, config, ref traceLog);
                    }
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // A row-version mismatch starts the whole method again with the same arguments.
                // That pass reloads the roles and groups and retries the edits. Each further
                // mismatch starts another pass, with no limit on the number of passes.
                if (ex.Message.Contains("The version of the existing record doesn't match the RowVersion property provided"))
                {
                    this.AssociateSecurityRoleToUser(actionDetails, entityName, roles, userId, connectorId, message, config, ref traceLog);
                }
                else
                {
                    // Any other fault is rethrown with the inner message when present. The same
                    // mismatch test in the later catches also sees messages that callees wrapped
                    // this way.
                    throw new InvalidPluginExecutionException((ex.InnerException == null
                                                        || ex.InnerException.Message == null)
                                                        ? ex.Message : ex.InnerException.Message);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                // The WorkFor and Retrieve methods rethrow everything as
                // InvalidPluginExecutionException. This catch is therefore where a mismatch raised
                // inside them is most likely to arrive.
                if (ex.Message.Contains("The version of the existing record doesn't match the RowVersion property provided"))
                {
                    this.AssociateSecurityRoleToUser(actionDetails, entityName, roles, userId, connectorId, message, config, ref traceLog);
                }
                else
                {
                    throw new InvalidPluginExecutionException((ex.InnerException == null
                                                        || ex.InnerException.Message == null)
                                                        ? ex.Message : ex.InnerException.Message);
                }
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                if (ex.Message.Contains("The version of the existing record doesn't match the RowVersion property provided"))
                {
                    this.AssociateSecurityRoleToUser(actionDetails, entityName, roles, userId, connectorId, message, config, ref traceLog);
                }
                else
                {
                    throw new InvalidPluginExecutionException((ex.InnerException == null
                                                        || ex.InnerException.Message == null)
                                                        ? ex.Message : ex.InnerException.Message);
                }
            }
        }

        /// <summary>
        /// This method is add user to the group if user exist 
        /// </summary>
        /// <param name="roles"></param>
        /// <param name="groupEntityColl"></param>
        /// <param name="userList"></param>
        /// <param name="userEmailId"></param>
        /// <param name="userId"></param>
        /// <param name="message"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        public void WorkForAddUserToGroup(Roles roles, EntityCollection groupEntityColl, List<UserList> userList, string userEmailId, Guid userId, OptionSetValue message, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Edits the member list of the first group found for the role's own depth. On an
            // associate or add-members message it adds the user if absent. On a disassociate,
            // remove-members or delete message it drops the user's entry, unless another role
            // still grants the same privilege.
            string methodName = "WorkForAddUserToGroup";
            string userJson = string.Empty;
            string groupId = string.Empty;
            UserList user = null;
            EntityCollection userEntityColl = null;
            bool userExist = false;
            String userCollection = String.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // This discards the caller's list. The list saved below is built only from the
                // JSON stored on the group record.
                userList = new List<UserList>();
                // Only the first group is used. RetrieveGroupDependOnCondition orders by
                // lorleza_name ascending, so when several names match the search text, the
                // alphabetically first group is the one edited.
                userJson = groupEntityColl.Entities[0].Attributes.Contains("lorleza_user") ? Convert.ToString(groupEntityColl.Entities[0].Attributes["lorleza_user"]) : string.Empty;
                // If the record lacked lorleza_sssgroupid, groupId would stay empty, and new Guid
                // below would throw a FormatException, rethrown as
                // InvalidPluginExecutionException.
                groupId = groupEntityColl.Entities[0].Attributes.Contains("lorleza_sssgroupid") ? Convert.ToString(groupEntityColl.Entities[0].Attributes["lorleza_sssgroupid"]) : string.Empty;
                Utility.SetTrace(string.Format("userJson {0}", userJson), config, ref traceLog);
                userList = userJson.Deserialize<List<UserList>>();
                // RetrieveUser returns null for a user who is disabled, has a non-zero access
                // mode, has no Azure AD object id, or has no connection detail with a SharePoint
                // user id. For such a user, no group is updated.
                userEntityColl = RetrieveUser(Convert.ToString(userId), config, ref traceLog);
                if (userEntityColl != null)
                {
                    // RetrieveUser never returns an empty collection, so this test passes whenever
                    // the collection is non-null.
                    if (userEntityColl.Entities.Count > 0)
                    {
                        // The user's domainname is the key for finding the user in the stored
                        // list. The match below is an exact, case-sensitive string comparison.
                        userEmailId = userEntityColl.Entities[0].Attributes.Contains("domainname") ? Convert.ToString(userEntityColl.Entities[0].Attributes["domainname"]) : string.Empty;
                        Utility.SetTrace(string.Format("userEmailId {0}", userEmailId), config, ref traceLog);
                        for (int i = 0; i < userList.Count; i++)
                        {
                            if (userList[i].UserEmail == userEmailId)
                            {
                                Utility.SetTrace(string.Format("Exisiting users {0}", userList[i].UserEmail), config, ref traceLog);
                                userExist = true;
                                // Removal is only considered for the three removing message types.
                                // For an associate message, an existing entry is left as it is.
                                if (message.Value == Convert.ToInt32(MessageType.Disassociate) || Convert.ToInt32(MessageType.RemoveMembers) == message.Value
                                    || Convert.ToInt32(MessageType.Delete) == message.Value)
                                {
                                    Utility.SetTrace(string.Format("disassociateMsg {0}", userExist), config, ref traceLog);
                                    Utility.SetTrace(string.Format("Privilege id {0}", userList[i].PrivilegeId), config, ref traceLog);
                                    // The check uses the privilege, depth and role stored in the
                                    // list entry, not the ones in roles. A result of 0 is what
                                    // allows the entry to be removed.
                                    int userHasPrivilges = this.CheckUserHasSamePrivilegesWithDifferentRoles(userList[i].UserId, userList[i].PrivilegeId, userList[i].DepthMask, userList[i].RoleId, ref traceLog, config);
                                    if (userHasPrivilges == 0)
                                    {
                                        userList.Remove(userList[i]);
                                    }
                                }
                            }
                        }
                        // The user is appended only when no entry had a matching email and the
                        // message is associate or add-members. Removing messages for a user not in
                        // the list change nothing, although the list is still saved.
                        if (!userExist)
                        {
                            if ((Convert.ToInt32(MessageType.Associate) == message.Value) || (Convert.ToInt32(MessageType.AddMembers) == message.Value))
                            {
                                Utility.SetTrace(string.Format("no user exist {0}", userExist), config, ref traceLog);
                                user = new UserList();
                                // The new entry copies the role's privilege, depth, business unit
                                // and role id. Later removals and checks read these fields back
                                // from this entry.
                                user.DepthMask = roles.PrivilegeDepthMask;
                                user.Name = roles.PrivilegeName;
                                user.UserId = Convert.ToString(userId);
                                user.UserEmail = userEmailId;
                                user.PrivilegeId = roles.PrivilegeID;
                                user.BusinessUnitId = roles.BusinessUnitId;
                                user.RoleId = roles.RoleId;
                                userList.Add(user);
                                Utility.SetTrace(string.Format("User added {0}", methodName), config, ref traceLog);
                            }
                        }
                        // The entire list is written back even if nothing changed, replacing the
                        // stored JSON.
                        userCollection = userList.Serialize<List<UserList>>();
                        Utility.SetTrace(string.Format("userCollection {0}", userCollection), config, ref traceLog);
                        // The row version read with the group is passed to the update. If the
                        // record changed since it was read, the update fails with the mismatch
                        // that AssociateSecurityRoleToUser catches and retries.
                        var rowVersion = groupEntityColl.Entities[0].RowVersion;
                        UpdateGroupEntityRecord(new Guid(groupId), userCollection, config, ref traceLog, rowVersion);
                        Utility.SetTrace(string.Format("User json updated {0}", methodName), config, ref traceLog);
                    }
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// this method removes user from group if condition matches 
        /// </summary>
        /// <param name="roles"></param>
        /// <param name="groupEntityColl"></param>
        /// <param name="userList"></param>
        /// <param name="userEmailId"></param>
        /// <param name="userId"></param>
        /// <param name="message"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        public void WorkForRemoveUserFromGroup(Roles roles, EntityCollection groupEntityColl, List<UserList> userList, string userEmailId, Guid userId, OptionSetValue message, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Edits the member list of the group found for the user's existing depth, in the
            // direction opposite to WorkForAddUserToGroup. On an associate or add-members message
            // it drops the user's entry. On a removing message it adds the user back if absent.
            string methodName = "WorkForRemoveUserFromGroup";
            string userJson = string.Empty;
            string groupId = string.Empty;
            EntityCollection userEntityColl = null;
            UserList user = null;
            bool userExist = false;
            String userCollection = String.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // As in the add method, the caller's list is replaced by the one stored on the
                // group.
                userList = new List<UserList>();
                userJson = groupEntityColl.Entities[0].Attributes.Contains("lorleza_user") ? Convert.ToString(groupEntityColl.Entities[0].Attributes["lorleza_user"]) : string.Empty;
                groupId = groupEntityColl.Entities[0].Attributes.Contains("lorleza_sssgroupid") ? Convert.ToString(groupEntityColl.Entities[0].Attributes["lorleza_sssgroupid"]) : string.Empty;
                Utility.SetTrace(string.Format("userJson {0}", userJson), config, ref traceLog);
                userList = userJson.Deserialize<List<UserList>>();
                // Here a null user ends the method early, so the group is left untouched.
                // RetrieveUser never returns an empty collection, so Entities[0] below is safe.
                userEntityColl = RetrieveUser(Convert.ToString(userId), config, ref traceLog);
                if (userEntityColl == null)
                {
                    return;
                }
                userEmailId = userEntityColl.Entities[0].Attributes.Contains("domainname") ? Convert.ToString(userEntityColl.Entities[0].Attributes["domainname"]) : string.Empty;
                Utility.SetTrace(string.Format("userEmailId {0}", userEmailId), config, ref traceLog);
                for (int i = 0; i < userList.Count; i++)
                {
                    if (userList[i].UserEmail == userEmailId)
                    {
                        userExist = true;
                        // An associate or add-members message removes every entry for this user
                        // here, with no privilege check, unlike the add method.
                        if (message.Value == Convert.ToInt32(MessageType.Associate) || Convert.ToInt32(MessageType.AddMembers) == message.Value)
                        {
                            Utility.SetTrace(string.Format("Exisiting users {0}", userList[i].UserEmail), config, ref traceLog);
                            userList.Remove(userList[i]);
                        }
                    }
                }
                if (!userExist)
                {
                    // On a removing message, a user missing from this group's list is added with
                    // the role's details from roles.
                    if (Convert.ToInt32(MessageType.Disassociate) == message.Value
					    || Convert.ToInt32(MessageType.RemoveMembers) == message.Value
					    || Convert.ToInt32(MessageType.Delete) == message.Value)
                    {
                        Utility.SetTrace(string.Format("no user exist {0}", userExist), config, ref traceLog);
                        user = new UserList();
                        user.DepthMask = roles.PrivilegeDepthMask;
                        user.Name = roles.PrivilegeName;
                        user.UserId = Convert.ToString(userId);
                        user.UserEmail = userEmailId;
                        user.PrivilegeId = roles.PrivilegeID;
                        user.BusinessUnitId = roles.BusinessUnitId;
                        user.RoleId = roles.RoleId;
                        userList.Add(user);
                        Utility.SetTrace(string.Format("User added {0}", methodName), config, ref traceLog);
                    }
                }
                // The list is always written back, even when no entry changed.
                userCollection = userList.Serialize<List<UserList>>();
                Utility.SetTrace(string.Format("userCollection {0}", userCollection), config, ref traceLog);
                // An empty row version is passed here, unlike in the add method.
                UpdateGroupEntityRecord(new Guid(groupId), userCollection, config, ref traceLog, "");
                Utility.SetTrace(string.Format("User json updated {0}", methodName), config, ref traceLog);
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
        }

        #endregion


        #region Crm Action
        /// <summary>
        /// Finds the group records whose name contains searchByName, under an active entity
        /// configuration for the given entity and connector. The business-unit filter depends on
        /// the depth. It returns null when nothing matches.
        /// </summary>
        public EntityCollection RetrieveGroupDependOnCondition(string entityName, string BuId, string searchByName, string connectorId, Roles roles, WorkflowConfig config, ref StringBuilder traceLog, int depthMask = 0)
        {
            string methodName = "RetrieveGroupDependOnCondition";
            string groupFetchQuery = "";
            EntityCollection entityCollect = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // This first format call has no arguments. The filter element is left open so that
                // the conditions below can be appended before it is closed.
                groupFetchQuery = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='lorleza_sssgroup'>
                            <attribute name='lorleza_name' />
                            <attribute name='lorleza_businessunit' />
                            <attribute name='lorleza_sssgroupid' />
                            <attribute name='lorleza_user' />
                            <order attribute='lorleza_name' descending='false' />
                            <filter type='and'>");
                // Only a role with mask "8" together with depthMask 0 searches groups with no
                // business unit. For example, mask "8" with depthMask 0 uses the null condition.
                // Mask "8" with depthMask 4, or mask "4" with depthMask 0, both match
                // lorleza_businessunit to BuId.
                if (roles.PrivilegeDepthMask != "8" || depthMask!=0)
                {
                    // SecurityElement.Escape turns XML-special characters into entities, so a
                    // value containing quotes, ampersands or angle brackets cannot break the fetch
                    // XML.
                    groupFetchQuery += string.Format(@"<condition attribute='lorleza_businessunit' operator='eq' value='{0}'/>"
                        , System.Security.SecurityElement.Escape(BuId));
                }
                else
                {
                    groupFetchQuery += string.Format(@"<condition attribute='lorleza_businessunit' operator='null'/>");
                }
                // The search text is wrapped in % wildcards, so this is a contains match and can
                // return several groups. Callers only use the first.
                groupFetchQuery += string.Format(@"<condition attribute='lorleza_name' operator='like' value='%{0}%' />
                            </filter>
                            <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='ad'>
                            <filter type='and'>
                            <condition attribute='lorleza_entityname' operator='eq' value='{1}' />
                            <condition attribute='lorleza_connector' operator='eq' value='{2}' />
                            <condition attribute='statecode' operator='eq' value='0' />
                            </filter>
                            </link-entity>
                            </entity>
                            </fetch>"
                , System.Security.SecurityElement.Escape(searchByName), System.Security.SecurityElement.Escape(entityName), System.Security.SecurityElement.Escape(connectorId));
                entityCollect = config.Service.RetrieveMultiple(new FetchExpression(groupFetchQuery));
                Utility.SetTrace(string.Format("Got Group collection. {0}", entityCollect.Entities.Count), config, ref traceLog);
                // As with the other lookups, an empty result is turned into null.
                if (entityCollect.Entities.Count == 0)
                {
                    entityCollect = null;
                    Utility.SetTrace("Group is null", config, ref traceLog);
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            return entityCollect;
        }

        /// <summary>
        /// This method is use to retrieve user detail 
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        public EntityCollection RetrieveUser(string userId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string methodName = "RetrieveUser";
            string userFetchQuery = "";
            EntityCollection entityCollect = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                // Besides the id, the user must have access mode 0, a non-null Azure AD object id
                // and must not be disabled. The inner join also requires at least one connection
                // detail with a SharePoint user id. With distinct='false', several such connection
                // details yield several rows for the same user, and callers read only the first.
                userFetchQuery = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='systemuser'>
                            <attribute name='domainname' />
                            <order attribute='fullname' descending='false' />
                            <filter type='and'>
                            <condition attribute='systemuserid' operator='eq' value='{0}' />
                                <condition attribute='accessmode' operator='eq' value='0' />
                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                <condition attribute='isdisabled' operator='eq' value='0' />
                            </filter>
                            <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                            <filter type='and'>
                            <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                            </filter>
                            </link-entity>
                            </entity>
                            </fetch>"
                , System.Security.SecurityElement.Escape(userId));
                entityCollect = config.Service.RetrieveMultiple(new FetchExpression(userFetchQuery));
                Utility.SetTrace(string.Format("Got user collection. {0}", entityCollect.Entities.Count), config, ref traceLog);
                // A user who fails any of these conditions comes back as null. The WorkFor methods
                // treat that as "skip this user".
                if (entityCollect.Entities.Count == 0)
                {
                    entityCollect = null;
                    Utility.SetTrace("user is null", config, ref traceLog);
                }
            }

            catch (FaultException<OrganizationServiceFault> ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", methodName), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException == null
                                                    || ex.InnerException.Message == null)
                                                    ? ex.Message : ex.InnerException.Message);
            }
            return entityCollect;
        }
        #endregion
    }
}
