using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Workflows
{
    /// <summary>
    /// The members of PerformBatchingAction that its pieces call and none defines: which SharePoint Security Sync group
    /// (lorleza_sssgroup) holds a user for a privilege, by the depth at which the user's roles grant it.
    /// </summary>
    public partial class PerformBatchingAction
    {
        #region Roles Of User
        /// <summary>
        /// The deepest depth (2 business unit, 4 parent: child business units, 8 organization) at which another of the
        /// user's roles grants the privilege, other than the given depth; 0 when none does.
        /// </summary>
        public int GetRoles(string userId, string privId, string depthMask, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string methodName = "GetRoles";
            string roleFetchQuery = "";
            EntityCollection entityCollect = null;
            int depth = 0;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                roleFetchQuery = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='role'>
                            <attribute name='roleid' />
                            <link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' intersect='true'>
                            <filter type='and'>
                            <condition attribute='systemuserid' operator='eq' value='{0}' />
                            </filter>
                            </link-entity>
                            <link-entity name='role' from='roleid' to='parentrootroleid' link-type='inner' alias='parentrole'>
                            <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' intersect='true' alias='roleprv'>
                            <attribute name='privilegedepthmask' />
                            <filter type='and'>
                            <condition attribute='privilegeid' operator='eq' value='{1}' />
                            <condition attribute='privilegedepthmask' operator='in'>
                            <value>2</value>
                            <value>4</value>
                            <value>8</value>
                            </condition>
                            <condition attribute='privilegedepthmask' operator='ne' value='{2}' />
                            </filter>
                            </link-entity>
                            </link-entity>
                            </entity>
                            </fetch>"
                , System.Security.SecurityElement.Escape(userId), System.Security.SecurityElement.Escape(privId), System.Security.SecurityElement.Escape(depthMask));
                entityCollect = config.Service.RetrieveMultiple(new FetchExpression(roleFetchQuery));
                if (entityCollect.Entities.Count > 0)
                {
                    depth = entityCollect.Entities.Max(role => Convert.ToInt32(((AliasedValue)role.Attributes["roleprv.privilegedepthmask"]).Value));
                }
                Utility.SetTrace(string.Format("User {0} has privilege {1} at depth {2} through other roles", userId, privId, depth), config, ref traceLog);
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
            return depth;
        }

        /// <summary>
        /// How many of the user's roles other than roleId grant the privilege at the same depth.
        /// </summary>
        public int CheckUserHasSamePrivilegesWithDifferentRoles(string userId, string privId, string depth, string roleId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string methodName = "CheckUserHasSamePrivilegesWithDifferentRoles";
            string roleFetchQuery = "";
            EntityCollection entityCollect = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                roleFetchQuery = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='role'>
                            <attribute name='roleid' />
                            <filter type='and'>
                            <condition attribute='roleid' operator='ne' value='{3}' />
                            <condition attribute='parentrootroleid' operator='ne' value='{3}' />
                            </filter>
                            <link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' intersect='true'>
                            <filter type='and'>
                            <condition attribute='systemuserid' operator='eq' value='{0}' />
                            </filter>
                            </link-entity>
                            <link-entity name='role' from='roleid' to='parentrootroleid' link-type='inner' alias='parentrole'>
                            <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' intersect='true' alias='roleprv'>
                            <filter type='and'>
                            <condition attribute='privilegeid' operator='eq' value='{1}' />
                            <condition attribute='privilegedepthmask' operator='eq' value='{2}' />
                            </filter>
                            </link-entity>
                            </link-entity>
                            </entity>
                            </fetch>"
                , System.Security.SecurityElement.Escape(userId), System.Security.SecurityElement.Escape(privId), System.Security.SecurityElement.Escape(depth), System.Security.SecurityElement.Escape(roleId));
                entityCollect = config.Service.RetrieveMultiple(new FetchExpression(roleFetchQuery));
                Utility.SetTrace(string.Format("Other roles with the privilege: {0}", entityCollect.Entities.Count), config, ref traceLog);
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
            return entityCollect.Entities.Count;
        }
        #endregion

        #region Group Name
        /// <summary>
        /// The part of a group's name (lorleza_entity_read, lorleza_entity_write_BU_id, lorleza_entity_read_PC_BU_id)
        /// that names the permission and depth of the role's privilege, or of depthMask when it is not 0.
        /// </summary>
        public string CreateConditionSearchByName(Roles roles, WorkflowConfig config, ref StringBuilder traceLog, int depthMask)
        {
            string methodName = "CreateConditionSearchByName";
            string searchByName = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", methodName), config, ref traceLog);
                searchByName = Convert.ToString(roles.PrivilegeName).ToLower().Contains("read") ? "read" : "write";
                switch (depthMask == 0 ? Convert.ToInt32(roles.PrivilegeDepthMask) : depthMask)
                {
                    case 2:
                        searchByName += "[_]BU[_]";
                        break;
                    case 4:
                        searchByName += "[_]PC[_]BU[_]";
                        break;
                }
                Utility.SetTrace(string.Format("searchByName {0}", searchByName), config, ref traceLog);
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
            return searchByName;
        }
        #endregion

        #region Deleted Role
        /// <summary>
        /// A user of a deleted role leaves the group of the role's privilege, unless another role grants it at the same
        /// depth, and joins the group of the depth at which the user's other roles still grant it.
        /// </summary>
        public void CheckUserIsHavingSameSecurityPrivileges(string userId, string privId, string roleId, string connectorId, string buId, string entityName, string depth, string name, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string methodName = "CheckUserIsHavingSameSecurityPrivileges";
            Roles roles = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0} user {1} privilege {2}", methodName, userId, name), config, ref traceLog);
                roles = new Roles() { RoleId = roleId, BusinessUnitId = buId, PrivilegeID = privId, PrivilegeDepthMask = depth, PrivilegeName = name };
                AssociateSecurityRoleToUser(null, entityName, roles, new Guid(userId), connectorId, new OptionSetValue((int)MessageType.Delete), config, ref traceLog);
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
    }
}
