/*
 * Reacts to a team membership message by creating sync status records. Each record describes the
 * team, the member ids in the request and, for each configured entity, the read and write
 * privileges the team's roles grant. Execute checks the caller's roles and calls ValidateLicense,
 * then InitiateProcess traces the context and hands control to OnAddOrRemoveMembers. That method
 * collects TeamId and MemberIds, loads entity configurations, attaches each entity's read/write
 * privilege metadata and queries each team role against those privileges. WorkOnSyncStatus then
 * serializes the gathered TeamDetails and creates one record per connector found. All methods
 * append to one shared trace builder, helpers rewrap every failure as
 * InvalidPluginExecutionException, and only Execute catches them and writes an error log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.IO;
using System.ServiceModel;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Declares no fields, so all state for a run lives in the PluginConfig built from the service
    /// provider and in the trace builder passed down the call chain.
    /// </summary>
    public class OnAddOrRemoveMembersToTeamCreateSyncStatusRecord : IPlugin
    {
        /// <summary>
        /// Entry point called by the platform; it never rethrows, so any failure below is recorded
        /// through CreateErrorLog and the triggering operation is not failed by this plugin.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Label written into the trace lines and passed to CreateErrorLog so the error record
            // names the outermost method.
            string functionName = "Execute : ";

            // Declared outside the try block so the catch blocks can hand it to SetTrace and
            // CreateErrorLog; it stays null if the PluginConfig constructor itself throws.
            PluginConfig config = null;
            #region TraceLogParameter

            // Shared trace buffer that every method below appends to; on failure its whole
            // content, including each "Exited from" line added while the exception travels
            // outward, goes into the error log.
            StringBuilder traceLog = new StringBuilder();

            // Holds the result of the role check; processing only continues when it is non-null
            // and has at least one entity.
            EntityCollection crmRoleCollection = null;

            #endregion
            try
            {
                config = new PluginConfig(serviceProvider);
                Utility.SetTrace(string.Format("Inside  {0}", functionName), config, ref traceLog);

                // Gate on the calling user's roles: when the helper returns null or an empty
                // collection, Execute ends here without creating any sync status record.
                crmRoleCollection = Utility.checkedLoggedInUserRole(config, ref traceLog);
                if (crmRoleCollection != null && crmRoleCollection.Entities.Count > 0)
                {
                    // Runs before any querying, so an exception it throws skips all processing and
                    // is handled by the catch blocks below.
                    Utility.ValidateLicense(config);
                    // InitiateProcess and everything it calls convert their failures to
                    // InvalidPluginExecutionException, so these catches normally see only that
                    // type.
                    InitiateProcess(ref traceLog, config);
                }
            }
            catch (FaultException<OrganizationServiceFault> faul)
            {
                // The "Exited from" line is appended before the message is chosen, so the logged
                // trace ends with the exit marker of Execute itself.
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                // Prefers the inner exception's message when present; for example a fault with no
                // inner exception logs its own Message unchanged.
                var message = faul.InnerException != null && faul.InnerException.Message != null ? faul.InnerException.Message : faul.Message;
                // Writes the error log with the function label, the chosen message, the fixed
                // value 2 and the full trace text, then returns normally.
                Utility.CreateErrorLog(functionName, message, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException pluginMessage)
            {
                // Same handling as the fault case; this is the path taken by the rewrapped
                // exceptions coming out of InitiateProcess.
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                var message = pluginMessage.InnerException != null && pluginMessage.InnerException.Message != null ? pluginMessage.InnerException.Message : pluginMessage.Message;
                Utility.CreateErrorLog(functionName, message, 2, traceLog.ToString(), config);
            }
            catch (Exception ex)
            {
                // Catches anything else, such as a failure inside the role check or
                // ValidateLicense, with the same logging.
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                var message = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                Utility.CreateErrorLog(functionName, message, 2, traceLog.ToString(), config);
            }

        }

        /// <summary>
        /// Traces the execution context (message name, primary entity id and name, depth) and then
        /// delegates all work to OnAddOrRemoveMembers.
        /// </summary>
        private void InitiateProcess(ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "InitiateProcess : ";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);
                // ToLower only affects the traced text; the switch in OnAddOrRemoveMembers
                // compares the original, case-sensitive MessageName.
                Utility.SetTrace(string.Format("{0} Message Name : ", functionName)+ config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary EntityId : ", functionName) + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Primary Entity Name : ", functionName) + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace(string.Format("{0} Depth : ", functionName) + config.PluginContext.Depth, config, ref traceLog);
               
                // Every failure from the processing chain arrives here already as
                // InvalidPluginExecutionException and is rewrapped once more below.
                OnAddOrRemoveMembers(ref traceLog, config);
            }
            catch (FaultException<OrganizationServiceFault> crmFaultException)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                // The new exception carries only a message and no inner exception, so at the next
                // level up the same text is picked again. For example, a fault with message M
                // raised in GetSecurityRoles reaches Execute still carrying M.
                throw new InvalidPluginExecutionException(crmFaultException.InnerException != null && crmFaultException.InnerException.Message != null ? crmFaultException.InnerException.Message : crmFaultException.Message);
            }
            catch (InvalidPluginExecutionException invalidPluginExecutionException)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(invalidPluginExecutionException.InnerException != null && invalidPluginExecutionException.InnerException.Message != null ? invalidPluginExecutionException.InnerException.Message : invalidPluginExecutionException.Message);
            }
            catch (Exception exception)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }

        }
        
        /// <summary>
        /// Builds the TeamDetails payload for one team and passes it to WorkOnSyncStatus; when the
        /// request has no TeamId nothing is queried and no record is created.
        /// </summary>
        private void OnAddOrRemoveMembers(ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "OnAddOrRemoveMembers";

            Guid teamId = Guid.Empty;
            // Stays -1 when the message name matches none of the switch cases, and that -1 is
            // later written as the option set value of the sync status record.
            int message = -1;
            string teamName = string.Empty;

            // Replaced by the result of RetrieveEntityConfiguration, then filtered to entities for
            // which at least one team role grants a matching privilege.
            List<EntityAndRoles> entityConfiguration = new List<EntityAndRoles>();

            EntityCollection securityRoles = null;
            List<Users> users = new List<Users>();
            TeamDetails teamDetails = new TeamDetails();
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);

                // Maps the platform message name to the integer of the matching MessageType
                // member. The comparison is exact and case-sensitive, so "addmembersteam" would
                // fall to the default branch.
                switch (config.PluginContext.MessageName)
                {
                    case "Create":
                        message = Convert.ToInt32(MessageType.Create);
                        break;
                    case "Update":
                        message = Convert.ToInt32(MessageType.Update);
                        break;
                    case "Delete":
                        message = Convert.ToInt32(MessageType.Delete);
                        break;
                    case "ModifyAccess":
                        message = Convert.ToInt32(MessageType.ModifyAccess);
                        break;
                    case "Associate":
                        message = Convert.ToInt32(MessageType.Associate);
                        break;
                    case "Disassociate":
                        message = Convert.ToInt32(MessageType.Disassociate);
                        break;
                    case "ReplacePrivileges":
                        message = Convert.ToInt32(MessageType.ReplacePrivilege);
                        break;
                    case "AddMembersTeam":
                        message = Convert.ToInt32(MessageType.AddMembers);
                        break;
                    case "RemoveMembersTeam":
                        message = Convert.ToInt32(MessageType.RemoveMembers);
                        break;
                    // Unknown messages are not rejected; processing continues with message left at
                    // -1.
                    default:
                        break;
                }
                // Traces every input parameter key and value, which records the raw TeamId and
                // MemberIds even if later steps fail.
                foreach (var queryString in config.PluginContext.InputParameters)
                {
                    Utility.SetTrace(string.Format("InputParameters.Key: {0} InputParameters.Value: {1}", queryString.Key, queryString.Value), config, ref traceLog);
                }

                // Only requests carrying a TeamId parameter are processed; the whole payload and
                // record creation sit inside this branch.
                if (config.PluginContext.InputParameters.Contains("TeamId"))
                {
                    // Direct cast, so a TeamId parameter of any type other than Guid throws
                    // InvalidCastException, which is rewrapped by the catches below.
                    teamId = (Guid)config.PluginContext.InputParameters["TeamId"];
                    Utility.SetTrace(string.Format("Team id {0}", teamId), config, ref traceLog);
                    // Fills teamName through the ref parameter; it stays empty when no team
                    // matches the id.
                    RetrieveTeamsToSetTeamName(ref teamName, teamId, ref traceLog, config);
                    Utility.SetTrace(string.Format("Team Name {0}", teamName), config, ref traceLog);
                    // MemberIds is optional here; without it the payload carries an empty user
                    // list.
                    if (config.PluginContext.InputParameters.Contains("MemberIds"))
                    {
                        // Each member id becomes a Users entry holding only the id as a string, in
                        // the order given by the request.
                        Guid[] members = (Guid[])config.PluginContext.InputParameters["MemberIds"];
                        foreach (Guid member in members)
                        {
                            config.Tracing.Trace("MemberIds.Id: " + member);
                            Users usersObj = new Users();
                            usersObj.Id = member.ToString();
                            users.Add(usersObj);
                        }
                    }

                    // Loads the configured entity names; the list entries have no privileges or
                    // roles yet at this point.
                    entityConfiguration = RetrieveEntityConfiguration(ref traceLog, config);

                    Utility.SetTrace(string.Format("Inside {0} {1}", functionName, entityConfiguration.Count), config, ref traceLog);
                    // Must run before the role check below, because
                    // CheckSecurityRolesForSharePoint reads each entity's securityPrivilege list
                    // to build its privilege filter.
                    RetrieveSecurityMetadata(ref traceLog, config, ref entityConfiguration);

                    // Returns null rather than an empty collection when the team has no roles, so
                    // the role check and filtering below are skipped in that case.
                    securityRoles = GetSecurityRoles(teamId, ref traceLog, config);
                    if (securityRoles != null)
                    {
                        // Each team role is checked against every configured entity; matching rows
                        // accumulate in each entity's roles list across all roles.
                        for (int i = 0; i < securityRoles.Entities.Count; i++)
                        {
                            CheckSecurityRolesForSharePoint(ref entityConfiguration, securityRoles.Entities[i].Id, ref traceLog, config);

                        }
                        // Drops entities that no team role grants a matching privilege on. For
                        // example, with configurations for two entities where roles match only the
                        // first, one entry remains. This filter is only applied when the team has
                        // roles.
                        entityConfiguration = entityConfiguration.Where(x => x.roles.Count > 0).ToList();
                        Utility.SetTrace(string.Format("Inside {0} {1} {2}", functionName, entityConfiguration, entityConfiguration.Count), config, ref traceLog);
                    }
                    // The business unit comes from the execution context, not from the team record
                    // queried earlier.
                    teamDetails.BusinessUnit = config.PluginContext.BusinessUnitId;
                    teamDetails.TeamId = teamId;
                    teamDetails.users = users;
                    teamDetails.EntityRoles = entityConfiguration;
                    Utility.SetTrace(string.Concat("teamDetails.BusinessUnit: ", teamDetails.BusinessUnit, " teamDetails.TeamId: ", teamDetails.TeamId, "teamDetails.users", teamDetails.users.Count), config, ref traceLog);
                    // Passes "team" as the entity name used for metadata lookup, null user
                    // details, and the assembled TeamDetails as the payload.
                    WorkOnSyncStatus(message, "team", teamName, teamId, ref traceLog, config, null, teamDetails);
                }
            }
            catch (FaultException<OrganizationServiceFault> crmFaultException)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                // Rewraps so the message seen by InitiateProcess is the innermost available text.
                throw new InvalidPluginExecutionException(crmFaultException.InnerException != null && crmFaultException.InnerException.Message != null ? crmFaultException.InnerException.Message : crmFaultException.Message);
            }
            catch (InvalidPluginExecutionException invalidPluginExecutionException)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(invalidPluginExecutionException.InnerException != null && invalidPluginExecutionException.InnerException.Message != null ? invalidPluginExecutionException.InnerException.Message : invalidPluginExecutionException.Message);
            }
            catch (Exception exception)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(exception.InnerException != null && exception.InnerException.Message != null ? exception.InnerException.Message : exception.Message);
            }
        }

        /// <summary>
        /// This function is used to get an security mapping configurations in the list.
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private List<EntityAndRoles> RetrieveEntityConfiguration(ref StringBuilder traceLog, PluginConfig config)
        {
            // Returns the configured entity names, or null when the query finds none.
            string functionName = "RetrieveEntityConfiguration: ";
            List<EntityAndRoles> entityRoles = null;
            EntityCollection entityConfiguration = null;
            string query = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);
                #region Sync Status Entity Retrive FetchXML
                // Selects only active configurations (statecode 0) that have a connector set,
                // returning just the entity name, ordered by entity name ascending.
                query = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_entityconfiguration'>
                                <attribute name='lorleza_entityname' />
                                <order attribute='lorleza_entityname' descending='false' />
                                <filter type='and'>
                                <condition attribute='lorleza_connector' operator='not-null' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </entity>
                               </fetch>";
                #endregion
                #region Retrieve entityConfiguration Records
                // A single RetrieveMultiple call, so the result holds at most one page of records.
                entityConfiguration = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace(string.Format("Inside {0} documentLocations.Entities.Count  {1}", functionName, entityConfiguration.Entities.Count), config, ref traceLog);
                // An empty result gives null instead of an empty list, so callers get null in that
                // case.
                if (entityConfiguration.Entities.Count == 0)
                    return null;
                if (entityConfiguration != null && entityConfiguration.Entities.Count > 0)
                {
                    // Reads the name through the indexer, so a configuration whose entity name is
                    // empty, and therefore absent from the returned attributes, throws
                    // KeyNotFoundException.
                    entityRoles = entityConfiguration.Entities.Select(singleEntity => new EntityAndRoles()
                    {
                        EntityName = singleEntity.Attributes["lorleza_entityname"].ToString(),

                    }).ToList();
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // The list order follows the ascending entity name order of the query.
            return entityRoles;
        }

        /// <summary>
        /// Retrieve entity Security Privilege Metadata
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <param name="entityRoles"></param>
        private void RetrieveSecurityMetadata(ref StringBuilder traceLog, PluginConfig config, ref List<EntityAndRoles> entityRoles)
        {
            string functionName = "RetrieveSecurityMetadata: ";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", functionName), config, ref traceLog);
                // Issues one metadata request per configured entity, so the cost grows with the
                // number of configurations.
                foreach (var entity in entityRoles)
                {
                    List<SecurityPrivilege> securityPrivilegeMetadatas = new List<SecurityPrivilege>();
                    // Requests only the privilege part of the entity metadata for the configured
                    // logical name; an unknown name makes the platform return a fault.
                    RetrieveEntityRequest entityRequest = new RetrieveEntityRequest()
                    {
                        EntityFilters = EntityFilters.Privileges,
                        LogicalName = entity.EntityName
                    };
                    // Each entity defines its own set of privileges, which is why the lookup is
                    // repeated per entity.
                    var metadataEntity = (RetrieveEntityResponse)config.Service.Execute(entityRequest);
                    foreach (SecurityPrivilegeMetadata privilegeMetadata in metadataEntity.EntityMetadata.Privileges)
                    {
                        SecurityPrivilege privilegeMetadataInfo = new SecurityPrivilege();

                        // Keeps only the Read and Write privileges; every other privilege type is
                        // dropped, so at most these two kinds feed the privilege filter built in
                        // GenerateFetch.
                        if (privilegeMetadata.PrivilegeType == PrivilegeType.Write || privilegeMetadata.PrivilegeType == PrivilegeType.Read)
                        {
                            privilegeMetadataInfo.PrivilegeId = privilegeMetadata.PrivilegeId;
                            privilegeMetadataInfo.Name = privilegeMetadata.Name;
                            privilegeMetadataInfo.PrivilegeType = privilegeMetadata.PrivilegeType;
                            privilegeMetadataInfo.CanBeBasic = privilegeMetadata.CanBeBasic;
                            privilegeMetadataInfo.CanBeDeep = privilegeMetadata.CanBeDeep;
                            privilegeMetadataInfo.CanBeEntityReference = privilegeMetadata.CanBeEntityReference;
                            privilegeMetadataInfo.CanBeGlobal = privilegeMetadata.CanBeGlobal;
                            privilegeMetadataInfo.CanBeLocal = privilegeMetadata.CanBeLocal;
                            securityPrivilegeMetadatas.Add(privilegeMetadataInfo);
                        }
                    }
                    Utility.SetTrace(string.Format("privilege Metadata count : {0}", securityPrivilegeMetadatas.Count.ToString()), config, ref traceLog);
                    // Replaces any earlier list on the entity; an entity whose metadata has no
                    // read or write privilege gets an empty list.
                    entity.securityPrivilege = securityPrivilegeMetadatas;
                    Utility.SetTrace(string.Format("Inside {0} privilege metadata : {1}", functionName, securityPrivilegeMetadatas), config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }

            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// GetSecurityRoles
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection GetSecurityRoles(Guid teamId, ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "GetSecurityRoles";
            string query = "";
            EntityCollection securityRoles = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);
                // Lists the roles assigned to the team through the teamroles intersect table,
                // distinct and ordered by role name.
                query = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='role'>
                                <attribute name='name' />
                                <attribute name='businessunitid' />
                                <attribute name='roleid' />
                                <order attribute='name' descending='false' />
                                <link-entity name='teamroles' from='roleid' to='roleid' visible='false' intersect='true'>
                                  <link-entity name='team' from='teamid' to='teamid' alias='team'>
                                    <filter type='and'>
                                      <condition attribute='teamid' operator='eq' value='{0}' />
                                    </filter>
                                  </link-entity>
                                </link-entity>
                              </entity>
                            </fetch>", teamId);
                Utility.SetTrace(string.Format("Inside {0} fetchXml {1}", functionName, query), config, ref traceLog);
                // The team id is formatted straight into the FetchXML, so it must be a Guid value
                // as given by the caller.
                securityRoles = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace(string.Format("Inside {0} roleCollection.Entities.Count  {1}", functionName, securityRoles.Entities.Count), config, ref traceLog);
                // Normalizes an empty result to null, which is what OnAddOrRemoveMembers tests
                // for.
                if (securityRoles.Entities.Count == 0)
                    securityRoles = null;
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return securityRoles;
        }

        /// <summary>
        /// This function is used to GenerateFetch
        /// </summary>
        /// <param name="securityPrivilegeMetadatas"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private string GenerateFetch(List<SecurityPrivilege> securityPrivilegeMetadatas, ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "GenerateFetch";
            string condition = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);


                // Builds a FetchXML "in" condition on privilegeid that
                // CheckSecurityRolesForSharePoint inserts into its privilege filter.
                condition = "<condition attribute='privilegeid' operator='in'>";
                // Appends one value element per privilege in list order. For example, privileges
                // with ids p1 and p2 give "<condition attribute='privilegeid'
                // operator='in'><value>p1</value><value>p2</value></condition>".
                foreach (var value in securityPrivilegeMetadatas)
                {
                    condition += "<value>";
                    condition += value.PrivilegeId.ToString();
                    condition += "</value>";
                }

                // An empty list still yields an opening and closing condition tag with no values
                // in between.
                condition += "</condition>";
                Utility.SetTrace(string.Format("Condition: {0}", condition), config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return condition;
        }

        /// <summary>
        /// This function is used to collect, per configured entity, the privileges the given role grants.
        /// </summary>
        /// <param name="entityRoles"></param>
        /// <param name="roleId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        private void CheckSecurityRolesForSharePoint(ref List<EntityAndRoles> entityRoles, Guid roleId, ref StringBuilder traceLog, PluginConfig config)
        {
            EntityCollection crmRoleCollection = new EntityCollection();
            string functionName = "CheckSecurityRolesForSharePoint: ";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);
                #region Get Entity Roles SecurityRole
                // Runs one query per configured entity for the given role, so a team with R roles
                // and E entities costs R times E queries in total.
                foreach (var entity in entityRoles)
                {
                    // Reads entity.securityPrivilege, so RetrieveSecurityMetadata must already
                    // have filled it for every entity in the list.
                    string condition = GenerateFetch(entity.securityPrivilege, ref traceLog, config);
                    // Filters on the given role id, joins it to the role whose roleid equals its
                    // parentrootroleid, and reads that root role's privileges. It keeps only
                    // privileges in the generated id list and only rows with depth mask 2, 4 or 8,
                    // so a grant at any other depth mask produces no row.
                    string query = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                        <entity name='role'>
                                        <attribute name='name' />
                                        <attribute name='businessunitid' />
                                        <attribute name='roleid' />
                                        <filter type='and'>
                                        <condition attribute='roleid' operator='eq' value='{0}'/>
                                        </filter>
                                        <link-entity name='role' from='roleid' to='parentrootroleid' link-type='inner' alias='parentrole'>
                                        <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' intersect='true' alias='rp'>
                                        <attribute name='privilegedepthmask' />
                                        <filter type='or'>
                                                <condition attribute='privilegedepthmask' operator='eq' value='2' />
                                                <condition attribute='privilegedepthmask' operator='eq' value='4' />
                                                <condition attribute='privilegedepthmask' operator='eq' value='8' />
                                            </filter>
                                            <link-entity name='privilege' from='privilegeid' to='privilegeid' alias='ac' >
                                                <attribute name='name' />
                                                <attribute name='privilegeid' />
                                                <filter type='and' >
                                                    {1} 
                                                    </filter>
                                                    </link-entity>
                                                    </link-entity>
                                                    </link-entity>
                                                    </entity>
                                                    </fetch>", roleId, condition);

                    // Each returned row pairs the role with one matching privilege, so a role
                    // granting both read and write on an entity yields two rows.
                    crmRoleCollection = config.Service.RetrieveMultiple(new FetchExpression(query));
                    // Creates the list on first use so rows from later roles are appended rather
                    // than replacing earlier ones.
                    entity.roles = entity.roles == null ? new List<Roles>() : entity.roles;
                    // No rows means this role grants none of the entity's read or write privileges
                    // at the filtered depths, and nothing is added.
                    if (crmRoleCollection != null && crmRoleCollection.Entities.Count > 0)
                    {
                        for (int i = 0; i < crmRoleCollection.Entities.Count; i++)
                        {
                            // Aliased columns come back as AliasedValue and are unwrapped; the
                            // "ac." and "rp." prefixes match the link-entity aliases in the query
                            // above, so renaming an alias there breaks these lookups.
                            entity.roles.Add
                                (
                                new Roles()
                                {
                                    Name = crmRoleCollection.Entities[i].Attributes["name"].ToString(),
                                    RoleId = crmRoleCollection.Entities[i].Id.ToString(),
                                    PrivilegeName = Convert.ToString(((AliasedValue)crmRoleCollection.Entities[i].Attributes["ac.name"]).Value),
                                    PrivilegeDepthMask = Convert.ToString(((AliasedValue)crmRoleCollection.Entities[i].Attributes["rp.privilegedepthmask"]).Value),
                                    PrivilegeID = Convert.ToString(((AliasedValue)crmRoleCollection.Entities[i].Attributes["ac.privilegeid"]).Value),
                                    BusinessUnitId = ((EntityReference)crmRoleCollection.Entities[i].Attributes["businessunitid"]).Id.ToString()
                                }
                                );
                        }
                    }
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This function is used to CreateSyncStatusRecord
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="actionDetails"></param>
        /// <param name="message"></param>
        /// <param name="entityName"></param>
        /// <param name="connectorId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, string connectorId, ref StringBuilder traceLog, PluginConfig config)
        {
            Entity syncStatus = null;
            string functionName = "CreateSyncStatusRecord";
            Guid syncStatusId = Guid.Empty;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", functionName), config, ref traceLog);
                // Builds the sync status record with name, serialized action details, connector
                // reference, message and entity name, and creates it through the organization
                // service.
                syncStatus = new Entity("lorleza_sss_syncstatus");

                syncStatus["lorleza_name"] = actionName;

                syncStatus["lorleza_actiondetails"] = actionDetails;

                // new Guid throws FormatException when connectorId is empty or not a Guid string,
                // which is rewrapped below, so every connector passed in must carry its id.
                syncStatus["lorleza_connector"] = new EntityReference("lorleza_connector", new Guid(connectorId));

                // Stores the message integer chosen in OnAddOrRemoveMembers, including -1 for
                // message names that were not mapped.
                syncStatus["lorleza_message"] = new OptionSetValue(message);

                syncStatus["lorleza_entityname"] = entityName;


                // A separate Create call is issued for each connector, so partial results are
                // possible when a later connector's create fails.
                syncStatusId = config.Service.Create(syncStatus);

                Utility.SetTrace("Sync Status record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // Returns the new record id, or Guid.Empty only if an exception was thrown, which is
            // always rethrown first.
            return syncStatusId;
        }

        /// <summary>
        /// This function is used to WorkOnSyncStatus
        /// </summary>
        /// <param name="message"></param>
        /// <param name="entityLogName"></param>
        /// <param name="config"></param>
        private void WorkOnSyncStatus(int message, string entityLogName, string teamName, Guid teamId, ref StringBuilder traceLog, PluginConfig config, UserDetails userDetails = null, TeamDetails teamDetails = null, string memberName = null)
        {
            string functionName = "WorkOnSyncStatus";

            string actionDetails = string.Empty;
            string actionName = string.Empty;
            string primaryFieldValue = string.Empty;
            EntityCollection connectorList = null;
            string connectorId = string.Empty;
            try
            {
                // Returns null when no connector matches the status filter, in which case the loop
                // below creates nothing.
                connectorList = RetrieveConnectorId(ref traceLog, config);
                // Looks up the primary name of the team record through metadata and a query, and
                // the result is written to the trace.
                primaryFieldValue = GetPrimaryFieldValue(entityLogName, teamId, ref traceLog, config);

                Utility.SetTrace(string.Format("Inside {0} primaryFieldValue {1}", functionName, primaryFieldValue), config, ref traceLog);
                #region Prepare Action Details
                // Most fields are set to empty strings or null, so the serialized payload
                // describes only the entity name, user details and team details.
                ActionDetails actionDetailsParentObj = new ActionDetails();
                // Uses the context's primary entity name unless the platform reports "none", in
                // which case the passed name ("team" from this class) is used.
                actionDetailsParentObj.entityName = config.PluginContext.PrimaryEntityName == "none" ? entityLogName : config.PluginContext.PrimaryEntityName;
                // This class passes null for userDetails, so entityAndRoles is null in every
                // payload built here.
                actionDetailsParentObj.entityAndRoles = userDetails;
                actionDetailsParentObj.connectorId = string.Empty;
                actionDetailsParentObj.entityConfigurationId = string.Empty;
                actionDetailsParentObj.parentDocumentLocation = string.Empty;
                actionDetailsParentObj.parentLocRelativeUrl = string.Empty;
                actionDetailsParentObj.regardingId = string.Empty;
                actionDetailsParentObj.sharepointSiteId = string.Empty;
                actionDetailsParentObj.privileges = null;
                actionDetailsParentObj.roleId = string.Empty;
                actionDetailsParentObj.teamDetails = teamDetails != null ? teamDetails : null;
                // Serialized once and reused, so every connector's record gets the identical
                // action details text.
                actionDetails = actionDetailsParentObj.Serialize();
                Utility.SetTrace(string.Format("Inside {0}", actionDetails), config, ref traceLog);
                #endregion
                // The name is built from teamName, which may be empty or null when the team lookup
                // found nothing.
                actionName = string.Format("Add Members to team {0}", teamName);
                Utility.SetTrace(string.Format("Inside {0} Action Name {1}", functionName, actionName), config, ref traceLog);
                #region Create Sync Status
                // The null check in the loop condition covers the case where RetrieveConnectorId
                // found no connectors.
                for (int connectorCount = 0; connectorList != null && connectorCount < connectorList.Entities.Count; connectorCount++)
                {
                    // A connector row without the id attribute yields an empty string, which makes
                    // CreateSyncStatusRecord throw when it parses the Guid.
                    connectorId = connectorList.Entities[connectorCount].Attributes.Contains("lorleza_connectorid") ? Convert.ToString(connectorList.Entities[connectorCount].Attributes["lorleza_connectorid"]) : string.Empty;
                    // The returned record id is not kept; only the side effect of creating the
                    // record is needed.
                    CreateSyncStatusRecord(actionName, actionDetails, message, actionDetailsParentObj.entityName, connectorId, ref traceLog, config);
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This function is used to RetrieveConnectorId
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityCollection RetrieveConnectorId(ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "RetrieveConnectorId : ";
            EntityCollection crmConnectorCollection = null;
            string query = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);

                #region Sync Status Entity Retrive FetchXML
                // Selects connectors whose statuscode equals the value in the filter, newest first
                // by creation date.
                query = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='lorleza_connector' >
                                    <attribute name='statuscode' />
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_sharepointsite' />
                                    <attribute name='lorleza_id' />
                                    <attribute name='lorleza_storagename' />
                                    <attribute name='statecode' />
                                    <order attribute='createdon' descending='true' />
                                    <filter type='and' >
                                        <condition attribute='statuscode' operator='eq' value='966620000' />
                                    </filter>
                                </entity>
                            </fetch>";
                #endregion

                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", query), config, ref traceLog);

                #region Retrieve Connector Records
                // A single RetrieveMultiple call, so only the first page of matching connectors is
                // processed.
                crmConnectorCollection = config.Service.RetrieveMultiple(new FetchExpression(query));

                // An empty result becomes null, which WorkOnSyncStatus treats as "no connectors".
                if (crmConnectorCollection.Entities.Count == 0)
                {
                    return null;
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            // Returns the collection ordered by creation date descending, and WorkOnSyncStatus
            // creates records in that order.
            return crmConnectorCollection;
        }

        /// <summary>
        /// This function is used to GetPrimaryFieldValue
        /// </summary>
        /// <param name="entityLogicalName"></param>
        /// <param name="teamId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private string GetPrimaryFieldValue(string entityLogicalName, Guid teamId, ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "GetPrimaryFieldValue";

            string primaryField = string.Empty;
            string primaryFieldValue = string.Empty;
            PrimaryEntityAttributes primaryEntityAttributes = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);

                // Gets the primary id and primary name attribute names as a serialized
                // PrimaryEntityAttributes string, or an empty string if no metadata came back.
                primaryField = GetEntityPrimaryField(entityLogicalName, ref traceLog, config);
                #region Deserialize To object

                // Rebuilds the attribute-name pair from the serialized text produced by
                // GetEntityPrimaryField.
                primaryEntityAttributes = PluginExtensions.Deserialize<PrimaryEntityAttributes>(primaryField);
                primaryEntityAttributes = PluginExtensions.Deserialize<PrimaryEntityAttributes>(primaryField);

                Utility.SetTrace(string.Format("Inside {0} Entity Attribute ID {1} Name {2}", functionName, primaryEntityAttributes.Id, primaryEntityAttributes.Name), config, ref traceLog);
                #endregion
                // Uses the primary id attribute for the filter and the primary name attribute as
                // the value to read. For "team" the platform metadata gives teamid and name, so
                // this reads the team's name.
                primaryFieldValue = RetrieveRecordDetails(entityLogicalName, primaryEntityAttributes, teamId, ref traceLog, config);
                Utility.SetTrace(string.Format("Inside {0} primaryFieldValue {1}", functionName, primaryFieldValue), config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return primaryFieldValue;
        }

        /// <summary>
        /// This function is used to GetEntityPrimaryField
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected string GetEntityPrimaryField(string entityName, ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "GetEntityPrimaryField : ";
            string primaryEntityAttributes = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}.", functionName), config, ref traceLog);
                // Requests only the entity-level metadata, which includes the primary id and
                // primary name attribute names.
                RetrieveEntityRequest entityRequest = new RetrieveEntityRequest()
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = entityName
                };
                RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)config.Service.Execute(entityRequest);

                #region Gather entity metadata, iterate through the attributes

                EntityMetadata entityMetadata = entityResponse.EntityMetadata;

                // When metadata is null the method returns the initial empty string.
                if (entityMetadata != null)
                {
                    PrimaryEntityAttributes primaryEntityAttributesObj = new PrimaryEntityAttributes();
                    //Entity Attributes
                    primaryEntityAttributesObj.Id = entityMetadata.PrimaryIdAttribute;
                    primaryEntityAttributesObj.Name = entityMetadata.PrimaryNameAttribute;
                    #region Serialize To Ordered String
                    // Serialized so it can be returned as a string; GetPrimaryFieldValue
                    // deserializes it straight back.
                    primaryEntityAttributes = primaryEntityAttributesObj.Serialize();

                    #endregion
                    Utility.SetTrace(string.Format("Inside {0} Got the primary field {1}", functionName, primaryEntityAttributesObj), config, ref traceLog);
                }

                #endregion
            }
            catch (SaveChangesException faul)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(faul.InnerException != null && faul.InnerException.Message != null ? faul.InnerException.Message : faul.Message);
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            // Either the serialized attribute pair or an empty string.
            return primaryEntityAttributes;
        }

        /// <summary>
        /// This function is used to RetrieveRecordDetails
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entityAttributes"></param>
        /// <param name="regardingId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private string RetrieveRecordDetails(string entityName, PrimaryEntityAttributes entityAttributes, Guid regardingId, ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "RetrieveRecordDetails : ";
            EntityCollection crmRecordsCollection = null;
            string query = "";
            string primaryField = string.Empty;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);

                #region Entity Retrive FetchXML
                // Fills the entity name, then the primary id and name attributes twice each, and
                // the record id. For "team" this selects teamid and name, orders by name, and
                // filters teamid equal to the given id.
                query = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='{0}'>
                                <attribute name='{1}' />
                                <attribute name='{2}' />
                                <order attribute='{3}' descending='false' />
                                <filter type='and' >
                                    <condition attribute='{4}' operator='eq' value='{5}' />
                                </filter>
                              </entity>
                            </fetch>", entityName, entityAttributes.Id, entityAttributes.Name, entityAttributes.Name, entityAttributes.Id, regardingId);
                #endregion

                Utility.SetTrace(string.Format("Retrieve syncstatus entity records  Fetch XML {0}", query), config, ref traceLog);

                #region Retrieve Sync Status Records
                // Expected to return at most one row because the filter is on the primary id.
                crmRecordsCollection = config.Service.RetrieveMultiple(new FetchExpression(query));

                Utility.SetTrace(string.Format("Sync Status Collection {0}", crmRecordsCollection.Entities.Count), config, ref traceLog);
                // With no matching record the method returns an empty string instead of null.
                if (crmRecordsCollection.Entities.Count != 0)
                {
                    // GetAttributeValue returns null when the name attribute is absent from the
                    // row, for example when the record's name is empty.
                    primaryField = crmRecordsCollection.Entities[0].GetAttributeValue<string>(string.Format("{0}", entityAttributes.Name));
                    Utility.SetTrace(string.Format("primaryField Value {0}", primaryField), config, ref traceLog);
                }
                else
                {
                    // Early return inside the try block; the trace then shows no "primaryField
                    // Value" line for this call.
                    return string.Empty;
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return primaryField;
        }

        /// <summary>
        /// Looks up the team by id and writes its name into the ref parameter, leaving the caller's
        /// value unchanged when no team matches.
        /// </summary>
        private void RetrieveTeamsToSetTeamName(ref string teamName, Guid teamId, ref StringBuilder traceLog, PluginConfig config)
        {
            string functionName = "RetrieveTeamsToSetTeamName :";
            string query = "";
            EntityCollection securityTeams = null;
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);
                // Filters on teamid only, so at most one team matches; the extra attributes are
                // fetched but only name is read.
                query = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='team'>
                                <attribute name='name' />
                                <attribute name='businessunitid' />
                                <attribute name='teamid' />
                                <attribute name='teamtype' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='teamid' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", teamId);
                Utility.SetTrace(string.Format("Retrieve Connector entity records  Fetch XML {0}", query), config, ref traceLog);
                // The team id is formatted straight into the query, like the role lookup in
                // GetSecurityRoles.
                securityTeams = config.Service.RetrieveMultiple(new FetchExpression(query));
                Utility.SetTrace(string.Format("Team Collection Count {0}", securityTeams), config, ref traceLog);
                // Takes the first row only; an empty collection leaves teamName as it was passed
                // in.
                if (securityTeams != null && securityTeams.Entities.Count > 0)
                {
                    // GetAttributeValue yields null if the name attribute is missing from the row,
                    // so teamName can become null here.
                    teamName = securityTeams.Entities[0].GetAttributeValue<string>("name");
                    Utility.SetTrace(string.Format("Got Team Name {0}", teamName), config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> crmEx)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(crmEx.InnerException != null && crmEx.InnerException.Message != null ? crmEx.InnerException.Message : crmEx.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from {0}", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
    }
}
