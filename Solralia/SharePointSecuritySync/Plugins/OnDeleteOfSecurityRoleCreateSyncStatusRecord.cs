/*
 * Handles a plugin message whose target id is used as a security role id. When the calling user
 * passes a role check and the license validates, it gathers several things: the active entity
 * configurations, their Read and Write privileges, and the enabled users who hold those privileges
 * through that role or through roles whose parent root role is that role. It then writes one sync
 * status record per matching connector, carrying this data serialized. Execute is the entry point,
 * and InitiateProcess and OnDeleteOfSecurityRoles call the helpers in a fixed order, because each
 * helper fills fields on the same list of EntityAndRoles objects that the next helper reads. A
 * single StringBuilder trace is passed by ref through the calls. Inner methods rewrap failures as
 * InvalidPluginExecutionException so that Execute logs them rather than letting them leave the
 * plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Data;
using System.ServiceModel;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Microsoft.Xrm.Sdk.Metadata;

namespace Solralia.SharePointSecuritySync.Plugins
{
    /// <summary>
    /// Holds no fields, so nothing persists between executions; every value travels through
    /// parameters, mainly the PluginConfig built in Execute and the shared trace builder.
    /// </summary>
    public class OnDeleteOfSecurityRoleCreateSyncStatusRecord : IPlugin
    {
        /// <summary>
        /// Runs in three steps: gate on the caller's role, validate the license, then start the
        /// sync. Any exception in those steps is logged and not rethrown, so a failure here does
        /// not surface to the operation that triggered the plugin.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            string methodName = "Execute : ";
            // Declared before the try so the catch handlers can pass it to SetTrace and
            // CreateErrorLog; it is still null there if the PluginConfig constructor itself
            // throws.
            PluginConfig config = null;
            // One builder collects trace text for the whole run; it is passed by ref to every
            // helper and its contents go into the error log when a handler below runs.
            var traceLog = new System.Text.StringBuilder();
            EntityCollection optionSetValueCollection = null;
            try
            {
                // PluginConfig instance contain plugin context data
                config = new PluginConfig(serviceProvider);
                Utility.SetTrace($"Inside  {methodName}", config, ref traceLog);
                // The returned collection acts as the gate: a null or empty result means the rest
                // of the process is skipped silently, with no error log.
                optionSetValueCollection = Utility.checkedLoggedInUserRole(config, ref traceLog);
                if (optionSetValueCollection != null && optionSetValueCollection.Entities.Count > 0)
                {
                    // The license check runs before any query or record creation, so if it throws,
                    // the handlers below log it and InitiateProcess is never reached.
                    Utility.ValidateLicense(config);
                    InitiateProcess(ref traceLog, config);
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                // Inner methods rewrap every failure as InvalidPluginExecutionException, so errors
                // raised below usually land in the second handler; this one mainly sees faults
                // thrown directly by calls made in Execute.
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                // Takes the message of the immediate inner exception when one exists, otherwise
                // the outer message; deeper nesting is not unwrapped.
                var inputerrorMessage = fault.InnerException?.Message ?? fault.Message;
                // All three handlers pass the same method name, the value 2 and the accumulated
                // trace, so the logged entries differ only by message text.
                Utility.CreateErrorLog(methodName, inputerrorMessage, 2, traceLog.ToString(), config);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var plputerrorMessage = plputex.InnerException?.Message ?? plputex.Message;
                Utility.CreateErrorLog(methodName, plputerrorMessage, 2, traceLog.ToString(), config);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var plperrorMessage = plpex.InnerException?.Message ?? plpex.Message;
                Utility.CreateErrorLog(methodName, plperrorMessage, 2, traceLog.ToString(), config);
            }
        }

        /// <summary>
        /// Writes the plugin context into the trace, then continues only when the context names a
        /// primary record.
        /// </summary>
        private void InitiateProcess(ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "InitiateProcess";
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);
                // MessageName is lowered only for the trace text; the switch in
                // OnDeleteOfSecurityRoles compares the original casing.
                Utility.SetTrace($"{methodName} Message Name : " + config.PluginContext.MessageName.ToLower(), config, ref traceLog);
                Utility.SetTrace($"{methodName} Primary EntityId : " + config.PluginContext.PrimaryEntityId, config, ref traceLog);
                Utility.SetTrace($"{methodName} Primary Entity Name : " + config.PluginContext.PrimaryEntityName, config, ref traceLog);
                Utility.SetTrace($"{methodName} Depth : " + config.PluginContext.Depth, config, ref traceLog);
                // An empty primary id means there is no record to act on, so the method returns
                // without creating any sync status record.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    Utility.SetTrace($"No Record Exists", config, ref traceLog);
                    return;
                }
                else
                {
                    OnDeleteOfSecurityRoles(ref traceLog, config);
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                // Rewrapping keeps only the message text and drops the original exception type and
                // stack. For example, a fault in RetrieveConnectorId becomes an
                // InvalidPluginExecutionException, which OnDeleteOfSecurityRoles catches in its
                // second handler and rewraps again. That happens once more here before Execute
                // logs the same message.
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
        }

        /// <summary>
        /// Builds the sync payload and writes the records. Connectors are read first, the role id
        /// comes next, and then the entity list is filled step by step: names, then privileges,
        /// then users and roles. Finally, one record is created per connector.
        /// </summary>
        private void OnDeleteOfSecurityRoles(ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "OnDeleteOfSecurityRoles";
            Guid roleId = Guid.Empty;
            string actionName = string.Empty;
            string actionDetails = string.Empty;
            // Stays 99 when the message name matches none of the switch cases, and that value is
            // then stored as the record's message option.
            int message = 99;
            Guid syncStatusId = Guid.Empty;
            EntityCollection optionSetValueCollection = null;
            string connectorId = string.Empty;

            List<EntityAndRoles> lstEntityConfiguration = null;
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);
                // The result drives the loop at the end: each returned connector row yields one
                // sync status record.
                optionSetValueCollection = RetrieveConnectorId(ref traceLog, config);
                // Maps the platform message name to the MessageType enum and converts it to the
                // integer that CreateSyncStatusRecord stores as an option set value.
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
                }
                Utility.SetTrace($"Inside {methodName} message {message}", config, ref traceLog);
                // roleId is set only for the Delete message; for any other message it keeps
                // Guid.Empty, and the role queries below then run with the empty id.
                GetInputParameterValue(ref roleId, ref traceLog, config);
                // The three calls must stay in this order. RetrieveSecurityMetadata sets
                // securityPrivilege on the objects this call creates, and GetUsers builds its
                // privilege filter from that field, then fills roles and userList on the same
                // objects.
                lstEntityConfiguration = RetrieveEntityConfiguration(ref traceLog, config);
                RetrieveSecurityMetadata(ref traceLog, config, ref lstEntityConfiguration);
                GetUsers(ref lstEntityConfiguration, roleId.ToString(), ref traceLog, config);
                // The business unit and user fields are set to the empty GUID's text form. The
                // same UserDetails instance, with all entity configurations, is embedded in every
                // connector's payload.
                var userDetails = new UserDetails() { EntityRoles = lstEntityConfiguration, BusinessUnit = Guid.Empty.ToString(), UserId = Guid.Empty.ToString() };
                // For a Delete of a role named "Sales Manager" this yields "Delete Security Role
                // Sales Manager"; if the role is not found, the name part is an empty string.
                actionName = $"{config.PluginContext.MessageName} Security Role {RetrieveRoleName(roleId, ref traceLog, config)}";
                // For two connector rows, the loop creates two records with the same name, message
                // and entity name; their payloads differ only in connectorId.
                for (int i = 0; i < optionSetValueCollection.Entities.Count; i++)
                {
                    // A connector row without the id attribute gives an empty string here, which
                    // CreateSyncStatusRecord must then turn into a GUID.
                    connectorId = optionSetValueCollection.Entities[i].Attributes.Contains("lorleza_connectorid") ? Convert.ToString(optionSetValueCollection.Entities[i].Attributes["lorleza_connectorid"]) : string.Empty;
                    // Only connector, entity name, role id and the user details carry data; the
                    // document-location, site, privilege and team fields are empty or null for
                    // this message.
                    var actionDetailsBE = new ActionDetails()
                    {
                        connectorId = connectorId,
                        entityAndRoles = userDetails,
                        entityConfigurationId = string.Empty,
                        entityName = config.PluginContext.PrimaryEntityName,
                        parentDocumentLocation = string.Empty,
                        parentLocRelativeUrl = string.Empty,
                        privileges = null,
                        regardingId = string.Empty,
                        sharepointSiteId = string.Empty,
                        roleId = roleId.ToString(),
                        teamDetails = null
                    };
                    // The serialized string is what the record stores in its action details field,
                    // so anything reading those records depends on the ActionDetails shape built
                    // above.
                    actionDetails = PluginExtensions.Serialize(actionDetailsBE);
                    // Create SyncStatus record
                    syncStatusId = CreateSyncStatusRecord(actionName, actionDetails, message, config.PluginContext.PrimaryEntityName, connectorId, ref traceLog, config);
                }
                // Reached only after the loop has finished, so the trace line does not show how
                // many records were created.
                Utility.SetTrace($"Inside {methodName} SyncStatus record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
        }

        /// <summary>
        /// Returns the connector rows with one fixed status value, newest first by created-on, or
        /// null when none match.
        /// </summary>
        private EntityCollection RetrieveConnectorId(ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "RetrieveConnectorId : ";
            EntityCollection entities = null;
            string fetch = "";
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);
                // The status code value is hard-coded in the filter, so connectors in any other
                // status are not returned and get no sync record.
                fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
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
                entities = config.Service.RetrieveMultiple(new FetchExpression(fetch));
                // An empty result is turned into null rather than an empty collection, so callers
                // must handle null separately.
                if (entities.Entities.Count == 0)
                {
                    return null;
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            return entities;
        }

        /// <summary>
        /// Reads the role id from the Target input parameter, but only for the Delete message; for
        /// other messages the ref argument is left as passed in.
        /// </summary>
        public void GetInputParameterValue(ref Guid roleId, ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            var methodName = "GetInputParameterValue";
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);
                // The comparison is done on the lowered name, so "Delete" and "delete" both match.
                if (config.PluginContext.MessageName.ToLower() == "delete")
                {
                    // For Delete, the platform supplies Target as an EntityReference, so the cast
                    // gives the deleted record's logical name and id.
                    EntityReference target = (EntityReference)config.PluginContext.InputParameters["Target"];
                    Utility.SetTrace("target.LogicalName: " + target.LogicalName + " target.Id: " + target.Id + "target.Name" + target.Name, config, ref traceLog);
                    roleId = target.Id;
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
        }

        /// <summary>
        /// Creates one sync status row and returns the new record's id. connectorId must parse as a
        /// GUID; a non-empty parentExecuteActionId must too.
        /// </summary>
        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, string connectorId, ref System.Text.StringBuilder traceLog, PluginConfig config, string parentExecuteActionId = "")
        {
            Entity syncStatusEntity = null;

            string methodName = "CreateSyncStatusRecord";
            Guid returnValue = Guid.Empty;
            try
            {
                Utility.SetTrace($"Function inside {methodName}.", config, ref traceLog);
                // The message is stored as an option set value, so the integer from the
                // MessageType mapping, or 99, must be a valid option for that column.
                syncStatusEntity = new Entity("lorleza_sss_syncstatus")
                {
                    ["lorleza_name"] = actionName,
                    ["lorleza_actiondetails"] = actionDetails,
                    ["lorleza_message"] = new OptionSetValue(message),
                    ["lorleza_entityname"] = entityName,
                };
                // The parent link is added only for a non-empty id. The optional parameter
                // defaults to empty, and OnDeleteOfSecurityRoles does not pass it, so its records
                // have no parent.
                if (!string.IsNullOrEmpty(parentExecuteActionId))
                {
                    syncStatusEntity["lorleza_syncstatus"] = new EntityReference("lorleza_sss_syncstatus", new Guid(parentExecuteActionId));
                }
                // new Guid throws FormatException for an empty or malformed string; the handlers
                // below rewrap that as InvalidPluginExecutionException, and no record is created.
                syncStatusEntity["lorleza_connector"] = new EntityReference("lorleza_connector", new Guid(connectorId));

                // Create returns the id the platform assigned, which becomes this method's result;
                // on failure the method throws, so Guid.Empty is never returned.
                returnValue = config.Service.Create(syncStatusEntity);

                traceLog.AppendLine($"Sync Status record created.");
                Utility.SetTrace($"Sync Status record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns one EntityAndRoles per active entity configuration that has a connector set,
        /// ordered by entity name ascending; it returns null when none match.
        /// </summary>
        private List<EntityAndRoles> RetrieveEntityConfiguration(ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "RetrieveEntityConfiguration: ";
            List<EntityAndRoles> lstEntityConfiguration = null;
            EntityCollection entityCollection = null;
            string fetch = string.Empty;
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);
                // Sets the Fetch Query
                fetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_entityconfiguration'>
                                <attribute name='lorleza_entityname' />
                                <order attribute='lorleza_entityname' descending='false' />
                                <filter type='and'>
                                <condition attribute='lorleza_connector' operator='not-null' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </entity>
                               </fetch>";
                // The query selects records in state 0 whose connector field is not null. Each row
                // is expected to carry an entity name, because the mapping below reads it without
                // checking.
                entityCollection = config.Service.RetrieveMultiple(new FetchExpression(fetch));
                Utility.SetTrace($"Inside {methodName} documentLocations.Entities.Count  {entityCollection.Entities.Count}", config, ref traceLog);
                // Returns null instead of an empty list, so the next steps receive null when
                // nothing is configured.
                if (entityCollection.Entities.Count == 0)
                {
                    return null;
                }
                if (entityCollection != null && entityCollection.Entities.Count > 0)
                {
                    // Reading the attribute by indexer throws KeyNotFoundException for a row
                    // without an entity name, which the handlers turn into
                    // InvalidPluginExecutionException.
                    lstEntityConfiguration = entityCollection.Entities.Select(singleEntity => new EntityAndRoles()
                    {
                        EntityName = singleEntity.Attributes["lorleza_entityname"].ToString()
                    }).ToList();
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            return lstEntityConfiguration;
        }

        /// <summary>
        /// Makes one metadata request per configured entity and stores that entity's Read and Write
        /// privileges on it; the list itself is changed only through its items.
        /// </summary>
        private void RetrieveSecurityMetadata(ref System.Text.StringBuilder traceLog, PluginConfig config, ref List<EntityAndRoles> entityRoles)
        {
            string methodName = "RetrieveSecurityMetadata: ";
            try
            {
                Utility.SetTrace($"Inside {methodName}.", config, ref traceLog);

                foreach (EntityAndRoles entityConfiguration in entityRoles)
                {
                    List<SecurityPrivilege> securityPrivilegeMetadatas = new List<SecurityPrivilege>();
                    // EntityFilters.Privileges limits the metadata response to the privilege list,
                    // and the configured entity name must be a valid logical name or Execute
                    // throws.
                    RetrieveEntityRequest retrievePrivileges = new RetrieveEntityRequest { EntityFilters = EntityFilters.Privileges, LogicalName = entityConfiguration.EntityName };
                    RetrieveEntityResponse entityData = (RetrieveEntityResponse)config.Service.Execute(retrievePrivileges);

                    foreach (SecurityPrivilegeMetadata securityPrivilege in entityData.EntityMetadata.Privileges)
                    {
                        SecurityPrivilege priv = new SecurityPrivilege();
                        // Only the Read and Write types are kept. For an entity with the Create,
                        // Read, Write, Delete, Append, AppendTo, Assign and Share privileges, two
                        // entries remain.
                        if (securityPrivilege.PrivilegeType == PrivilegeType.Write || securityPrivilege.PrivilegeType == PrivilegeType.Read)
                        {
                            priv.PrivilegeId = securityPrivilege.PrivilegeId;
                            priv.Name = securityPrivilege.Name;
                            priv.PrivilegeType = securityPrivilege.PrivilegeType;
                            priv.CanBeBasic = securityPrivilege.CanBeBasic;
                            priv.CanBeDeep = securityPrivilege.CanBeDeep;
                            priv.CanBeEntityReference = securityPrivilege.CanBeEntityReference;
                            priv.CanBeGlobal = securityPrivilege.CanBeGlobal;
                            priv.CanBeLocal = securityPrivilege.CanBeLocal;
                            securityPrivilegeMetadatas.Add(priv);
                        }
                    }
                    Utility.SetTrace("privilege Metadata count : " + securityPrivilegeMetadatas.Count.ToString(), config, ref traceLog);
                    // The list replaces any earlier value on the object; GenerateFetch later turns
                    // exactly these ids into the privilege filter.
                    entityConfiguration.securityPrivilege = securityPrivilegeMetadatas;
                    Utility.SetTrace($"Inside {methodName} privilege metadata : {securityPrivilegeMetadatas}", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
        }

        /// <summary>
        /// Builds a FetchXML "in" condition on privilegeid with one value element per privilege, in
        /// list order.
        /// </summary>
        private string GenerateFetch(List<SecurityPrivilege> securityPrivilegeMetadatas, ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            String methodName = "GenerateFetch";
            string condition = string.Empty;
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);

                // For two privileges with ids A and B the result is the condition element
                // containing the values A and then B, which GetUsers inserts into the privilege
                // link filter.
                condition = "<condition attribute='privilegeid' operator='in'>";

                // An empty list yields the condition element with no value children; a null list
                // throws here and is rewrapped by the handlers.
                foreach (SecurityPrivilege privilege in securityPrivilegeMetadatas)
                {
                    condition += "<value>";
                    condition += privilege.PrivilegeId.ToString();
                    condition += "</value>";
                }
                condition += "</condition>";

                Utility.SetTrace($"Condition: {condition}", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from {methodName}", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            return condition;
        }

        /// <summary>
        /// For each configured entity, finds users linked to the role, directly or through roles
        /// whose parent root role is the given role. It then records the role ids and a grouped
        /// list of user, privilege and depth mask per entity.
        /// </summary>
        private void GetUsers(ref List<EntityAndRoles> entityRoles, string roleid, ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "GetUsers";
            string teamsFetchXml = "";
            string userFetch = "";
            string queueFetch = "";
            string userId = string.Empty;
            int userCount = 0;
            // These locals are reassigned inside the loop; only the tables are reset per entity,
            // and the collections are replaced by each query.
            EntityCollection team1 = new EntityCollection();
            EntityCollection team2 = new EntityCollection();
            DataTable teamResults = new DataTable();
            DataTable queueResults = new DataTable();
            DataTable mergedTable = new DataTable();
            IEnumerable<UserList> users = null;
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);
                // Sets the Fetch Query
                List<UsersWithPrivileges> lstUsersWithPrivileges = new List<UsersWithPrivileges>();
                foreach (var entityConfiguration in entityRoles)
                {
                    // Fresh tables per entity keep rows from one entity's query out of the next
                    // entity's merge.
                    teamResults = new DataTable();
                    queueResults = new DataTable();
                    // The same privilege condition goes into both queries below, so both return
                    // only rows whose privilege is one of this entity's Read or Write privileges.
                    var condition = GenerateFetch(entityConfiguration.securityPrivilege, ref traceLog, config);
                    // The first query matches roles by parent root role id, not by their own id.
                    // Its users must be enabled, have access mode 0, have a directory object id
                    // and have a connection detail with a SharePoint user id. Privileges come from
                    // the parent role's role privileges, keeping depth masks 2, 4 or 8.
                    teamsFetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='role' >
                                    <attribute name='name' />
                                    <attribute name='businessunitid' />
                                    <attribute name='roleid' />
                                    <filter type='and' >
                                        <condition attribute='parentrootroleid' operator='eq' value='" + roleid + @"' />
                                    </filter>
                                            <link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' >
                                        <link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='User' >
                                            <attribute name='fullname' />
                                            <attribute name='systemuserid' />
                                            <attribute name='domainname' />
                                        <filter type='and'>
                                        <condition attribute='isdisabled' operator='eq' value='0' />
                                        <condition attribute='accessmode' operator='eq' value='0' />
                                        <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                        </filter>
                                        <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                        </link-entity>
                                    </link-entity>
                                    <link-entity name='role' from='roleid' to='parentrootroleid' link-type='outer' alias='parentrole' >
                                        <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' alias='roleprv' >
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
                                                   " + condition + @"
                                                </filter>
                                            </link-entity>
                                        </link-entity>
                                    </link-entity>
                                </entity>
                            </fetch>";
                    Utility.SetTrace("Security Role Count Fetch Xml:: " + teamsFetchXml, config, ref traceLog);
                    team1 = config.Service.RetrieveMultiple(new FetchExpression(teamsFetchXml));
                    Utility.SetTrace("Security Role Count: " + team1.Entities.Count, config, ref traceLog);

                    // When the query returns nothing, teamResults stays the empty table created
                    // for this entity, and the merge below still works.
                    if (team1.Entities.Count > 0)
                    {
                        traceLog.AppendLine($"Got user collection - Count{team1.Entities.Count}");
                        // Link-entity attributes come back with their alias prefix, so the table
                        // gets columns such as User.systemuserid and prv.privilegeid, which the
                        // grouping below reads.
                        teamResults = ConvertEntityCollToDataTable(team1, config, ref traceLog);
                    }

                    // The second query has the same user and privilege filters, but it matches the
                    // role by its own id and joins role privileges directly on that role rather
                    // than through a parent link.
                    userFetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='role' >
                                    <attribute name='name' />
                                    <attribute name='businessunitid' />
                                    <attribute name='roleid' />
                                    <filter type='and' ><condition attribute='roleid' operator='eq' value='" + roleid + @"' /></filter>
                                            <link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' >
                                        <link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='User' >
                                            <attribute name='fullname' />
                                            <attribute name='systemuserid' />
                                            <attribute name='domainname' />
                                            <filter type='and'>
                                            <condition attribute='isdisabled' operator='eq' value='0' />
                                            <condition attribute='accessmode' operator='eq' value='0' />
                                            <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                            </filter>
                                            <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                        </link-entity>
                                    </link-entity>
                                        <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' alias='roleprv' >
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
                                                   " + condition + @"
                                                </filter>
                                            </link-entity>
                                        </link-entity>
                                </entity>
                            </fetch>";
                    Utility.SetTrace("Security Role Count Fetch Xml:: " + userFetch, config, ref traceLog);
                    team2 = config.Service.RetrieveMultiple(new FetchExpression(userFetch));
                    Utility.SetTrace("Security Role Count: " + team2.Entities.Count, config, ref traceLog);

                    if (team2.Entities.Count > 0)
                    {
                        traceLog.AppendLine($"Got user collection - Count {team2.Entities.Count}");
                        queueResults = ConvertEntityCollToDataTable(team2, config, ref traceLog);
                    }

                    // Merge appends the second table's rows and adds any columns the first table
                    // lacks. With no primary key set, no rows are combined, so the same user can
                    // appear once from each query.
                    teamResults.Merge(queueResults);
                    if (teamResults.Rows.Count > 0)
                    {
                        // An existing roles list is kept and appended to, so role ids are added,
                        // not replaced.
                        entityConfiguration.roles = entityConfiguration.roles == null ? new List<Roles>() : entityConfiguration.roles;
                        foreach (DataRow loopDR in teamResults.Rows)
                        {
                            Utility.SetTrace($"adding role ", config, ref traceLog);
                            // One id is added per result row, so a role that appears in several
                            // rows, for example once per user and privilege, is added that many
                            // times.
                            entityConfiguration.roles.Add(new Roles() { RoleId = loopDR["roleid"].ToString() });
                            Utility.SetTrace($"Role added successfully ", config, ref traceLog);
                        }
                        // Groups on seven values and emits one UserList per distinct combination.
                        // Two rows with the same privilege, mask, user, email, privilege id and
                        // business unit collapse into one entry. The role id in the key is the
                        // method argument, so rows from different roles are not kept apart by
                        // role.
                        users = teamResults.AsEnumerable()
                                .GroupBy(row => new
                                {
                                    name = row.Field<string>("prv.name"),
                                    prvDepthMask = row.Field<string>("roleprv.privilegedepthmask"),
                                    userId = row.Field<string>("User.systemuserid"),
                                    userEmail = row.Field<string>("User.domainname"),
                                    prvId = row.Field<string>("prv.privilegeid"),
                                    roleId = roleid,
                                    businessUnitId = row.Field<string>("businessunitid"),
                                })
                                .Select(grp => new UserList
                                {
                                    Name = grp.Key.name,
                                    DepthMask = grp.Key.prvDepthMask,
                                    UserId = grp.Key.userId,
                                    UserEmail = grp.Key.userEmail,
                                    PrivilegeId = grp.Key.prvId,
                                    RoleId = grp.Key.roleId,
                                    BusinessUnitId = grp.Key.businessUnitId
                                });
                        // ToList runs the grouping now, against this entity's merged table; an
                        // entity whose merged table has no rows keeps whatever userList it had.
                        entityConfiguration.userList = users.ToList();
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
        }

        /// <summary>
        /// Counts role rows, excluding the given role, that the query links to the given user
        /// through the given privilege condition; generatedFetch is expected to be a condition
        /// element such as GenerateFetch builds.
        /// </summary>
        private int CheckUserHasSamePrivilegesWithDifferentRoles(string roleid, string userid, string generatedFetch, ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "GetUsers";
            string teamsFetchXml = "";
            EntityCollection team1 = null;
            try
            {
                // The role id and user id are passed through SecurityElement.Escape, so quotes,
                // ampersands and angle brackets become XML entities before being placed in the
                // attribute values. The condition text is inserted as is.
                teamsFetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='role' >
                                    <attribute name='name' />
                                    <attribute name='businessunitid' />
                                    <attribute name='roleid' />
                                    <filter type='and' >
                                        <condition attribute='roleid' operator='ne' value='"+ SecurityElement.Escape(roleid) + @"' />
                                    </filter>
                                    <link-entity name='systemuserroles' from='roleid' to='roleid' link-type='outer' visible='false' >
                                        <link-entity name='systemuser' from='systemuserid' link-type='outer' to='systemuserid' alias='User' >
                                            <attribute name='fullname' />
                                            <attribute name='systemuserid' />
                                            <attribute name='domainname' />
                                                <filter type='and'>
                                                <condition attribute ='systemuserid' operator= 'eq' value ='"+ SecurityElement.Escape(userid) +@"'/>
                                                <condition attribute='isdisabled' operator='eq' value='0' />
                                                <condition attribute='accessmode' operator='eq' value='0' />
                                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                                </filter>
                                                <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                                                <filter type='and'>
                                                <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                                </filter>
                                                </link-entity>
                                        </link-entity>
                                    </link-entity>
                                    <link-entity name='role' from='roleid' to='parentrootroleid' link-type='outer' alias='parentrole' >
                                        <link-entity name='roleprivileges' from='roleid' to='roleid' visible='false' alias='roleprv' >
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
                                                    " + generatedFetch+ @" 
                                                    </filter>
                                            </link-entity>
                                        </link-entity>
                                    </link-entity>
                                </entity>
                            </fetch>";
                Utility.SetTrace("fetch Xml : " + teamsFetchXml, config, ref traceLog);
                team1 = config.Service.RetrieveMultiple(new FetchExpression(teamsFetchXml));
                Utility.SetTrace("Security Role Count: " + team1.Entities.Count, config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            // The result is the count of rows the service returned, so zero means no other role
            // row matched the filters.
            return team1.Entities.Count;
        }

        /// <summary>
        /// Flattens an entity collection into a table with only string columns, creating each
        /// column the first time any entity has that attribute.
        /// </summary>
        private DataTable ConvertEntityCollToDataTable(EntityCollection connectorColl, PluginConfig config, ref System.Text.StringBuilder traceLog)
        {
            DataTable returnDataTable = new DataTable("results");
            string methodName = "ConvertEntityCollToDataTable";
            try
            {
                Utility.SetTrace($"function inside {methodName}", config, ref traceLog);
                // An empty collection returns a table with no columns and no rows, which Merge in
                // GetUsers accepts.
                if (connectorColl.Entities.Count > 0)
                {
                    for (int i = 0; i < connectorColl.Entities.Count; i++)
                    {
                        Entity en = connectorColl.Entities[i];
                        DataRow dr = returnDataTable.NewRow();
                        foreach (KeyValuePair<string, object> col in en.Attributes)
                        {
                            // Columns appear in order of first appearance; a column added during a
                            // later entity leaves it as DBNull in rows built earlier.
                            if (!returnDataTable.Columns.Contains(col.Key))
                            {
                                returnDataTable.Columns.Add(col.Key);
                            }
                            // Columns created by name alone have the string type, so every value
                            // is converted to text; this is why GetUsers reads cells with
                            // Field<string>.
                            dr[col.Key] = GetAttributeValue(col.Value, config, ref traceLog).ToString();
                        }
                        foreach (KeyValuePair<string, string> col in en.FormattedValues)
                        {
                            // Formatted values go into a separate column named after the attribute
                            // plus "name". For example, a businessunitid lookup puts its GUID text
                            // in businessunitid and its display text in businessunitidname.
                            if (!returnDataTable.Columns.Contains(col.Key + "name"))
                            {
                                returnDataTable.Columns.Add(col.Key + "name");
                            }
                            dr[col.Key + "name"] = col.Value;
                        }
                        // A row is added only after all its attributes and formatted values are
                        // written, so each entity becomes exactly one row.
                        returnDataTable.Rows.Add(dr);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            return returnDataTable;
        }

        /// <summary>
        /// Reduces an SDK attribute value to a plain value: lookups give their id, option sets and
        /// money give their numeric text, and aliased values are unwrapped recursively.
        /// </summary>
        private Object GetAttributeValue(object entityValue, PluginConfig config, ref System.Text.StringBuilder traceLog)
        {
            Object returnValue = "";
            string methodName = "GetAttributeValue";
            try
            {
                Utility.SetTrace($"Function inside {methodName}.", config, ref traceLog);
                // The switch compares the text that ToString returns, so a case applies only when
                // that text equals the full type name written there; any other value falls to the
                // default and is used as its own text.
                switch (entityValue.ToString())
                {
                    case "Microsoft.Xrm.Sdk.EntityReference":
                        // Returns the Guid itself, not text; the caller's ToString turns it into
                        // the GUID string stored in the table.
                        returnValue = ((EntityReference)entityValue).Id;
                        break;
                    case "Microsoft.Xrm.Sdk.OptionSetValue":
                        returnValue = ((OptionSetValue)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.Money":
                        returnValue = ((Money)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.AliasedValue":
                        // The recursion unwraps values from link-entity columns. For example, an
                        // aliased User.systemuserid holding a GUID returns that GUID after one
                        // level.
                        returnValue = GetAttributeValue(((AliasedValue)entityValue).Value, config, ref traceLog);
                        break;
                    default:
                        // A null value cannot reach this point because the switch expression
                        // already calls ToString; that NullReferenceException is rewrapped by the
                        // handlers below.
                        returnValue = entityValue.ToString();
                        break;
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            return returnValue;
        }

        /// <summary>
        /// Looks up the role by id and returns its name, or an empty string when no role matches,
        /// which leaves the sync status name ending in "Security Role ".
        /// </summary>
        private string RetrieveRoleName(Guid roleId, ref System.Text.StringBuilder traceLog, PluginConfig config)
        {
            string methodName = "RetrieveRoleName";
            string roleName = "";
            EntityCollection ur = null;
            string teamsFetchXml = "";
            try
            {
                Utility.SetTrace($"Inside {methodName}", config, ref traceLog);
                // Sets the Fetch Query
                teamsFetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='role'>
                                <attribute name='name' />
                                <attribute name='businessunitid' />
                                <attribute name='roleid' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='roleid' operator='eq' value='" + roleId + @"' />
                                </filter>
                              </entity>
                            </fetch>";
                Utility.SetTrace("Retrieve Role entity records  Fetch XML " + teamsFetchXml, config, ref traceLog);
                // Filtering on the primary key gives at most one role row, so the order clause has
                // no effect on which name is taken.
                ur = config.Service.RetrieveMultiple(new FetchExpression(teamsFetchXml));
                Utility.SetTrace("Team Collection Count " + ur, config, ref traceLog);

                if (ur != null && ur.Entities.Count > 0)
                {
                    // GetAttributeValue returns null when the name attribute is missing from the
                    // row, and the action name then ends in an empty string.
                    roleName = ur.Entities[0].GetAttributeValue<string>("name");
                    Utility.SetTrace("Got Team Name " + roleName, config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = fault.InnerException?.Message ?? fault.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (InvalidPluginExecutionException plputex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plputex.InnerException?.Message ?? plputex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            catch (Exception plpex)
            {
                Utility.SetTrace($"Exited from: {methodName}.", config, ref traceLog);
                var errorMessage = plpex.InnerException?.Message ?? plpex.Message;
                throw new InvalidPluginExecutionException(errorMessage);
            }
            return roleName;
        }
    }
}
