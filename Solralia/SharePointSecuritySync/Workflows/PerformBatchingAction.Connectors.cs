/*
 * Reads and writes the Dataverse records that link SharePoint sites to folder permissions. The
 * records are connectors with their linked site URL, connection-detail rows that pair a system
 * user with a SharePoint user id, and the connector's stored group id.
 * WorkOnAssignOrRemoveUserToFolder drives the folder work: it finds a record's document locations,
 * picks the newest connector for each location's site, and hands that connector to Core to remove
 * and/or grant a user's access. Every method logs entry through Utility.SetTrace and runs its
 * query or write through config.Service. On any exception it logs its exit and rethrows as
 * InvalidPluginExecutionException. Two UserList comparers are also provided for set operations on
 * user lists.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Activities;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Text;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using System.Security;
using Microsoft.Xrm.Sdk.Workflow;
using System.Runtime.Serialization.Json;
using System.IO;
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using static Solralia.SharePointSecuritySync.Workflows.BusinessEntity.Enum;
using System.Data.SqlClient;

namespace Solralia.SharePointSecuritySync.Workflows
{
    public partial class PerformBatchingAction
    {
        /// <summary>
        /// Treats two UserList items as equal when DepthMask, Name and UserEmail all match. The
        /// hash uses DepthMask alone, so equal items always hash alike. Items that differ only in
        /// Name or UserEmail land in the same bucket and are told apart by Equals.
        /// </summary>
        public class UserListComparer : IEqualityComparer<UserList>
        {
            bool IEqualityComparer<UserList>.Equals(UserList s1, UserList s2)
            {
                return (s1.DepthMask == s2.DepthMask && s1.Name == s2.Name && s1.UserEmail == s2.UserEmail);
            }

            int IEqualityComparer<UserList>.GetHashCode(UserList obj)
            {
                // A null item hashes to 0 instead of throwing, so null entries can sit in a hashed
                // set.
                if (obj == null)
                    return 0;
                // Any field used here must also be compared in Equals, or equal items could get
                // different hashes and Distinct/Except would miss them.
                return obj.DepthMask.GetHashCode();
            }
        }
        /// <summary>
        /// Applies exactly the same equality and hash rules as UserListComparer, so either type
        /// gives the same results in Distinct, Except or HashSet.
        /// </summary>
        public class userListComparer : IEqualityComparer<UserList>
        {
            bool IEqualityComparer<UserList>.Equals(UserList s1, UserList s2)
            {
                return (s1.DepthMask == s2.DepthMask && s1.Name == s2.Name && s1.UserEmail == s2.UserEmail);
            }

            int IEqualityComparer<UserList>.GetHashCode(UserList obj)
            {
                if (obj == null)
                    return 0;
                return obj.DepthMask.GetHashCode();
            }
        }

        #region TO RETRIEVE CONNECTOR FOR PROVIDE ADMIN PERMISSION ADN GET THE ACCESS TOKEN

        /// <summary>
        /// Loads one lorleza_connector by its primary key, including credentials, auth type,
        /// authenticating user, the stored SharePoint group id and the linked site's absoluteurl
        /// (alias "aq"). Returns null, not an empty collection, when no connector matches, so
        /// callers must null-check before reading Entities.
        /// </summary>
        private EntityCollection RetrieveConnector(Guid connectorId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string FUNCTIONNAME = "RetrieveConnector : ";
            EntityCollection _entityCollectionResult = null;
            string fetchXml = "";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", FUNCTIONNAME), config, ref traceLog);

                // The inner link to sharepointsite drops connectors with no site set, so such a
                // connector also yields null. The createdon ordering has no effect here because
                // the id filter matches at most one row.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' >
                                <entity name='lorleza_connector' >
                                    <attribute name='statuscode' />
                                    <attribute name='lorleza_name' />
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_sharepointsite' />
                                    <attribute name='lorleza_id' />
                                    <attribute name='lorleza_passwordsecret' />
                                    <attribute name='lorleza_storagename' />
                                    <attribute name='lorleza_authtype' />
                                    <attribute name='lorleza_authenticatedby' />
                                    <attribute name='statecode' />
                                    <attribute name='lorleza_sharepointusergroupid' />
                                    <order attribute='createdon' descending='true' />
                                    <filter type='and' >
                                        <condition attribute='lorleza_connectorid' operator='eq' value='{0}' />
                                    </filter>
                                    <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='aq' >
                                     <attribute name = 'absoluteurl' /> 
                                     <attribute name='sharepointsiteid' />
                                 </link-entity>
                                </entity>
                            </fetch>", connectorId);

                // Linked-entity columns come back as AliasedValue entries keyed "aq.absoluteurl"
                // and "aq.sharepointsiteid", not as plain attributes.
                _entityCollectionResult = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));

                if (_entityCollectionResult.Entities.Count == 0)
                {
                    // This early return skips the final return. A non-empty result reaches the end
                    // of the method unchanged.
                    return null;
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                // Each catch logs the exit, then throws a new InvalidPluginExecutionException
                // carrying the inner exception's message if there is one, otherwise the caught
                // exception's own message. The original exception object is not attached, so only
                // that message text reaches the caller.
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return _entityCollectionResult;
        }
        /// <summary>
        /// Creates a new lorleza_connectiondetail row that ties a system user to a connector and
        /// stores that user's SharePoint user id under connectorName. It does not look for an
        /// existing row first, so two calls for the same user and connector create two rows.
        /// RetrieveConnectionDetailsRecords and UpdateConnectionDetails cover reading and changing
        /// an existing one.
        /// </summary>
        private void CreateConnectionDetailsEntityRecord(string connectorName, string userId, Guid userRecordId, Guid connectorId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string FUNCTIONNAME = "CreateConnectionDetailsEntityRecord";
            Entity connectionDetailsEntity = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", FUNCTIONNAME), config, ref traceLog);
                //Create new Entity for create Record in CRM
                connectionDetailsEntity = new Entity("lorleza_connectiondetail");
                connectionDetailsEntity["lorleza_name"] = connectorName;
                // Convert.ToString on a string returns it as is, so a null userId is stored as an
                // empty column.
                connectionDetailsEntity["lorleza_sharepointuserid"] = Convert.ToString(userId);
                // Both lookups are set as EntityReferences by id only. Create fails with a fault
                // if either referenced record does not exist, and that fault surfaces through the
                // catch blocks below.
                connectionDetailsEntity["lorleza_user"] = new EntityReference("systemuser", userRecordId);
                connectionDetailsEntity["lorleza_connector"] = new EntityReference("lorleza_connector", connectorId);
                config.Service.Create(connectionDetailsEntity);
                Utility.SetTrace("Connection Details  Entity record is created.", config, ref traceLog);
                // The same message is also appended straight to traceLog, so it appears there
                // whatever SetTrace does with the text.
                traceLog.AppendLine("Connection Details  Entity record is created.");
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Overwrites the SharePoint user id on one existing lorleza_connectiondetail row.
        /// </summary>
        private void UpdateConnectionDetails(Guid connectionDetailsID, string userId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string FUNCTIONNAME = "UpdateConnectionDetails";
            Entity connectionDetailsEntity = null;
            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", FUNCTIONNAME), config, ref traceLog);
                connectionDetailsEntity = new Entity("lorleza_connectiondetail");
                // Setting Id makes Update target that row. Only lorleza_sharepointuserid is in the
                // attribute set, so name, user and connector keep their current values.
                connectionDetailsEntity.Id = connectionDetailsID;
                connectionDetailsEntity["lorleza_sharepointuserid"] = userId;
                config.Service.Update(connectionDetailsEntity);
                Utility.SetTrace("Connection details Updated.", config, ref traceLog);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Writes a SharePoint group id onto an existing connector record. RetrieveConnector reads
        /// it back through lorleza_sharepointusergroupid.
        /// </summary>
        private void UpdateConnectorWithGroupId(Guid connectorId, string groupId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string FUNCTIONNAME = "UpdateConnectorWithGroupId";
            Entity _connectorEntity = null;

            try
            {
                Utility.SetTrace(string.Format("Function inside {0}.", FUNCTIONNAME), config, ref traceLog);
                // Both values are logged straight into traceLog before the write, so a failed
                // update still leaves the attempted ids in the log.
                traceLog.AppendLine(string.Format("connectorId {0} and groupId {1}.", connectorId, groupId));
                _connectorEntity = new Entity("lorleza_connector");
                _connectorEntity.Id = connectorId;
                // Only this attribute is sent, so the connector's credentials, site and auth
                // settings are left untouched.
                _connectorEntity["lorleza_sharepointusergroupid"] = groupId;
                config.Service.Update(_connectorEntity);
                Utility.SetTrace("Connector record is updated.", config, ref traceLog);
                traceLog.AppendLine("Connector record is updated.");
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Finds the connection-detail rows for one connector and one system user that already have
        /// a SharePoint user id, ordered by name. Unlike RetrieveConnector, it returns the
        /// collection even when it is empty, so callers check Entities.Count rather than null.
        /// </summary>
        private EntityCollection RetrieveConnectionDetailsRecords(Guid connectorId, Guid userId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string FUNCTIONNAME = "RetrieveConnectionDetailsRecords : ";
            EntityCollection _entityCollectionResult = null;
            string fetchXml = "";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", FUNCTIONNAME), config, ref traceLog);

                // The not-null condition leaves out rows created without a SharePoint user id. A
                // user with only such rows therefore looks the same as a user with no row at all.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_connectiondetail'>
                                <attribute name='lorleza_connectiondetailid' />
                                <attribute name='lorleza_sharepointuserid' />
                                <attribute name='lorleza_name' />
                                <attribute name='createdon' />
                                <order attribute='lorleza_name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='lorleza_connector' operator='eq' value='{0}' />
                                  <condition attribute='lorleza_user' operator='eq' value='{1}' />
                                    <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                                </filter>
                              </entity>
                            </fetch>", connectorId, userId);

                _entityCollectionResult = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));

                // The count is logged so an empty lookup shows up in the trace even though nothing
                // is thrown.
                Utility.SetTrace(string.Format("SharePointUserId Collection {0}", _entityCollectionResult.Entities.Count), config, ref traceLog);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return _entityCollectionResult;
        }

        #endregion

        #region SHAREPOINT DOCUMENT ASSIGN AND REMOVE USER OR GROUP
        /// <summary>
        /// Applies one permission change to every SharePoint folder of a record. It resolves the
        /// entity's primary id column, loads the record's document locations, and for each location
        /// turns its relative URL and newest site connector into a Connector. It then calls Core
        /// according to message: Remove revokes the user, Assign grants permissionId, and Update
        /// does both in that order. Any other message value loads the data but changes nothing.
        /// </summary>
        internal void WorkOnAssignOrRemoveUserToFolder(int message, string entityName, string entityId, ActionDetails actionDetails, WorkflowConfig config, ref StringBuilder traceLog)
        {
            string FUNCTIONNAME = "WorkOnAssignOrRemoveUserToFolder";
            string primaryEntityFieldId = string.Empty;
            string siteCollectionId = string.Empty;
            string relativeUrl = string.Empty;

            PrimaryEntityAttributes entityPrimaryFieldData = null;
            EntityCollection _sharePointDocumentLocationresult = null;
            EntityCollection _connectorsCollection = null;
            SPService _SPService_ = null;
            // One Connector and one Core instance serve every location. The Connector's fields are
            // overwritten for each location that has a connector, and left as they were for a
            // location that has none.
            Connector connector = new Connector();
            Core core = new Core();
            try
            {

                // Returns a serialized description of the entity's primary key column, turned into
                // PrimaryEntityAttributes below. Its Id names the column used to join the record
                // to its document locations.
                primaryEntityFieldId = GetEntityPrimaryField(entityName, config, ref traceLog);

                entityPrimaryFieldData = primaryEntityFieldId.Deserialize<PrimaryEntityAttributes>();

                _sharePointDocumentLocationresult = RetrieveDocumentLocation(entityName, entityId, entityPrimaryFieldData, ref traceLog, config);

                // A record with no document locations leaves the loop unentered, and the method
                // returns without calling Core.
                if (_sharePointDocumentLocationresult != null && _sharePointDocumentLocationresult.Entities.Count > 0)
                {
                    for (int i = 0; i < _sharePointDocumentLocationresult.Entities.Count; i++)
                    {
                        // A location without sitecollectionid yields an empty string, which is
                        // still passed to RetrieveConnectors below.
                        siteCollectionId = _sharePointDocumentLocationresult.Entities[i].Attributes.Contains("sitecollectionid") ? _sharePointDocumentLocationresult.Entities[i].GetAttributeValue<Guid>("sitecollectionid").ToString() : string.Empty;
                        Utility.SetTrace(string.Format("siteCollectionId {0}", siteCollectionId), config, ref traceLog);

                        // The relative URL is looked up per location id and names the folder whose
                        // permissions Core changes.
                        relativeUrl = Utility.getRelativeURL(_sharePointDocumentLocationresult.Entities[i].Id, config);
                        Utility.SetTrace(string.Format("relative url {0}", relativeUrl), config, ref traceLog);

                        // Connectors are fetched separately for each location, because different
                        // locations of the same record can sit under different site collections.
                        _connectorsCollection = RetrieveConnectors(siteCollectionId, ref traceLog, config);
                        if (_connectorsCollection != null && _connectorsCollection.Entities.Count > 0)
                        {
                            // Entities[0] is the most recently created connector, since
                            // RetrieveConnectors orders by createdon descending. The site URL
                            // arrives wrapped in an AliasedValue from the "aq" link, and its Value
                            // is unwrapped to a string.
                            connector.absolute_url = _connectorsCollection.Entities[0].Attributes["aq.absoluteurl"] != null ? ((AliasedValue)_connectorsCollection.Entities[0].Attributes["aq.absoluteurl"]).Value.ToString() : null;
                            // A missing or null lorleza_authtype becomes option value 0, cast to
                            // AuthType. An option value of, say, 2 becomes (AuthType)2 even if the
                            // enum has no member with that value.
                            connector.auth_type_value = (AuthType)((_connectorsCollection.Entities[0].Attributes.Contains("lorleza_authtype") && _connectorsCollection.Entities[0].Attributes["lorleza_authtype"] != null) ? ((OptionSetValue)_connectorsCollection.Entities[0].Attributes["lorleza_authtype"]).Value : 0);
                            connector.id = _connectorsCollection.Entities[0].Attributes.Contains("lorleza_id") && _connectorsCollection.Entities[0].Attributes["lorleza_id"] != null ? (string)_connectorsCollection.Entities[0].Attributes["lorleza_id"] : null;
                            connector.secret = _connectorsCollection.Entities[0].Attributes.Contains("lorleza_passwordsecret") && _connectorsCollection.Entities[0].Attributes["lorleza_passwordsecret"] != null ? (string)_connectorsCollection.Entities[0].Attributes["lorleza_passwordsecret"] : null;
                            connector.connector_id = _connectorsCollection.Entities[0].Id.ToString();
                            // Only the Guid of the authenticating user lookup is kept, as a
                            // string. The lookup's name and entity type are dropped.
                            connector.authenticatedby = _connectorsCollection.Entities[0].Attributes.Contains("lorleza_authenticatedby") && _connectorsCollection.Entities[0].Attributes["lorleza_authenticatedby"] != null ? ((EntityReference)_connectorsCollection.Entities[0].Attributes["lorleza_authenticatedby"]).Id.ToString() : null;

                            // message is compared against the ActionName enum values cast to int.
                            // Values that match none of Remove, Update or Assign fall through
                            // every branch.
                            if (message == (int)ActionName.Remove)
                            {
                                core.RemoveGroupOrUserFromFolder(connector, relativeUrl, actionDetails.spUserId, config, ref traceLog);
                                Utility.SetTrace(string.Format("User Removed from {0}", relativeUrl), config, ref traceLog);
                            }
                            else if (message == (int)ActionName.Update)
                            {
                                // For Update, the user is removed first and then assigned with
                                // actionDetails.permissionId, so the folder ends with the new
                                // permission after the old grant is revoked.
                                core.RemoveGroupOrUserFromFolder(connector, relativeUrl, actionDetails.spUserId, config, ref traceLog);
                                core.AssignGroupOrUserToFolder(connector, relativeUrl, actionDetails.spUserId, actionDetails.permissionId, config, ref traceLog);
                                Utility.SetTrace(string.Format("User Assigned to {0}", relativeUrl), config, ref traceLog);
                            }
                            else if (message == (int)ActionName.Assign)
                            {
                                core.AssignGroupOrUserToFolder(connector, relativeUrl, actionDetails.spUserId, actionDetails.permissionId, config, ref traceLog);
                                Utility.SetTrace(string.Format("User Assigned to {0}", relativeUrl), config, ref traceLog);
                            }
                        }

                    }
                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Loads the active SharePoint document locations attached to one record. locationtype 0
        /// and servicetype 0 restrict which locations qualify. The inner link to entityName keeps
        /// only locations whose regarding record has entityAttributes.Id equal to entityId, ordered
        /// by location name.
        /// </summary>
        private EntityCollection RetrieveDocumentLocation(string entityName, string entityId, PrimaryEntityAttributes entityAttributes, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string FUNCTIONNAME = "RetrieveDocumentLocation : ";
            EntityCollection _entityCollectionResult = null;
            string fetchXml = "";

            try
            {
                Utility.SetTrace(string.Format("Inside {0}", FUNCTIONNAME), config, ref traceLog);

                // For example, entityName "account" with primary column "accountid" and a record
                // Guid G produces a link from regardingobjectid to account.accountid with the
                // filter accountid eq G. Every inserted value passes through
                // SecurityElement.Escape, so characters such as ' or < cannot break the FetchXML.
                fetchXml = string.Format(@"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0' >
                                <entity name='sharepointdocumentlocation' >
                                    <attribute name='name' />
                                    <attribute name='regardingobjectid' />
                                    <attribute name='parentsiteorlocation' />
                                    <attribute name='relativeurl' />
                                    <attribute name='sitecollectionid' />
                                    <attribute name='absoluteurl' />
                                    <order descending='false' attribute='name' />
                                    <filter type='and' >
                                        <condition attribute='locationtype' value='0' operator='eq' />
                                        <condition attribute='servicetype' value='0' operator='eq' />
                                    </filter>
                                    <link-entity name='{0}' alias='af' link-type='inner' to='regardingobjectid' from='{1}' >
                                    <filter type='and'>
                                       <condition attribute='{2}'  operator='eq' value='{3}'/>
                                      </filter>
                                    </link-entity>
                                </entity>
                            </fetch>", SecurityElement.Escape(entityName), SecurityElement.Escape(entityAttributes.Id), SecurityElement.Escape(entityAttributes.Id), SecurityElement.Escape(entityId));

                _entityCollectionResult = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));

                // The collection is returned even when it is empty. The caller checks both null
                // and Count, so either outcome is handled.
                Utility.SetTrace(string.Format("sharepointdocumentlocation Collection count {0}", _entityCollectionResult.Entities.Count), config, ref traceLog);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return _entityCollectionResult;
        }

        /// <summary>
        /// Returns every connector whose lorleza_sharepointsite equals the given site id, newest
        /// first. Each row carries the linked site's absoluteurl and sharepointsiteid under alias
        /// "aq". An empty collection, not null, means no connector is configured for that site.
        /// </summary>
        internal EntityCollection RetrieveConnectors(string sharepointSiteId, ref StringBuilder traceLog, WorkflowConfig config, String permissionName = null)
        {
            string FUNCTIONNAME = "RetrieveConnectors : ";
            EntityCollection _entityCollection = null;
            string absolutUrl = string.Empty;
            string fetchxml = "";
            try
            {
                Utility.SetTrace(string.Format("Inside {0}", FUNCTIONNAME), config, ref traceLog);

                // distinct='true' collapses duplicate rows from the link. The uiname and uitype
                // attributes on the condition are display hints and do not affect which rows
                // match.
                fetchxml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                              <entity name='lorleza_connector'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_filesize' />
                                <attribute name='lorleza_passwordsecret' />
                                <attribute name='lorleza_id' />
                                <attribute name='lorleza_authtype' />
                                <attribute name='lorleza_authenticatedby' />
                                <attribute name='lorleza_connectorid' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_sharepointsite' operator='eq' uiname='Default&#160;Site' uitype='sharepointsite' value='{0}' />
                                </filter>
                                <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' link-type='inner' alias='aq' >
                                <attribute name = 'absoluteurl' /> 
                                <attribute name='sharepointsiteid' />
                            </link-entity>
                              </entity>
                            </fetch>", SecurityElement.Escape(sharepointSiteId));

                // Callers read only Entities[0], the newest connector, so when several connectors
                // share a site the most recently created one wins.
                _entityCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchxml));

                // The logged count helps tell a site with several connectors apart from one with
                // none when reading the trace.
                Utility.SetTrace(string.Format("Retrieve Connectors Count  {0}", _entityCollection.Entities.Count), config, ref traceLog);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> fe)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((fe.InnerException != null && fe.InnerException.Message != null) ? fe.InnerException.Message : fe.Message);
            }
            catch (InvalidPluginExecutionException ie)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ie.InnerException != null && ie.InnerException.Message != null) ? ie.InnerException.Message : ie.Message);
            }
            catch (Exception ex)
            {
                Utility.SetTrace(string.Format("Exited from: {0}.", FUNCTIONNAME), config, ref traceLog);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return _entityCollection;
        }

        #endregion
    }
}
