/*
 * Builds the SharePoint sync groups for one business unit and supplies lookup helpers that query
 * the organization service. CreateGroupForBusinessUnit resolves the entity from its configuration
 * record and reads its privilege ids. It gathers users granted them through security roles and
 * through teams, then merges the two lists. That single merged list feeds two builders in turn:
 * one keeps the organization-wide read and write groups, the other keeps four groups tied to this
 * business unit. The other methods read a record's SharePoint location and owner, build an
 * SPService from a connector row, and look up an entity's primary id and name columns. Each method
 * writes progress into the shared traceLog passed by ref, and on any exception traces its exit and
 * rethrows an InvalidPluginExecutionException.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Text;

namespace Solralia.SharePointSecuritySync.Workflows
{
    public partial class PerformBatchingAction
    {
        /// <summary>
        /// To get Entity Owner record detail
        /// </summary>
        /// <param name="regardingId"></param>
        /// <param name="entityName"></param>
        /// <param name="primaryFieldName"></param>
        /// <param name="connector"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        internal EntityCollection getOwnerIdOfRecord(Guid regardingId, string entityName, string primaryFieldName, Connector connector, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // The result stays null only until the query runs; every failure path below throws, so
            // a caller gets either the query's collection or an exception.
            EntityCollection ownerDetail = null;
            // Labels the entry and exit traces so traceLog shows where a failure happened.
            string functionName = "getOwnerIdOfRecord";
            try
            {

                Utility.SetTrace(string.Format("Function inside {0}.", functionName), config, ref traceLog);
                /// Fetch xml to get fetch the uer record from corresponding to content related to sharepoint
                string fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true' >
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
                                </link-entity>
                                </link-entity>
                                </entity>
                                </fetch>", regardingId, SecurityElement.Escape(entityName), SecurityElement.Escape(primaryFieldName), SecurityElement.Escape(Convert.ToString(connector.connector_id)));


                // The query returns the SharePoint document locations of regardingId whose
                // locationtype and servicetype are both 0. Each location is inner-joined to the
                // regarding record of entityName, matched on primaryFieldName, then to its owning
                // user and to that user's lorleza_connectiondetail row for this connector. Because
                // all joins are inner, the collection is empty when the owner is disabled or has
                // no Azure AD object id. It is also empty when the owner has accessmode other than
                // 0, no owninguser value, or no SharePoint user id for the connector.
                // SecurityElement.Escape keeps quotes or angle brackets in the names from breaking
                // the XML. regardingId is a Guid and is inserted as is.
                ownerDetail = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));

            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // Tracing before the throw records which function the failure left, because the
                // rethrown exception carries only a message.
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                // Rethrows with the inner exception's message when there is one, otherwise the
                // fault's own message; the original exception type and stack trace are not carried
                // over.
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                // An InvalidPluginExecutionException raised inside the try is caught here too and
                // wrapped in a new one with the same message.
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                // Any other exception, such as a null reference or a parse error, becomes an
                // InvalidPluginExecutionException so callers handle a single exception type.
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }

            // May be an empty collection when no location passes every filter.
            return ownerDetail;
        }

        /// <summary>
        /// To intialize SPService object
        /// </summary>
        /// <param name="connectorCollection"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        internal SPService InitializeSPServiceObject(EntityCollection connectorCollection, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Used only in the trace messages of this method.
            string functionName = "InitializeSPServiceObject";

            //declaration of local variable
            string clientId = string.Empty;
            // The secret read into this variable is never written to the trace; only the fact that
            // it was retrieved is logged.
            string clientSecretKey = string.Empty;
            string siteUrl = string.Empty;
            AliasedValue aliasName = null;
            // Stays null unless the collection holds at least one row, so callers must check the
            // result for null.
            SPService spService = null;

            try
            {

                // Only the first connector row is read; any further rows are ignored.
                if (connectorCollection != null && connectorCollection.Entities.Count > 0)
                {
                    // Logs the row count, not the function name.
                    Utility.SetTrace(string.Format("Inside {0}", connectorCollection.Entities.Count), config, ref traceLog);
                    // A missing or null lorleza_id yields a null clientId, which is passed to
                    // SPService unchanged.
                    clientId = connectorCollection.Entities[0].Attributes.Contains("lorleza_id") && connectorCollection.Entities[0].Attributes["lorleza_id"] != null ? (string)connectorCollection.Entities[0].Attributes["lorleza_id"] : null;
                    Utility.SetTrace(string.Format("Inside {0}: SharePoint ID {1}", functionName, clientId), config, ref traceLog);
                    // Same rule as the client id: a missing or null lorleza_passwordsecret becomes
                    // null.
                    clientSecretKey = connectorCollection.Entities[0].Attributes.Contains("lorleza_passwordsecret") && connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)connectorCollection.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                    Utility.SetTrace(string.Format("Inside {0}: password retrieved", functionName), config, ref traceLog);
                    // The row must carry an aliased column named aq.absoluteurl, i.e. absoluteurl
                    // read through a link-entity with alias aq. If the key is absent the indexer
                    // throws. If its value is null, reading Value on the next line throws. Both
                    // end in the catch blocks below.
                    aliasName = connectorCollection.Entities[0].Attributes["aq.absoluteurl"] != null ? (AliasedValue)connectorCollection.Entities[0].Attributes["aq.absoluteurl"] : null;
                    // The AliasedValue wraps the real column value; Convert.ToString turns it into
                    // the site URL string.
                    siteUrl = Convert.ToString(aliasName.Value);
                    Utility.SetTrace(string.Format("Inside {0}: SharePoint site Url : {1}", functionName, siteUrl), config, ref traceLog);
                    // The client id, the secret and the site URL together define which SharePoint
                    // site the returned SPService talks to.
                    spService = new SPService(clientId, clientSecretKey, siteUrl);
                    Utility.SetTrace(string.Format("Inside {0} SpService object has been Initialized", functionName), config, ref traceLog);
                }

            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }

            // Null when the collection was null or empty.
            return spService;
        }

        /// <summary>
        /// To get the primary field of related entity
        /// </summary>
        /// <param name="entityName"> Name of Entity</param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        public string GetEntityPrimaryField(string entityName, WorkflowConfig config, ref StringBuilder traceLog)
        {
            //declaration of local variable
            string functionName = "GetEntityPrimaryField : ";
            // Returned unchanged, as an empty string, when the response carries no metadata.
            string primaryEntityAttributeData = string.Empty;

            try
            {
                // EntityFilters.Entity asks only for entity-level metadata, which is enough for
                // the primary id and name and avoids loading every attribute.
                Utility.SetTrace(string.Format("Inside {0}.", functionName), config, ref traceLog);
                //generate request to get entity metadata
                var request = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = entityName
                };
                //execute request to get the entity metadata
                var response = (RetrieveEntityResponse)config.Service.Execute(request);

                //get entityMetadata from response
                EntityMetadata entityMetadata = response.EntityMetadata;
                // An unknown logical name makes Execute throw a fault, which the catch blocks turn
                // into an InvalidPluginExecutionException.
                if (entityMetadata != null)
                {
                    // For the account entity, for example, Id would be accountid and Name would be
                    // name.
                    PrimaryEntityAttributes primaryentityAttribute = new PrimaryEntityAttributes
                    {
                        Id = entityMetadata.PrimaryIdAttribute,

                        Name = entityMetadata.PrimaryNameAttribute,
                    };
                    // The pair is returned as a string produced by the Serialize extension, not as
                    // an object.
                    primaryEntityAttributeData = primaryentityAttribute.Serialize();
                    // Traces the object itself, so the logged text is whatever its ToString
                    // produces.
                    Utility.SetTrace(string.Format("Inside {0} Got the primary field {1}", functionName, primaryentityAttribute), config, ref traceLog);


                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }


            return primaryEntityAttributeData;
        }

        /// <summary>
        /// To get Regarding record against sync status
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entityAttributes"></param>
        /// <param name="regardingId"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private string RetrieveRecordDetails(string entityName, PrimaryEntityAttributes entityAttributes, Guid regardingId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            //declaration of local variable
            string functionName = "RetrieveRecordDetails : ";
            // Not declared in the signature's doc, but traceLog is shared by ref with the caller
            // like in the other methods.
            EntityCollection syncStatusCollection = null;
            string queryTosyncStatus = "";
            string primaryField = string.Empty;

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);
                // Selects the entity's primary id and primary name columns for the one record
                // whose id equals regardingId. For entityName account with Id accountid and Name
                // name, it fetches that account's name. The name column is used for ordering,
                // which matters little since at most one row matches the id.
                queryTosyncStatus = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='{0}'>
                                <attribute name='{1}' />
                                <attribute name='{2}' />
                                <order attribute='{3}' descending='false' />
                                <filter type='and' >
                                    <condition attribute='{4}' operator='eq' value='{5}' />
                                </filter>
                              </entity>
                            </fetch>", SecurityElement.Escape(entityName), SecurityElement.Escape(entityAttributes.Id), SecurityElement.Escape(entityAttributes.Name), SecurityElement.Escape(entityAttributes.Name), SecurityElement.Escape(entityAttributes.Id), regardingId);
                // The query returns at most one row because it filters on the primary key.
                syncStatusCollection = config.Service.RetrieveMultiple(new FetchExpression(queryTosyncStatus));
                Utility.SetTrace(string.Format("Sync Status Collection {0}", syncStatusCollection.Entities.Count), config, ref traceLog);

                // No matching record returns an empty string straight away.
                if (syncStatusCollection.Entities.Count != 0)
                {
                    // GetAttributeValue returns null when the record has no value in its name
                    // column, so a found record can yield null while a missing record yields an
                    // empty string.
                    primaryField = syncStatusCollection.Entities[0].GetAttributeValue<string>(string.Format("{0}", entityAttributes.Name));
                    Utility.SetTrace(string.Format("primaryField Value {0}", primaryField), config, ref traceLog);
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            // The primary name value of the regarding record, or null as described above.
            return primaryField;
        }

        /// <summary>
        /// create bu or org level groups as per configured.
        /// </summary>
        /// <param name="businessUnitId"></param>
        /// <param name="entityConfiguration"></param>
        /// <param name="pageNo"></param>
        /// <param name="connectorId"></param>
        /// <param name="bu"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        public void CreateGroupForBusinessUnit(Guid businessUnitId, Guid entityConfiguration, int pageNo, string connectorId, int bu, WorkflowConfig config, ref StringBuilder traceLog)
        {
            //declaration of local variable
            string functionName = "CreateGroupForBusinessUnit";
            string entityName = string.Empty;
            // One organization-level group is kept for each of these two privilege types.
            string[] organizationPrvType = new string[] { "read", "write" };
            IEnumerable<UserList> SRWithUsers = null;
            IEnumerable<UserList> SRWithUsersFromTeams = null;
            IEnumerable<UserList> finalUsers = null;
            // Each row is a scope and a privilege type; the four rows give four business-unit
            // groups: BU read, BU write, PC_BU read and PC_BU write.
            string[,] groupType = new string[,] { { "BU", "read" }, { "BU", "write" }, { "PC_BU", "read" }, { "PC_BU", "write" } };

            try
            {
                // The entity name selects the privileges. The first two entries of the returned
                // list are passed, in that order, to both user queries below, so the list needs at
                // least two entries or the indexing throws.
                entityName = RetrieveEntityNameFromEntityConfiguration(entityConfiguration, config, ref traceLog);
                //read privilege id
                List<SecurityPrivilegeMetadata> privilagesData = GetPrivilagesData(entityName, config, ref traceLog);

                //get users list from security role to user id
                SRWithUsers = GetSRWithUsers(Convert.ToString(privilagesData[0].PrivilegeId), Convert.ToString(privilagesData[1].PrivilegeId), businessUnitId.ToString(), config, ref traceLog).ToList();

                //get users list from team to user id
                SRWithUsersFromTeams = GetSRWithUsersFromTeams(Convert.ToString(privilagesData[0].PrivilegeId), Convert.ToString(privilagesData[1].PrivilegeId), businessUnitId.ToString(), config, ref traceLog).ToList();

                // Both user lists were materialized with ToList, so this Count does not rerun the
                // team query. The merged list then goes first to the organization-level groups and
                // then to the business-unit groups.
                Utility.SetTrace(string.Format("SRwithUsersFromTeams Count {0}", SRWithUsersFromTeams.Count()), config, ref traceLog);

                // merge the two users query into final list
                finalUsers = MergeListWithDistinct(SRWithUsers, SRWithUsersFromTeams, config, ref traceLog);

                // User Bu level
                CreateGroupForBUOrgLevel(pageNo, entityConfiguration, organizationPrvType, entityName, connectorId, finalUsers, bu, config, ref traceLog);

                // around the business unit (Bu or ParentBU)
                CreateGroupForBUOrPC_BULevel(entityConfiguration, businessUnitId, groupType, entityName, connectorId, finalUsers, config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
        }

        /// <summary>
        /// create bu or org level groups as per configured.
        /// </summary>
        /// <param name="pageNo"></param>
        /// <param name="organizationPrvType"></param>
        /// <param name="entityName"></param>
        /// <param name="connectorId"></param>
        /// <param name="finalUsers"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        private void CreateGroupForBUOrgLevel(int pageNo, Guid entityConfiguration, string[] organizationPrvType, string entityName, string connectorId, IEnumerable<UserList> finalUsers, int bu, WorkflowConfig config, ref StringBuilder traceLog)
        {
            //declaration of local variable
            string functionName = "CreateGroupForBUOrgLevel";
            // Group names have the form lorleza_<entity>_<privilege type> at this level.
            string groupName = string.Empty;
            EntityCollection groupsDetails = null;
            // Id of the group record that receives the member list; stays Guid.Empty when a found
            // group has no lorleza_sssgroupid value.
            Guid sssGroupId = Guid.Empty;
            IEnumerable<UserList> SRusers = null;
            string finalUsersJson = string.Empty;
            string existingUsers = string.Empty;

            try
            {
                // Runs once for read and once for write, so two groups are looked up or created
                // per call.
                for (int i = 0; i < organizationPrvType.Length; i++)
                {
                    // Reset each pass so the member list stored on the read group is never merged
                    // into the write group.
                    existingUsers = string.Empty;
                    // forming group name
                    groupName = "lorleza_" + entityName + "_" + organizationPrvType[i];
                    // For entityName account and read, the group name is lorleza_account_read.
                    Utility.SetTrace(string.Format("groupName : {0}.", groupName), config, ref traceLog);
                    // if group exist call update entity else create group
                    groupsDetails = RetrieveGroupDependOnGrpNameCondition(groupName, connectorId, config, ref traceLog);
                    // A non-null result means the group already exists for this connector and is
                    // read from its first row; otherwise a new group record is created below.
                    if (groupsDetails != null)
                    {
                        // The stored id is parsed from its string form, so a value that is not a
                        // valid Guid throws a FormatException, which the generic catch rewraps.
                        sssGroupId = groupsDetails.Entities[0].Contains("lorleza_sssgroupid") ? new Guid(groupsDetails.Entities[0].Attributes["lorleza_sssgroupid"].ToString()) : Guid.Empty;
                        // Existing members are kept only when pageNo is not 1 or bu is not 0. With
                        // pageNo 1 and bu 0, existingUsers stays empty and the group's list is
                        // rebuilt from this call's users alone. With pageNo 2, the stored list is
                        // merged with the new users.
                        if (pageNo != 1 || bu != 0)
                        {
                            existingUsers = groupsDetails.Entities[0].Contains("lorleza_user") ? groupsDetails.Entities[0].Attributes["lorleza_user"].ToString() : string.Empty;
                        }

                    }
                    else
                    {
                        // Created with Guid.Empty as its business unit, which marks it as a group
                        // not tied to any one business unit.
                        sssGroupId = CreateGroupEntityRecord(groupName, Guid.Empty, entityConfiguration, config, ref traceLog);


                    }
                    // An empty value here means the stored member list will be replaced rather
                    // than extended.
                    Utility.SetTrace(string.Format("existingUserjson : {0}.", existingUsers), config, ref traceLog);
                    // get related user of the user with regarding to organizationLevel.
                    SRusers = GetRelatedUser(finalUsers, "8", organizationPrvType[i], config, ref traceLog);


                    // merge the existing users with final user after doing query on security role and team;

                    if (string.IsNullOrEmpty(existingUsers))
                    {
                        // With nothing to keep, the stored JSON is only the users filtered for
                        // this privilege type.
                        finalUsersJson = (SRusers.ToList()).Serialize();
                    }
                    else
                    {
                        // The stored lorleza_user value must be JSON that deserializes to a list
                        // of UserList; anything else throws and is rewrapped by the catch blocks.
                        var exsitingUser = existingUsers.Deserialize<IEnumerable<UserList>>();

                        // Stored members come first and new users are appended only when
                        // UserListComparer finds no match among them.
                        exsitingUser = MergeListWithDistinctUser(exsitingUser, SRusers, config, ref traceLog);
                        finalUsersJson = (exsitingUser.ToList()).Serialize();
                    }

                    // The whole member list is traced, so large groups produce long trace entries.
                    Utility.SetTrace(string.Format("updated userJson : {0}.", finalUsersJson), config, ref traceLog);

                    // adding the user into lorleza_user fields of the existing group or created group
                    UpdateGroupEntityRecord(sssGroupId, finalUsersJson, config, ref traceLog, "", 0);
                }

            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
        }

        /// <summary>
        /// To merge user lists without duplicate records.
        /// </summary>
        /// <param name="existingUsers"></param>
        /// <param name="relatedUsers"></param>
        /// <returns></returns>
        internal IEnumerable<UserList> MergeListWithDistinctUser(IEnumerable<UserList> existingUsers, IEnumerable<UserList> relatedUsers, WorkflowConfig config, ref StringBuilder traceLog)
        {
            //declaration of local variable
            string functionName = "MergeListWithDistinctUser";
            // Holds a deferred sequence, not a list; nothing is compared until a caller enumerates
            // it.
            IEnumerable<UserList> MergedList = null;

            try
            {
                //merge list with distinct records
                MergedList = existingUsers.Union(relatedUsers, new UserListComparer());
                // Union yields the first copy of each equal pair, so when a user is in both lists
                // the existing entry is kept. Null sources throw ArgumentNullException here.
                // Errors from the comparer surface later, during enumeration outside this try
                // block, for example in the ToList call of CreateGroupForBUOrgLevel.
                return MergedList;

            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
        }

        /// <summary>
        /// create bu or parent bu level groups as per configured.
        /// </summary>
        /// <param name="businessUnitId"></param>
        /// <param name="groupType"></param>
        /// <param name="entityName"></param>
        /// <param name="connectorId"></param>
        /// <param name="finalUsers"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        private void CreateGroupForBUOrPC_BULevel(Guid entityConfiguration, Guid businessUnitId, string[,] groupType, string entityName, string connectorId, IEnumerable<UserList> finalUsers, WorkflowConfig config, ref StringBuilder traceLog)
        {
            //declaration of local variable
            string functionName = "CreateGroupForBUOrPCBULevel";
            // Group names at this level have the form lorleza_<entity>_<privilege
            // type>_<scope>_<business unit id>.
            string groupName = string.Empty;
            EntityCollection groupsDetails = null;
            // Id of the group record that receives the member list; falls back to Guid.Empty when
            // a found group has no lorleza_sssgroupid.
            Guid sssGroupId = Guid.Empty;
            IEnumerable<UserList> SRusers = null;
            string finalUsersJson = string.Empty;


            // Each pass looks up or creates one group and overwrites its member list, so a failure
            // midway leaves earlier groups updated.
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", functionName), config, ref traceLog);

                // Length of a two-dimensional array counts every element, so the four-by-two
                // groupType gives 8, and halving it loops over the 4 rows.
                for (int i = 0; i < groupType.Length / 2; i++)
                {
                    string existingUsers = string.Empty;
                    // forming group name
                    groupName = "lorleza_" + entityName + "_" + groupType[i, 1] + "_" + groupType[i, 0] + "_" + businessUnitId.ToString();

                    // if group exist call update entity else create group
                    groupsDetails = RetrieveGroupDependOnGrpNameCondition(groupName, connectorId, config, ref traceLog);
                    // For entity account, row PC_BU/write and a business unit id, the name is
                    // lorleza_account_write_PC_BU_ followed by that id; a non-null lookup result
                    // means the group exists for this connector.
                    if (groupsDetails != null)
                    {
                        // Same parsing rule as the organization level: a missing id becomes
                        // Guid.Empty and an invalid one throws.
                        sssGroupId = groupsDetails.Entities[0].Contains("lorleza_sssgroupid") ? new Guid(groupsDetails.Entities[0].Attributes["lorleza_sssgroupid"].ToString()) : Guid.Empty;
                    }
                    else
                    {
                        // Unlike the organization-level groups, the new group is linked to
                        // businessUnitId.
                        sssGroupId = CreateGroupEntityRecord(groupName, businessUnitId, entityConfiguration, config, ref traceLog);
                    }

                    // get related user of the user with regarding to organizationLevel.
                    if (groupType[i, 0] == "BU")
                    {
                        // Rows with scope BU pass filter value 2; every other row, here the PC_BU
                        // rows, passes 4.
                        SRusers = GetRelatedUser(finalUsers, "2", groupType[i, 1], config, ref traceLog);
                    }
                    else
                    {
                        SRusers = GetRelatedUser(finalUsers, "4", groupType[i, 1], config, ref traceLog);
                    }

                    // No stored members are merged at this level, so each call replaces the
                    // group's list with the users found in this call, whatever the page.
                    finalUsersJson = (SRusers.ToList()).Serialize();
                    // Traced before the update so the log shows what was about to be written even
                    // if the update fails.
                    Utility.SetTrace(string.Format("updated userJson : {0}.", finalUsersJson), config, ref traceLog);

                    // adding the user into lorleza_user fields of the existing group or created group
                    UpdateGroupEntityRecord(sssGroupId, finalUsersJson, config, ref traceLog, "", 0);
                }
            }

            catch (FaultException<OrganizationServiceFault> e)
            {
                // The trace label here is CreateGroupForBUOrPCBULevel, without the underscore, so
                // searches of traceLog must use that form.
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {

                // Any other failure, including a bad group id or a serialization error, is
                // rewrapped with its innermost message.
                Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
        }

    }
}
