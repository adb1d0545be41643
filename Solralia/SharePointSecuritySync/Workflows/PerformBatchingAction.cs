/*
 * Helpers for the apply and remove security workflows, querying the organization service through
 * config.Service with FetchXML or metadata requests. They find a business unit's parent, load
 * group records by a caller's FetchXML, by business unit or with no business unit, read an entity
 * configuration's entity name, and pick an entity's read and write privileges. Two private helpers
 * flatten an EntityCollection into a DataTable of strings. Each method writes to the shared
 * traceLog StringBuilder through Helper.Utility.SetTrace, so trace lines pile up in call order.
 * Each failure is rethrown as an InvalidPluginExecutionException that carries only a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security;
using System.ServiceModel;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace Solralia.SharePointSecuritySync.Workflows
{
    #region "Class for batching"

    /// <summary>
    ///  Class having all the common methods/funtions used in apply/remove security in batching
    /// </summary>
    public partial class PerformBatchingAction
    {

        #region "Common funtion used in ApplyRoleSecurity / RemoveRoleSecurity and ApplySharingSecurity / RemoveSharingSecurity Workflow"


        /// <summary>
        /// Get Group Details for Parent Business Unit
        /// </summary>
        /// <param name="BuId"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected Guid GetParentBusinessUnit(string BuId, ref StringBuilder traceLog, Helper.WorkflowConfig config)
        {
            // The function name is used only as a tag in trace lines, so the entry and exit
            // messages show which helper wrote them.
            string functionName = "GetParentBusinessUnit : ";
            string fetchXml = "";
            EntityCollection queryCollection = null;
            // Guid.Empty is the "no parent" result. It is returned for an empty id, for a business
            // unit that is missing or disabled, and for a unit whose row has no parent attribute.
            Guid buParentBuId = Guid.Empty;
            try
            {
                // The entry trace is written before the empty check, so an empty BuId still leaves
                // a "Function inside" line in the log.
                Helper.Utility.SetTrace(string.Format("Function inside {0}.", functionName), config, ref traceLog);
                // A null or empty BuId returns Guid.Empty before any query is sent, so the service
                // is not called.
                if (string.IsNullOrEmpty(BuId)) return buParentBuId;

                // BuId is passed through SecurityElement.Escape so that quotes or angle brackets
                // in it cannot break the FetchXML markup. The isdisabled = 0 condition means a
                // disabled unit yields no row, and so no parent.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='businessunit'>
                            <attribute name='businessunitid' />
                            <attribute name='parentbusinessunitid'/>
                            <order attribute='createdon' descending='false' />
                            <filter type='and'>
                            <condition attribute='isdisabled' operator='eq' value='0' />
                            <condition attribute='businessunitid' operator='eq' value='{0}' />
                            </filter>
                            </entity>
                            </fetch>", SecurityElement.Escape(BuId));

                queryCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));

                // The filter is on businessunitid, so at most one row is expected. The createdon
                // ordering only decides which row is read first if several come back.
                if(queryCollection.Entities.Count > 0 )
                {
                    // Only row 0 is read. If parentbusinessunitid is absent from its attributes,
                    // the result stays Guid.Empty. Otherwise the EntityReference is cast and its
                    // Id is taken.
                    buParentBuId = queryCollection.Entities[0].Attributes.Contains("parentbusinessunitid") ? ((EntityReference)queryCollection.Entities[0].Attributes["parentbusinessunitid"]).Id : Guid.Empty;
                }
            }

            catch (FaultException<OrganizationServiceFault> error)
            {
                // Each catch writes an exit trace line and throws a new
                // InvalidPluginExecutionException. Its message is the inner exception's message
                // when an inner exception exists, and the caught exception's own message
                // otherwise. For example, a fault with no inner exception surfaces its own Message
                // text.
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);

            }
            catch (InvalidPluginExecutionException ex)
            {
                // An InvalidPluginExecutionException raised inside the try is also replaced by a
                // new one built from the same message rule, not passed on unchanged.
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch(Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return buParentBuId;

        }

        /// <summary>
        /// Function to get All Group By Owner
        /// </summary>
        /// <param name="fetchXml"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"> </param>
        /// <returns></returns>
        protected EntityCollection GetGroupDependOnOwner(string fetchXml, Helper.WorkflowConfig config, ref StringBuilder traceLog)
        {
            // The FetchXML comes from the caller and is run exactly as given. This method adds no
            // filter, escaping or paging.
            string functionName = "GetGroupDependOnOwner : ";
            EntityCollection _entityCollGroups = null;

            try
            {
                Helper.Utility.SetTrace(string.Format("Function inside {0}.", functionName), config, ref traceLog);
                _entityCollGroups = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                // An empty result gives null rather than an empty collection, so callers must test
                // for null before reading Entities.
                if (_entityCollGroups.Entities.Count == 0)
                {
                    Helper.Utility.SetTrace("Group collection is empty.", config, ref traceLog);
                    return null;
                }
            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return _entityCollGroups;

        }


        /// <summary>
        /// Function to get All groups based on BU AND sssConnector
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="connectorId"></param>
        /// <param name="groupCollection"></param>
        /// <param name="buID"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        protected EntityCollection GetOrgGroupDependOnBU(string entityName, Guid connectorId, EntityCollection groupCollection, string buID, Helper.WorkflowConfig config, ref StringBuilder traceLog)
        {

            // Used in traces, the same way as in the other helpers.
            string functionName = "GetOrgGroupDependOnBU : ";
            EntityCollection BUGroupCollection = null;
            string fetchxml = "";


            try
            {

                Helper.Utility.SetTrace(string.Format("Function inside {0}.", functionName), config, ref traceLog);
                // The query returns active lorleza_sssgroup rows for one business unit. Each row
                // must also join an active lorleza_entityconfiguration whose entity name and
                // connector match. The group id, group record id and permission id are aliased as
                // group, group1 and group2, so they come back as AliasedValue entries under those
                // short keys. Both string arguments are escaped for XML. connectorId is a Guid and
                // is formatted directly.
                fetchxml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true' >
                                <entity name='lorleza_sssgroup' >
                                <attribute name='lorleza_groupid' alias='group'/>
                                <attribute name='lorleza_sssgroupid' alias='group1'/>
                                <attribute name='lorleza_permissionid' alias='group2'/>
                                <attribute name='lorleza_businessunit' />
                                <filter type='and'>
                                <condition attribute='lorleza_businessunit' operator='eq' value='{0}' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                <link-entity name='businessunit' from='businessunitid' to='lorleza_businessunit' link-type='inner' alias='bunit'>
                                <attribute name='parentbusinessunitid'/>
                                </link-entity>
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='aa'>
                                <filter type='and'>
                                <condition attribute='lorleza_entityname' operator='eq' value='{1}' />
                                <condition attribute='lorleza_connector' operator='eq' value='{2}' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </link-entity>
                                </entity>
                                </fetch>", SecurityElement.Escape(buID), SecurityElement.Escape(entityName), connectorId);
                // The fetch text is traced only after RetrieveMultiple returns, so the trace holds
                // it only for queries that succeeded.
                BUGroupCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchxml));
                Helper.Utility.SetTrace(string.Format("Inside {0} fetchXml {1}", functionName, fetchxml), config, ref traceLog);
                // No matching groups means null is returned, not the incoming groupCollection.
                if (BUGroupCollection.Entities.Count == 0)
                {
                    Helper.Utility.SetTrace("Group collection is empty.", config, ref traceLog);
                    return null;
                }
                Helper.Utility.SetTrace(string.Format("Inside {0} Merge grouping started", functionName), config, ref traceLog);
                // The groupCollection argument is replaced here by a new, empty collection. The
                // result holds only this business unit's rows, whatever the caller passed in.
                groupCollection = new EntityCollection();
                for (int indiCounter = 0; indiCounter < BUGroupCollection.Entities.Count; indiCounter++)
                {
                    // Each result row is rebuilt as an entity named sharepointdocumentlocation.
                    // Its keys carry a "group." prefix, so it reads like a row from a link-entity
                    // with the alias group. The values stay AliasedValue, and an alias missing
                    // from a row is stored as null.
                    Entity entTemp = new Entity("sharepointdocumentlocation");
                    entTemp["group.lorleza_groupid"] = BUGroupCollection.Entities[indiCounter].Contains("group") ? (AliasedValue)BUGroupCollection.Entities[indiCounter].Attributes["group"] : null;
                    entTemp["group.lorleza_sssgroupid"] = BUGroupCollection.Entities[indiCounter].Contains("group1") ? (AliasedValue)BUGroupCollection.Entities[indiCounter].Attributes["group1"] : null;
                    entTemp["group.lorleza_permissionid"] = BUGroupCollection.Entities[indiCounter].Contains("group2") ? (AliasedValue)BUGroupCollection.Entities[indiCounter].Attributes["group2"] : null;
                    groupCollection.Entities.Add(entTemp);
                }
                // The count traced here equals the number of query rows, because one entity is
                // added per row.
                Helper.Utility.SetTrace(string.Format("Inside {0} After merge GroupCollectionCount {1}", functionName, groupCollection.Entities.Count), config, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return groupCollection;


        }


        /// <summary>
        /// Get Group Details where BusinessUnit and BusinessUnitParent both null
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="connectorId"></param>
        /// <param name="groupCollection"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        protected EntityCollection GetOrgGroupDependOnOwner(string entityName, Guid connectorId, EntityCollection groupCollection, Helper.WorkflowConfig config, ref StringBuilder traceLog)
        {

            // Used in traces, the same way as in the other helpers.
            string functionName = "GetOrgGroupDependOnOwner : ";
            EntityCollection OGroupCollection = null;
            string fetchxml = "";


            try
            {

                Helper.Utility.SetTrace(string.Format("Function inside {0}.", functionName), config, ref traceLog);
                // This query matches GetOrgGroupDependOnBU except that it has no business unit
                // link. It requires lorleza_businessunit to be null, so it returns the
                // organisation-wide groups for the entity and connector. entityName is escaped for
                // XML, and connectorId is a Guid.
                fetchxml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true' >
                                <entity name='lorleza_sssgroup' >
                                <attribute name='lorleza_groupid' alias='group'/>
                                <attribute name='lorleza_sssgroupid' alias='group1'/>
                                <attribute name='lorleza_permissionid' alias='group2'/>
                                <attribute name='lorleza_businessunit' />
                                <link-entity name='lorleza_entityconfiguration' from='lorleza_entityconfigurationid' to='lorleza_entityconfiguration' link-type='inner' alias='aa'>
                                <filter type='and'>
                                <condition attribute='lorleza_entityname' operator='eq' value='{0}' />
                                <condition attribute='lorleza_connector' operator='eq' value='{1}' />
                                <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </link-entity>
                                <filter type='and'>
                                <condition attribute='lorleza_businessunit' operator='null'/>
                                </filter>
                                </entity>
                                </fetch>", SecurityElement.Escape(entityName), connectorId);

                OGroupCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchxml));
                // An empty result returns null, and the caller's collection is left as it was.
                if (OGroupCollection.Entities.Count == 0)
                {
                    Helper.Utility.SetTrace("Group collection is empty.", config, ref traceLog);
                    return null;
                }
                Helper.Utility.SetTrace(string.Format("Inside {0} Merge grouping started", functionName), config, ref traceLog);
                // Unlike the business unit variant, rows are appended to the groupCollection
                // passed in. It must therefore be non-null, or the first Add throws and comes back
                // as an InvalidPluginExecutionException. If the caller passes a list that already
                // has three rows and this query finds two, the method returns that same collection
                // holding five.
                for (int indiCounter = 0; indiCounter < OGroupCollection.Entities.Count; indiCounter++)
                {
                    // This builds the same shape as the business unit variant: a
                    // sharepointdocumentlocation entity with "group."-prefixed keys holding
                    // AliasedValue or null. Rows from both queries can therefore sit in one
                    // collection.
                    Entity entTemp = new Entity("sharepointdocumentlocation");
                    entTemp["group.lorleza_groupid"] = OGroupCollection.Entities[indiCounter].Contains("group") ? (AliasedValue)OGroupCollection.Entities[indiCounter].Attributes["group"] : null;
                    entTemp["group.lorleza_sssgroupid"] = OGroupCollection.Entities[indiCounter].Contains("group1") ? (AliasedValue)OGroupCollection.Entities[indiCounter].Attributes["group1"] : null;
                    entTemp["group.lorleza_permissionid"] = OGroupCollection.Entities[indiCounter].Contains("group2") ? (AliasedValue)OGroupCollection.Entities[indiCounter].Attributes["group2"] : null;
                    groupCollection.Entities.Add(entTemp);
                }
            }

            catch (FaultException<OrganizationServiceFault> error)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // The returned reference is the caller's own collection, now holding the added rows.
            return groupCollection;

        }


        /// <summary>
        /// Merge data Table
        /// </summary>
        /// <param name="connectorColl"></param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private DataTable ConvertEntityCollToDataTable(EntityCollection connectorColl, Helper.WorkflowConfig config, ref StringBuilder traceLog)
        {
            // The table is named "results" and starts with no columns. Columns are created as
            // attribute names are first met.
            DataTable connectorData = new DataTable("results");
            string functionName = "ConvertEntityCollToDataTable";
            try
            {

                Helper.Utility.SetTrace(string.Format("function inside {0}", functionName), config, ref traceLog);
                // An empty collection yields a table with no columns and no rows. A null
                // collection throws inside the try and is rethrown as
                // InvalidPluginExecutionException.
                if (connectorColl.Entities.Count > 0)
                {
                    for (int i = 0; i < connectorColl.Entities.Count; i++)
                    {
                        var entity = connectorColl.Entities[i];
                        var newRow = connectorData.NewRow();
                        // Columns are added the first time any entity has that attribute. Rows
                        // added before a column existed hold DBNull in it, and later rows that
                        // lack the attribute do the same.
                        foreach (var attribute in entity.Attributes)
                        {
                            if (!connectorData.Columns.Contains(attribute.Key))
                            {
                                connectorData.Columns.Add(attribute.Key);
                            }
                            // Every value is stored as a string. GetAttributeValue unwraps SDK
                            // types first, then ToString is applied. For example, an
                            // EntityReference attribute named ownerid becomes the Guid text in
                            // column ownerid.
                            newRow[attribute.Key] = GetAttributeValue(attribute.Value, config, ref traceLog).ToString();
                        }
                        // Formatted values go into a separate column named with the key plus
                        // "name". For example, the display text for ownerid lands in owneridname,
                        // next to the raw value column.
                        foreach (var attribute in entity.FormattedValues)
                        {
                            if (!connectorData.Columns.Contains(attribute.Key + "name"))
                            {
                                connectorData.Columns.Add(attribute.Key + "name");
                            }
                            newRow[attribute.Key + "name"] = attribute.Value;
                        }
                        connectorData.Rows.Add(newRow);


                    }
                }



            }

            catch (FaultException<OrganizationServiceFault> error)
            {
                // The same catch and rethrow pattern as the query helpers. Here, failures come
                // from null entries or DataTable errors rather than from service faults.
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return connectorData;
        }


        /// <summary>
        /// Return datatype according to the entity value 
        /// </summary>
        /// <param name="entityValue"></param>
        /// <returns></returns>
        private object GetAttributeValue(object entityValue, Helper.WorkflowConfig config, ref StringBuilder traceLog)
        {
            // retValue starts as an empty string, but every switch branch overwrites it. The
            // initial value is never what gets returned.
            object retValue = "";
            string functionName = "GetAttributeValue";
            try
            {
                // The switch compares the value's ToString output with full type names. It relies
                // on these SDK types printing their type name. A null entityValue throws here and
                // is rethrown as InvalidPluginExecutionException.
                switch (entityValue.ToString())
                {
                    case "Microsoft.Xrm.Sdk.EntityReference":
                        // An EntityReference reduces to its Guid Id. The logical name and display
                        // name are dropped.
                        retValue = ((EntityReference)entityValue).Id;
                        break;
                    case "Microsoft.Xrm.Sdk.OptionSetValue":
                        // An OptionSetValue becomes its integer as text, so an option with Value 3
                        // yields "3".
                        retValue = ((OptionSetValue)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.Money":
                        // Money becomes its decimal value as text, formatted with the current
                        // culture by decimal.ToString.
                        retValue = ((Money)entityValue).Value.ToString();
                        break;
                    case "Microsoft.Xrm.Sdk.AliasedValue":
                        // An AliasedValue from a linked entity is unwrapped and its inner value is
                        // passed through the same switch. An aliased EntityReference therefore
                        // also ends up as a Guid.
                        retValue = GetAttributeValue(((AliasedValue)entityValue).Value, config, ref traceLog);
                        break;
                    default:
                        // Any other value falls back to its own ToString. For example, a bool
                        // gives "True", and a string comes back as it is.
                        retValue = entityValue.ToString();
                        break;
                }
            }

            catch (FaultException<OrganizationServiceFault> error)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return retValue;
        }


        /// <summary>
        /// Get name of entity from entity configuration
        /// </summary>
        /// <param name="entityConfig"> </param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        /// <returns></returns>
        public string RetrieveEntityNameFromEntityConfiguration(Guid entityConfig, Helper.WorkflowConfig config, ref StringBuilder traceLog)
        {
            // This function logs no entry trace. Only its exit paths write to traceLog.
            string functionName = "RetrieveEntityNameFromEntityConfiguration";
            string entityName = string.Empty;
            string fetchXml = "";
            EntityCollection entityconfigColl = null;
            try
            {
                // Only an active entity configuration with exactly this id can match. The
                // entityConfig Guid is formatted directly into the condition, so no escaping is
                // needed.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_entityconfiguration'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_entityconfigurationid' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_entityconfigurationid' operator='eq' value='{0}' />
                                  <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                              </entity>
                            </fetch>", entityConfig);

                // At most one row can match the id filter, so the descending createdon order has
                // no effect on the result.
                entityconfigColl = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                if (entityconfigColl.Entities.Count > 0)
                {
                    // A matching row with no lorleza_entityname value also yields an empty string.
                    // Callers cannot tell it apart from a missing or inactive configuration.
                    entityName = entityconfigColl.Entities[0].Contains("lorleza_entityname") ? entityconfigColl.Entities[0].GetAttributeValue<string>("lorleza_entityname") : string.Empty;
                }
                else
                {
                    // No matching or active configuration gives an empty string, which the caller
                    // must check before using it as an entity name.
                    return string.Empty;
                }

            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);

            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return entityName;

        }


        /// <summary>
        /// To Get Privilages DatA
        /// </summary>
        /// <param name="entityName"> </param>
        /// <param name="traceLog"></param>
        /// <param name="config"></param>
        internal List<SecurityPrivilegeMetadata> GetPrivilagesData(string entityName, Helper.WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Used in traces, the same way as in the other helpers.
            string functionName = "GetPrivilagesData : ";
            List<SecurityPrivilegeMetadata> pLstFiltered = null;
            try
            {

                Helper.Utility.SetTrace(string.Format("Function inside {0}.", functionName), config, ref traceLog);
                // The list is created before the request, so a successful call with no read or
                // write privileges returns an empty list, not null.
                pLstFiltered = new List<SecurityPrivilegeMetadata>();
                // EntityFilters.Privileges asks the metadata service for the entity's privilege
                // definitions only, without its attributes or relationships. An unknown logical
                // name makes Execute fault, and the fault is rethrown as
                // InvalidPluginExecutionException.
                RetrieveEntityRequest req = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Privileges,
                    LogicalName = entityName
                };
                RetrieveEntityResponse response = (RetrieveEntityResponse)config.Service.Execute(req);

                foreach (SecurityPrivilegeMetadata s in response.EntityMetadata.Privileges)
                {
                    // Only Read and Write privileges are kept, in the order the metadata lists
                    // them. Create, Delete, Append, AppendTo, Assign and Share are dropped. An
                    // entity defining both therefore gives a list of two entries.
                    if (s.PrivilegeType == PrivilegeType.Write || s.PrivilegeType == PrivilegeType.Read)
                    {
                        pLstFiltered.Add(s);
                    }
                }
                // This trace line is written even when no read or write privilege was found, so it
                // does not prove the list has entries.
                Helper.Utility.SetTrace("Got the read and write id.", config, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> error)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(error.InnerException != null && error.InnerException.Message != null ? error.InnerException.Message : error.Message);

            }
            catch (InvalidPluginExecutionException ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {
                Helper.Utility.SetTrace(string.Format("Exited from: {0}.", functionName), config, ref traceLog);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return pLstFiltered;

        }

        #endregion

    }


    #endregion

}
