namespace Solralia.Attach2Dynamics.WorkFlows.Helper
{
    using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Security;

    /// <summary>
    /// Holds no fields: every method works only on its arguments and on the service and tracing
    /// objects carried by WorkflowConfig, so one instance can serve any number of calls.
    /// </summary>
    internal class CommonFunctions
    {
        #region DOCUMENT LOCATION

        /// <summary>
        /// Create document location in CRM
        /// </summary>
        /// <param name="config"></param>
        /// <param name="entityConfigurationList"></param>
        /// <param name="regardingReference"></param>
        public void CreateDocLocationInCRM(WorkflowConfig config, Dictionary<string, object> entityConfigurationList, EntityReference regardingReference)
        {
            // Nothing is created unless both a Connector and a primary name field are configured.
            // After that, two lookups decide whether to act. First, an entity-level folder named
            // after the regarding record's logical name must exist under the connector's site.
            // Second, no active location may already regard the record. Only when both hold does
            // it read the site's folder structure to choose a builder. Example: for an opportunity
            // with an "opportunity" folder under the site and no location regarding it, a location
            // is built; if that folder is missing, only a trace line is written.
            string functionName = "CommonFunctions.CreateDocLocation";
            string folderStructureEntity = string.Empty;
            string primaryFieldName = string.Empty;
            // These flags must start false, because GetFolderStructureEntityType only ever sets
            // them to true and never clears them.
            bool isAccount = false, isContact = false, isLinear = false, isHierarchical = false;
            Entity sharePointEnt = null; // Stores SharePoint Site details.
            Entity recordEntity = null; // Stores Main Record's details.
            Entity sharePointDocumentLocation = null; // Stores SharePoint Document Location details.
            EntityReference hierarchyRecordEntityReference = null; // Stores Hierarchy reference details.
            EntityReference parentRecordDocumentLocation = null; // Stores parentRecordDocument Location details.

            // Passed by ref to the hierarchy builder, which replaces it only when the
            // configuration holds a hierarchy field value; otherwise this empty instance is what
            // it inspects.
            SPHierarchyFieldData spHierarchyFieldData = new SPHierarchyFieldData();
            Connector connector = null;
            // Shared context for FollowLinearSettings and FollowHierarchySettings. Both read it
            // with the plain indexer, which throws KeyNotFoundException for a missing key, so
            // every key they read must be written before they run.
            Dictionary<string, object> parameterDetails = new Dictionary<string, object>();

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                //connector id
                connector = entityConfigurationList.ContainsKey("Connector") ? (Connector)entityConfigurationList["Connector"] : null;

                // Convert.ToString returns an empty string for a null entry, so a key that is
                // present but holds null counts as missing and stops the method at the next check.
                primaryFieldName = entityConfigurationList.ContainsKey("lorleza_primaryname") ? Convert.ToString(entityConfigurationList["lorleza_primaryname"]) : string.Empty;

                if (!string.IsNullOrEmpty(primaryFieldName) && connector != null)
                {
                    //trace
                    config.Tracing.Trace(string.Format("{0}: Connector and primary field name found", functionName));

                    //add in parameter dictionary
                    parameterDetails["primaryFieldName"] = primaryFieldName;
                    // The current entity name comes from the workflow context and can differ from
                    // the regarding record's logical name. For example, the workflow may run on an
                    // email that regards an account; FollowLinearSettings checks for that email
                    // case.
                    parameterDetails["_currentEntityName"] = config.WorkflowContext.PrimaryEntityName;
                    parameterDetails["regardingReference"] = regardingReference;
                    parameterDetails["_recordId"] = config.WorkflowContext.PrimaryEntityId;

                    // Search by name: finds the newest active location whose relativeurl equals
                    // the regarding record's logical name and whose parent is the connector's
                    // site. new Guid throws FormatException when sharepoint_site_id is empty,
                    // which is what GenerateConnectorCollection leaves when the row had no
                    // SharePoint site lookup.
                    parentRecordDocumentLocation = RetrieveSharePointLocation(regardingReference, true, config, string.Empty, new Guid(connector.sharepoint_site_id));

                    //parent entity document location found, check whether record document location present
                    if (parentRecordDocumentLocation != null)
                    {
                        // Reuses the variable for a search by regardingobjectid. In this mode the
                        // Guid argument is ignored and the entity name is only traced. A non-null
                        // result means an active location already regards the record, so nothing
                        // more is created and a second run for the same record makes no duplicate.
                        parentRecordDocumentLocation = RetrieveSharePointLocation(regardingReference, false, config, Convert.ToString(parameterDetails["_currentEntityName"]), new Guid());

                        //parentRecordDocumentLocation is not null, so Document already exists. no need to create another.
                        if (parentRecordDocumentLocation != null)
                        {
                            config.Tracing.Trace(string.Format("{0}: Document Location Found. Name: {1}. Id: {2}. Logical Name: {3}", functionName, regardingReference.Name, regardingReference.Id, regardingReference.LogicalName));
                        }
                        else
                        {
                            //Get SharePoint site structure
                            sharePointEnt = RetrieveSharePointSite(config, connector.sharepoint_site_id);

                            //contains folder structure
                            if (sharePointEnt != null && sharePointEnt.Contains("folderstructureentity") && !string.IsNullOrEmpty(Convert.ToString(sharePointEnt["folderstructureentity"])))
                            {
                                //trace
                                config.Tracing.Trace(string.Format("{0}: Follow HIERARCHICAL Structure", functionName));

                                // Example: a folderstructureentity of "Account" sets isAccount and
                                // isHierarchical. Any other non-empty value sets only isLinear and
                                // leads to the linear call in the else branch.
                                folderStructureEntity = GetFolderStructureEntityType(ref isAccount, ref isContact, ref isLinear, ref isHierarchical, sharePointEnt, config);

                                if (isHierarchical)
                                {
                                    // Even here the layout can fall back to linear, when the
                                    // record's hierarchy lookup is empty, is not configured, or
                                    // points to the other parent type. The ref arguments receive
                                    // the record and lookup it reads.
                                    sharePointDocumentLocation = CreateDocumentLocationAsHierarchy(config, entityConfigurationList, regardingReference,
                                        primaryFieldName, isAccount, isContact, ref recordEntity,
                                        ref hierarchyRecordEntityReference, ref spHierarchyFieldData,
                                        connector, parameterDetails);
                                }
                                else
                                {
                                    //trace
                                    config.Tracing.Trace(string.Format("{0}: Follow LINEAR Structure TWO", functionName));

                                    // folderstructureentity holds a value other than account or
                                    // contact, so the record folder goes directly under the
                                    // entity-level folder found by the first lookup.
                                    FollowLinearSettings(config, connector, parameterDetails);
                                }
                            }
                            else
                            {
                                //trace
                                config.Tracing.Trace(string.Format("{0}: Follow LINEAR Structure", functionName));

                                // The site row is missing or has no folder structure entity, so
                                // the flat layout is used.
                                FollowLinearSettings(config, connector, parameterDetails);
                            }
                        }
                    }
                    else
                    {
                        config.Tracing.Trace(string.Format("{0}:Parent Document Location Found. Name: {1}. Id: {2}. Logical Name: {3}", functionName, regardingReference.Name, regardingReference.Id, regardingReference.LogicalName));
                    }
                }
                else
                {
                    config.Tracing.Trace(string.Format("{0}: Didn't create document location because either connector or primary field name is null or empty.", functionName));
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Exceptions from called methods usually arrive here already rewrapped. One built
                // from a plain message has no InnerException, so its ex.Message is reused and the
                // original text passes unchanged up the chain. Only an exception that carries an
                // inner exception is replaced by that inner message.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a service fault, an invalid cast or a FormatException
                // from new Guid, is traced and converted so the workflow shows its text. The new
                // exception carries only the message string, not the original type or stack.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Create Document Location as a hierarchial structure
        /// </summary>
        /// <param name="config">workflow configuration</param>
        /// <param name="entityConfigurationList">entity configuration</param>
        /// <param name="regardingReference">main record entity reference</param>
        /// <param name="primaryFieldName">main entity's primary name field</param>
        /// <param name="isAccount">whether folder structure entity is account</param>
        /// <param name="isContact">whether folder structure entity is contact</param>
        /// <param name="recordEntity">variable to store main record</param>
        /// <param name="hierarchyRecordEntityReference">variable to store hierarchical entity</param>
        /// <param name="spHierarchyFieldData">variable to store hierarchical store</param>
        /// <param name="connector">contains connector details</param>
        /// <param name="parameterDetails">stores required data in dictionary</param>
        /// <returns>entity that stores sharepointsite details</returns>
        private Entity CreateDocumentLocationAsHierarchy(WorkflowConfig config, Dictionary<string, object> entityConfigurationList, EntityReference regardingReference,
          string primaryFieldName, bool isAccount, bool isContact, ref Entity recordEntity, ref EntityReference hierarchyRecordEntityReference,
          ref SPHierarchyFieldData spHierarchyFieldData, Connector connector, Dictionary<string, object> parameterDetails)
        {
            // Chooses between nested and flat filing for a site whose folder structure follows
            // account or contact. It reads the record's hierarchy lookup named in the entity
            // configuration. FollowHierarchySettings runs only when that lookup holds a value
            // whose entity type matches the site's folder structure entity; every other case uses
            // FollowLinearSettings. The record, the lookup and the parsed field data are handed
            // back through the ref parameters.
            string functionName = "CreateDocumentLocationAsHierarchy";

            Entity sharePointDocumentLocation = null;

            try
            {
                //parse hierarchy field
                if (entityConfigurationList.ContainsKey("lorleza_hierarchyfield") && !string.IsNullOrEmpty(Convert.ToString(entityConfigurationList["lorleza_hierarchyfield"])))
                {
                    // Stripping the brackets lets a JSON array holding one object deserialize as
                    // that single object. Every '[' and ']' anywhere in the string is removed,
                    // including any inside values.
                    spHierarchyFieldData = PluginExtensions.Deserialize<SPHierarchyFieldData>(Convert.ToString(entityConfigurationList["lorleza_hierarchyfield"]).Replace("[", "").Replace("]", ""));
                }
                // Built in memory from the connector's site logical name and id, with no service
                // call. It is stored in the dictionary and returned. new Guid throws
                // FormatException for an empty site id.
                sharePointDocumentLocation = new Entity(connector.sharepoint_site_logical_name, new Guid(connector.sharepoint_site_id));
                //trace
                config.Tracing.Trace(string.Format("{0}: sharePointDocumentLocation Retrieved", functionName));

                parameterDetails["sharePointDocumentLocation"] = sharePointDocumentLocation;

                //is entity is account and hierarchy entity not null
                if (isAccount && !string.IsNullOrEmpty(spHierarchyFieldData.fieldLogicalName))
                {
                    // Only the hierarchy field and the primary name are requested. These, plus the
                    // id and logical name, are the only values FollowHierarchySettings can later
                    // read from recordEntity. Retrieve raises a fault if the record no longer
                    // exists, and the caller's catch converts it.
                    recordEntity = config.Service.Retrieve(
                        regardingReference.LogicalName, regardingReference.Id,
                        new ColumnSet(spHierarchyFieldData.fieldLogicalName, primaryFieldName));

                    //trace
                    config.Tracing.Trace(string.Format("{0}: recordEntity Retrieved", functionName));

                    // A lookup without a value is left out of the retrieved attributes, so a false
                    // Contains means the record has no parent and is filed linearly.
                    if (recordEntity != null && recordEntity.Contains(spHierarchyFieldData.fieldLogicalName))
                    {
                        // Direct cast: the configured field must be a lookup, or
                        // InvalidCastException is thrown and reaches the caller's catch.
                        hierarchyRecordEntityReference = (EntityReference)recordEntity[spHierarchyFieldData.fieldLogicalName];
                        //trace
                        config.Tracing.Trace(string.Format("{0}: hierarchyRecordEntityReference Retrieved", functionName));

                        // FollowHierarchySettings reads these two keys without checking, so they
                        // must be stored before it is called.
                        parameterDetails["recordEntity"] = recordEntity;
                        parameterDetails["hierarchyRecordEntityReference"] = hierarchyRecordEntityReference;

                        //trace
                        config.Tracing.Trace(string.Format("{0}: Follow HIERARCHICAL Structure with ACCOUNT", functionName));


                        // Example: the site follows account and the record's lookup points to an
                        // account, so the nested layout is built. If the same lookup points to a
                        // contact, the record is filed linearly instead.
                        if (hierarchyRecordEntityReference.LogicalName == "account")
                        {
                            //trace
                            config.Tracing.Trace(string.Format("{0}: Hierarchy is followed as Account", functionName));

                            FollowHierarchySettings(config, connector, parameterDetails);
                        }
                        else
                        {
                            //trace
                            config.Tracing.Trace(string.Format("{0}: Hierarchy is set as Contact. Follow Linear", functionName));

                            FollowLinearSettings(config, connector, parameterDetails);
                        }
                    }
                    else
                    {
                        //trace
                        config.Tracing.Trace(string.Format("{0}: Hierarchy is set as Contact. Follow Linear", functionName));

                        FollowLinearSettings(config, connector, parameterDetails);
                    }
                }
                //contact
                else if (isContact && !string.IsNullOrEmpty(spHierarchyFieldData.fieldLogicalName))
                {
                    // Mirrors the account branch with the roles swapped: nested filing only when
                    // the lookup points to a contact.
                    recordEntity = config.Service.Retrieve(
                        regardingReference.LogicalName, regardingReference.Id,
                        new ColumnSet(spHierarchyFieldData.fieldLogicalName, primaryFieldName));

                    //trace
                    config.Tracing.Trace(string.Format("{0}: recordEntity Retrieved", functionName));

                    if (recordEntity != null && recordEntity.Contains(spHierarchyFieldData.fieldLogicalName))
                    {
                        hierarchyRecordEntityReference = (EntityReference)recordEntity[spHierarchyFieldData.fieldLogicalName];
                        //trace
                        config.Tracing.Trace(string.Format("{0}: hierarchyRecordEntityReference Retrieved", functionName));

                        parameterDetails["recordEntity"] = recordEntity;
                        parameterDetails["hierarchyRecordEntityReference"] = hierarchyRecordEntityReference;

                        //trace
                        config.Tracing.Trace(string.Format("{0}: Follow HIERARCHICAL Structure with CONTACT", functionName));

                        if (hierarchyRecordEntityReference.LogicalName == "contact")
                        {
                            //trace
                            config.Tracing.Trace(string.Format("{0}: Hierarchy is followed as Contact", functionName));

                            FollowHierarchySettings(config, connector, parameterDetails);
                        }
                        else
                        {
                            //trace
                            config.Tracing.Trace(string.Format("{0}: Hierarchy is set as Account. Follow Linear", functionName));

                            FollowLinearSettings(config, connector, parameterDetails);
                        }
                    }
                    else
                    {
                        //trace
                        config.Tracing.Trace(string.Format("{0}: Follow LINEAR Structure ONE", functionName));

                        FollowLinearSettings(config, connector, parameterDetails);
                    }
                }
                //not an account and not a contact
                else
                {
                    //trace
                    config.Tracing.Trace(string.Format("{0}: Follow LINEAR Structure ONE", functionName));

                    // The site follows account or contact, but no hierarchy field is configured
                    // for this entity, so the flat layout is used.
                    FollowLinearSettings(config, connector, parameterDetails);
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged. Raw service or cast exceptions from this method reach
                // CreateDocLocationInCRM's catch, which converts them.
                throw;
            }

            return sharePointDocumentLocation;
        }

        /// <summary>
        /// Check whether account or contact are set in sharepoint
        /// </summary>
        /// <param name="isAccount">true if entity is account</param>
        /// <param name="isContact">true if entity is contact</param>
        /// <param name="isLinear">true if entity is linear</param>
        /// <param name="isHierarchical">true if entity is hierarchical</param>
        /// <param name="sharePointEnt">contains sharepoinsite details</param>
        /// <param name="config">contains workflow configuration</param>
        /// <returns>name of the entity</returns>
        public string GetFolderStructureEntityType(ref bool isAccount, ref bool isContact, ref bool isLinear, ref bool isHierarchical, Entity sharePointEnt, WorkflowConfig config)
        {
            // Maps the site's folderstructureentity value to the ref flags, ignoring case. The
            // Entity indexer requires the attribute to be present, so the caller checks Contains
            // first. A null value becomes an empty string through Convert.ToString and falls to
            // the default case. Flags are only ever set to true, so callers must pass them in as
            // false.
            string functionName = "GetFolderStructureEntity";
            string folderStructureEntity = string.Empty;
            try
            {
                folderStructureEntity = Convert.ToString(sharePointEnt["folderstructureentity"]);

                // Example: "Contact" lowers to "contact" and sets isContact and isHierarchical. An
                // empty string or "opportunity" sets only isLinear. The returned string keeps the
                // site's original casing.
                switch (folderStructureEntity.ToLower())
                {
                    case "account":
                        isAccount = true;
                        isHierarchical = true;
                        break;
                    case "contact":
                        isContact = true;
                        isHierarchical = true;
                        break;
                    default:
                        isLinear = true;
                        break;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return folderStructureEntity;
        }

        /// <summary>
        /// Generate connector data from entity against alias provided
        /// </summary>
        /// <param name="entityConfiguration">contains entity</param>
        /// <param name="config">contains workflow configuration</param>
        /// <returns>returns conection object generated</returns>
        public Connector GenerateConnectorCollection(Entity entityConfiguration, WorkflowConfig config)
        {
            // Builds a Connector from one query row whose columns use the "ah." and "conn."
            // aliases. Each value arrives as an AliasedValue and is unwrapped and cast to its
            // expected type. Option sets become their integer values, cast to the enums where
            // needed, and the SharePoint site lookup is split into its id, logical name and
            // display name. A missing column defaults to an empty string or 0; a column of an
            // unexpected type throws InvalidCastException, which is converted below.
            string functionName = "GenerateConnector";
            Connector connector = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                // Each property is checked with Contains before GetAttributeValue, so an absent
                // column never yields a null AliasedValue. The three site properties all read the
                // same conn.lorleza_sharepointsite lookup, so they are either all filled or all
                // empty.
                connector = new Connector()
                {
                    absolute_url = entityConfiguration.Attributes.Contains("ah.absoluteurl") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("ah.absoluteurl").Value : string.Empty,
                    auth_type_value = (Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.AuthType)(entityConfiguration.Attributes.Contains("conn.lorleza_authtype") ? ((OptionSetValue)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_authtype").Value).Value : 0),
                    connector_id = entityConfiguration.Attributes.Contains("conn.lorleza_connectorid") ? ((Guid)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_connectorid").Value).ToString() : string.Empty,
                    connector_type_value = (Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.ConnectorType)(entityConfiguration.Attributes.Contains("conn.lorleza_connectortype") ? ((OptionSetValue)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_connectortype").Value).Value : 0),
                    id = entityConfiguration.Attributes.Contains("conn.lorleza_id") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_id").Value : string.Empty,
                    name = entityConfiguration.Attributes.Contains("conn.lorleza_name") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_name").Value : string.Empty,
                    secret = entityConfiguration.Attributes.Contains("conn.lorleza_passwordsecret") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_passwordsecret").Value : string.Empty,
                    sharepoint_site_id = entityConfiguration.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).Id.ToString() : string.Empty,
                    sharepoint_site_logical_name = entityConfiguration.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).LogicalName : string.Empty,
                    sharepoint_site_name = entityConfiguration.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).Name : string.Empty,
                    token = entityConfiguration.Attributes.Contains("conn.lorleza_accesstoken") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_accesstoken").Value : string.Empty,
                    workspace = entityConfiguration.Attributes.Contains("conn.lorleza_workspace") ? ((OptionSetValue)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_workspace").Value).Value : 0,
                    teamfolder = entityConfiguration.Attributes.Contains("conn.lorleza_teamfolder") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_teamfolder").Value : string.Empty,
                };
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return connector;
        }

        /// <summary>
        /// Fetch SharePoint Site data using spsiteid attribute
        /// </summary>
        /// <param name="config">contains workflow configuration</param>
        /// <param name="sharePointSiteId">id contains sharepoint site</param>
        /// <returns>returns Sharepoint site Entity found</returns>
        public Entity RetrieveSharePointSite(WorkflowConfig config, string sharePointSiteId)
        {
            // Returns the newest sharepointsite row with the given id and servicetype 0, or null
            // when none matches. Callers need its folderstructureentity attribute.
            string functionName = "RetrieveSharePointSite";

            Entity sharePointSite = null;
            EntityCollection entityCollection = null;
            string fetchXml = string.Empty;

            try
            {
                // The id is wrapped in braces inside the condition. For example,
                // 3f2a9c10-5b6d-4e7f-8a9b-0c1d2e3f4a5b becomes
                // value='{3f2a9c10-5b6d-4e7f-8a9b-0c1d2e3f4a5b}'. SecurityElement.Escape only
                // replaces XML special characters, so a quote or ampersand in the id cannot break
                // the markup.
                fetchXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>"
                              + "<entity name='sharepointsite'>"
                                + "<attribute name='name' />"
                                + "<attribute name='parentsite' />"
                                + "<attribute name='relativeurl' />"
                                + "<attribute name='absoluteurl' />"
                                + "<attribute name='validationstatus' />"
                                + "<attribute name='isdefault' />"
                                + "<attribute name='folderstructureentity' />"
                                + "<attribute name='createdon' />"
                                + "<order attribute='createdon' descending='true' />"
                                + "<filter type='and'>"
                                  + "<condition attribute='servicetype' operator='eq' value='0' />"
                                  + "<condition attribute='sharepointsiteid' operator='eq' value='{" + SecurityElement.Escape(sharePointSiteId) + "}' />"
                                + "</filter>"
                              + "</entity>"
                            + "</fetch>";

                //Retrieve SharePoint Site.
                entityCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                // Sorting by createdon descending means the newest row wins if several match.
                sharePointSite = entityCollection != null && entityCollection.Entities.Count > 0 ? entityCollection.Entities[0] : null;
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return sharePointSite;
        }

        /// <summary>
        /// Create Document Location in CRM
        /// </summary>
        /// <param name="folderName">document location name</param>
        /// <param name="connector">contains connector detail</param>
        /// <param name="regardingReference">regarding for document location</param>
        /// <param name="config">contains workflow configuration</param>
        /// <returns>document location guid or empty guid</returns>
        public Guid CreateDocumentLocation(string folderName, Connector connector, EntityReference regardingReference, WorkflowConfig config)
        {
            // Linear creation. It finds the entity-level folder named after the regarding record's
            // logical name under the connector's site, then creates a child location named
            // folderName that regards the record. It returns the new id, or Guid.Empty when that
            // folder is missing; in that case nothing is created and only a trace is written.
            // Example: folderName "Main Store_3F2A9C105B6D4E7F8A9B0C1D2E3F4A5B" for an account
            // becomes a location with that name under the "account" folder.
            string functionName = "CreateDocumentLocation";
            Guid locationId = Guid.Empty;

            Entity parentLocationEntity = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                config.Tracing.Trace(string.Format("{0}: folderName {1}", functionName, folderName));
                // regardingReference is dereferenced here, so a null reference throws
                // NullReferenceException, which the generic catch converts.
                config.Tracing.Trace(string.Format("{0}: regardingReference.LogicalName {1}", functionName, regardingReference.LogicalName));
                config.Tracing.Trace(string.Format("{0}: regardingReference.Id {1}", functionName, regardingReference.Id));

                // Repeats the same search CreateDocLocationInCRM ran first, so each linear
                // creation costs one more query. A match with an empty id is treated like no
                // match.
                EntityReference parentLocationEntityReference = RetrieveSharePointLocation(regardingReference, true, config, string.Empty, new Guid(connector.sharepoint_site_id));
                if (parentLocationEntityReference != null && parentLocationEntityReference.Id != Guid.Empty)   //Parent location exist.
                {
                    parentLocationEntity = new Entity("sharepointdocumentlocation");

                    parentLocationEntity.Attributes.Add("name", folderName);
                    parentLocationEntity.Attributes.Add("relativeurl", folderName);

                    // locationtype 0 matches the filter used by every lookup in this class, so a
                    // location created here is found by later searches.
                    parentLocationEntity.Attributes.Add("locationtype", new OptionSetValue(0));

                    if (parentLocationEntityReference != null && parentLocationEntityReference.Id != Guid.Empty)
                        parentLocationEntity.Attributes.Add("parentsiteorlocation", parentLocationEntityReference);

                    // Setting regardingobjectid means a later run finds this location in the entry
                    // point's search by regarding and stops before creating another one for the
                    // same record.
                    if (regardingReference != null && regardingReference.Id != Guid.Empty)
                        parentLocationEntity.Attributes.Add("regardingobjectid", regardingReference);

                    config.Tracing.Trace(string.Format("{0}: Before Create.", functionName));

                    // Create returns the new row's id. A service fault here, such as a failed
                    // Create, goes to the catch blocks below.
                    locationId = config.Service.Create(parentLocationEntity);

                    //trace
                    config.Tracing.Trace(string.Format("{0}: Document Library Id: {1}.", functionName, locationId));

                }
                else
                {
                    //trace
                    config.Tracing.Trace(string.Format("{0}: sharePointLocation not found. Create sharePointLocation for Main Entities", functionName));
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return locationId;
        }

        /// <summary>
        /// Retrieve SharePoint Location
        /// </summary>
        /// <param name="regardingReference">reference entity for document location</param>
        /// <param name="searchByName">specifies whether to search by name or regarding</param>
        /// <param name="config">contains workflow configuration</param>
        /// <param name="currentEntityName">name of the current entity</param>
        /// <param name="parentLocationId">parent location id of search document doesn't require sharepointsite</param>
        /// <returns>returns document location entity</returns>
        private EntityReference RetrieveSharePointLocation(EntityReference regardingReference, bool searchByName, WorkflowConfig config, string currentEntityName, Guid parentLocationId = new Guid())
        {
            // Finds the newest active location matching one of two filters and returns only its
            // logical name and id, or null when none matches. With searchByName, it matches
            // relativeurl against the regarding record's logical name and parentsiteorlocation
            // against parentLocationId. Otherwise it matches regardingobjectid against the record
            // id. currentEntityName only appears in the trace.
            string functionName = "RetrieveSharePointLocation";
            EntityReference parentLocationRef = null;
            string fetchXML = string.Empty;
            string fetchFilter = string.Empty;
            string entityName = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                config.Tracing.Trace(string.Format("Current entity: {0}", currentEntityName));

                if (searchByName)
                {
                    // Example: for an opportunity and a site id of
                    // 3f2a9c10-5b6d-4e7f-8a9b-0c1d2e3f4a5b, this yields relativeurl 'opportunity'
                    // and parentsiteorlocation '3f2a9c10-5b6d-4e7f-8a9b-0c1d2e3f4a5b'. The Guid is
                    // formatted in its default hyphenated form.
                    fetchFilter = string.Format(
                                   @"<condition attribute='relativeurl' operator='eq' value='{0}' />
                                   <condition attribute='parentsiteorlocation' operator='eq' value='{1}' />",
                                   SecurityElement.Escape(regardingReference.LogicalName), parentLocationId);
                }
                else
                {
                    // Only the id is matched, not the entity type, so any active location
                    // regarding a record with that id counts as a match.
                    fetchFilter = string.Format(
                                      @"<condition attribute='regardingobjectid' operator='eq' value='{0}' />",
                                      regardingReference.Id);
                }

                // string.Format works here only because the template has no braces besides {0}.
                // Any literal brace added to this template would have to be doubled, or Format
                // throws FormatException.
                fetchXML = string.Format(
                    @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' top='1'>
                                <entity name='sharepointdocumentlocation'>
                                <attribute name='name' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                    <condition attribute='locationtype' operator='eq' value='0' />
                                    <condition attribute='servicetype' operator='eq' value='0' />
                                    {0}
                                    <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </entity>
                            </fetch>", fetchFilter);

                //trace
                config.Tracing.Trace(string.Format("{0}: Search sharepoint folder fetch : {1}", functionName, fetchXML));

                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", functionName));

                EntityCollection entityCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchXML));

                //trace
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", functionName));

                if (entityCollection != null && entityCollection.Entities.Count > 0)
                {
                    //trace
                    config.Tracing.Trace(string.Format("{0}: Document Locations contain data.", functionName));

                    // Only the id of the single top='1' row is kept; the name attribute requested
                    // by the fetch is not carried into the reference.
                    parentLocationRef = new EntityReference("sharepointdocumentlocation", entityCollection[0].Id);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return parentLocationRef;
        }
        #endregion

        #region PRIVATE METHODS
        private void FollowHierarchySettings(WorkflowConfig config, Connector connector, Dictionary<string, object> parameterDetails)
        {
            // Builds the nested layout: parent-entity folder, parent record folder, record-entity
            // folder, record folder. It reuses whichever levels already exist. Case A: the parent
            // record has a location and the record-entity folder exists under it, so 1 location is
            // created. Case B: the parent record has a location but no record-entity folder, so 2
            // are created. Case C: no parent record location, but the parent-entity folder exists
            // under the site, so 3 are created. Case D: neither exists, so 4 are created. Each
            // create takes the id returned by the one before it as its parent.
            string functionName = "FollowHierarchySettings";

            string parentLocationPathSP = string.Empty;
            string recordPathCRM = string.Empty;
            string recordEntityPathSP = string.Empty;
            string recordEntityPathCRM = string.Empty;
            string recordName = string.Empty;
            string recordPath = string.Empty;

            //document locations.
            Guid recordDocLocId = Guid.Empty;

            //variable to detect location availability
            bool isRecordLocationPresent = false, isParentLocationPresent = false, isEntityLocationPresent = false;

            //variables to store retrieved document locations
            EntityCollection entityDocumentLocation = null, recordDocumentLocation = null, parentEntityDocumentLocation = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                config.Tracing.Trace(string.Format("{0}: Before Reading parameterDetails", functionName));

                //read data from dictionary
                string primaryFieldName = Convert.ToString(parameterDetails["primaryFieldName"]);
                string currentEntityName = Convert.ToString(parameterDetails["_currentEntityName"]);
                Guid recordId = (Guid)parameterDetails["_recordId"];
                // "recordEntity" and "hierarchyRecordEntityReference" are written only by
                // CreateDocumentLocationAsHierarchy. Calling this method without them throws
                // KeyNotFoundException, which the catch converts.
                Entity recordEntity = (Entity)parameterDetails["recordEntity"];
                EntityReference regardingReference = (EntityReference)parameterDetails["regardingReference"];
                EntityReference hierarchyRecordEntityReference = (EntityReference)parameterDetails["hierarchyRecordEntityReference"];

                config.Tracing.Trace(string.Format("{0}: After Reading parameterDetails", functionName));
                // The lookup returns active locations that regard the parent record and have an
                // active parent location of their own. The link-entity is an inner join by
                // default, so a location without a parent is not returned.
                config.Tracing.Trace(string.Format("{0}: Before Retrieve of parentRecordDocumentLocation", functionName));

                //Check the Parent Record Document Location is present or not
                //Ignore SharePointSiteId for parent entity.
                recordDocumentLocation = RetrieveRecordDocumentLocation(hierarchyRecordEntityReference.LogicalName,
                    Convert.ToString(hierarchyRecordEntityReference.Id),
                   connector.sharepoint_site_id, out isParentLocationPresent, config);

                config.Tracing.Trace(string.Format("{0}: After Retrieve of parentRecordDocumentLocation", functionName));

                //isParentLocationPresent is true. Create the Child Record Document Library and the Entity Document Library
                if (recordDocumentLocation != null && recordDocumentLocation.Entities.Count > 0)
                {
                    // Cases A and B: the parent record already has a folder. Its newest location
                    // becomes the parent for the record-entity folder.
                    config.Tracing.Trace(string.Format("{0}: parentRecordDocumentLocation Found", functionName));

                    Guid parentRecordDocLocId = recordDocumentLocation.Entities[0].Id;
                    // Searches for a folder whose relativeurl is the record's logical name, such
                    // as "opportunity", directly under the parent record's location.
                    config.Tracing.Trace(string.Format("{0}: Before Retrieve of entityDocumentLocation", functionName));

                    //fetch entity document location
                    entityDocumentLocation = RetrieveEntityDocumentLocation(recordEntity.LogicalName,
                        Convert.ToString(recordEntity.Id),
                      Convert.ToString(parentRecordDocLocId), out isRecordLocationPresent, config);

                    config.Tracing.Trace(string.Format("{0}: After Retrieve of entityDocumentLocation", functionName));

                    //check the Entity Document Location is present or not under parent document location
                    if (entityDocumentLocation != null && entityDocumentLocation.Entities.Count > 0)
                    {
                        config.Tracing.Trace(string.Format("{0}: entityDocumentLocation Found", functionName));

                        // Example: a parent account "Main Store" with id
                        // 3f2a9c10-5b6d-4e7f-8a9b-0c1d2e3f4a5b gives "Main
                        // Store_3F2A9C105B6D4E7F8A9B0C1D2E3F4A5B" after hyphens are removed and
                        // letters upper-cased. That string is passed through
                        // RemoveSpecialCharacters, and "account/" is prefixed afterwards, so the
                        // slash never goes through the cleaner.
                        recordName = (hierarchyRecordEntityReference.LogicalName + "/") + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        parentLocationPathSP = Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        recordEntityPathCRM = recordName + "/" + recordEntity.LogicalName;

                        recordEntityPathSP = recordEntity.LogicalName;

                        // Same name-plus-id pattern for the record itself. The primary name is
                        // read with the indexer, which throws when the record was retrieved
                        // without that attribute, for instance when the name is null.
                        recordPath = Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);

                        // CreateRecordLocation names the location from its fourth argument. The
                        // created name and relativeurl are therefore recordPath, for example "Deal
                        // 7_9C1D...", while this full path only fills the third argument.
                        recordPathCRM = recordName + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);

                        // Case A: the newest existing record-entity folder becomes the parent, so
                        // only the record location is created.
                        Guid recordEntityDocLocId = entityDocumentLocation.Entities[0].Id;

                        //Create Record Document Location.
                        recordDocLocId = CreateRecordLocation(recordEntity.LogicalName, recordEntity.Id, recordPathCRM, recordPath, recordEntityDocLocId, config, connector);
                    }
                    else
                    {
                        // Case B: the record-entity folder is created first, so its id can parent
                        // the record location.
                        config.Tracing.Trace(string.Format("{0}: entityDocumentLocation Not Found", functionName));

                        //Create record.
                        recordName = (hierarchyRecordEntityReference.LogicalName + "/") + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        parentLocationPathSP = Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        recordEntityPathCRM = recordName + "/" + recordEntity.LogicalName;

                        recordEntityPathSP = recordEntity.LogicalName;

                        recordPath = Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);

                        recordPathCRM = recordName + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);

                        //trace
                        config.Tracing.Trace(string.Format("{0}: Before Create of recordEntityDocLocId", functionName));

                        // CreateEntityLocation uses its second argument as the path. The new
                        // folder's name and relativeurl are therefore the bare logical name, such
                        // as "opportunity", under the parent record's location, with no regarding
                        // record.
                        Guid recordEntityDocLocId = CreateEntityLocation(recordEntityPathCRM, recordEntityPathSP, "sharepointdocumentlocation", parentRecordDocLocId, connector, config);

                        //trace
                        config.Tracing.Trace(string.Format("{0}: After Create of recordEntityDocLocId", functionName));
                        config.Tracing.Trace(string.Format("{0}: Before Create of recordDocLocId", functionName));

                        //create record by account and contact name.
                        recordDocLocId = CreateRecordLocation(recordEntity.LogicalName, recordEntity.Id, recordPathCRM, recordPath, recordEntityDocLocId, config, connector);

                        //trace
                        config.Tracing.Trace(string.Format("{0}: After Create of recordDocLocId", functionName));
                    }
                }
                else
                {
                    // Cases C and D: the parent record has no folder. The code looks for the
                    // parent-entity folder, "account" or "contact", directly under the connector's
                    // site.
                    config.Tracing.Trace(string.Format("{0}: parentRecordDocumentLocation Not Found", functionName));

                    //trace
                    config.Tracing.Trace(string.Format("{0}: Before Retrieve of parentEntityDocumentLocation", functionName));

                    //Retrieve Parent Document location (Parent is Account or Contact)
                    parentEntityDocumentLocation = RetrieveEntityDocumentLocation(hierarchyRecordEntityReference.LogicalName,
                        Convert.ToString(hierarchyRecordEntityReference.Id),
                     Convert.ToString(connector.sharepoint_site_id), out isEntityLocationPresent, config);

                    //trace
                    config.Tracing.Trace(string.Format("{0}: After Retrieve of parentEntityDocumentLocation", functionName));

                    //Check the Account and Contact Document Location is present or not
                    if (parentEntityDocumentLocation != null && parentEntityDocumentLocation.Entities.Count > 0)
                    {
                        //trace
                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation Found", functionName));

                        // Newest matching parent-entity folder; it parents the parent record's new
                        // location.
                        Guid parentEntityDocLocId = parentEntityDocumentLocation.Entities[0].Id;

                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation.Entities[0].LogicalName {1}", functionName, parentEntityDocumentLocation.Entities[0].LogicalName));
                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation.Entities[0].Id {1}", functionName, parentEntityDocumentLocation.Entities[0].Id));

                        // Case C creates in this order: parent record location under the existing
                        // parent-entity folder, record-entity folder under that, then record
                        // location. Each step needs the id returned by the previous create.
                        recordName = (hierarchyRecordEntityReference.LogicalName + "/") + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        parentLocationPathSP = Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        recordEntityPathCRM = recordName + "/" + recordEntity.LogicalName;

                        recordEntityPathSP = recordEntity.LogicalName;
                        recordPath = Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);
                        recordPathCRM = recordName + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);

                        //Create record by account and contact name.
                        Guid parentRecordDocLocId = CreateRecordLocation(hierarchyRecordEntityReference.LogicalName, hierarchyRecordEntityReference.Id, recordName, parentLocationPathSP, parentEntityDocLocId, config, connector);

                        Guid recordEntityDocLocId1 = CreateEntityLocation(recordEntityPathCRM,
                            recordEntityPathSP, "sharepointdocumentlocation", parentRecordDocLocId,
                            connector, config);

                        //Create Record Document Location
                        recordDocLocId = CreateRecordLocation(recordEntity.LogicalName, recordEntity.Id,
                            recordPathCRM, recordPath, recordEntityDocLocId1, config, connector);
                    }
                    else
                    {
                        //trace
                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation Not Found", functionName));

                        // Case D builds all four levels, starting from the site itself.
                        recordName = (hierarchyRecordEntityReference.LogicalName + "/") + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        parentLocationPathSP = Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + (hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper()), config, false);

                        config.Tracing.Trace(string.Format("{0}: Before Create of parentEntityDocLocId", functionName));

                        // Both path arguments are the parent's logical name, so the folder is
                        // named, for example, "account". Its parent reference is the site's own
                        // logical name and id, which puts it directly under the site, with no
                        // regarding record.
                        Guid parentEntityDocLocId = CreateEntityLocation(hierarchyRecordEntityReference.LogicalName, hierarchyRecordEntityReference.LogicalName,
                            connector.sharepoint_site_logical_name, new Guid(connector.sharepoint_site_id), connector, config);

                        //trace
                        config.Tracing.Trace(string.Format("{0}: After Create of parentEntityDocLocId", functionName));
                        config.Tracing.Trace(string.Format("{0}: Before Create of parentRecordDocLocId", functionName));

                        // The parent record's folder goes under the new parent-entity folder and
                        // regards the parent account or contact.
                        Guid parentRecordDocLocId = CreateRecordLocation(hierarchyRecordEntityReference.LogicalName, hierarchyRecordEntityReference.Id,
                            recordName, parentLocationPathSP, parentEntityDocLocId, config, connector);

                        //trace
                        config.Tracing.Trace(string.Format("{0}: After Create of parentRecordDocLocId", functionName));

                        recordEntityPathCRM = recordName + "/" + recordEntity.LogicalName;
                        recordEntityPathSP = recordEntity.LogicalName;
                        recordPath = Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);
                        recordPathCRM = recordName + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);

                        config.Tracing.Trace(string.Format("{0}: Before Create of recordEntityDocLocId", functionName));

                        // The record-entity folder goes under the new parent record folder; its id
                        // then parents the record location.
                        Guid recordEntityDocLocId2 = CreateEntityLocation(recordEntityPathCRM,
                            recordEntityPathSP, "sharepointdocumentlocation", parentRecordDocLocId,
                            connector, config);

                        //trace
                        config.Tracing.Trace(string.Format("{0}: After Create of recordEntityDocLocId", functionName));
                        config.Tracing.Trace(string.Format("{0}: Before Create of recordDocLocId", functionName));

                        //Create record by contact's fullname
                        recordDocLocId = CreateRecordLocation(recordEntity.LogicalName, recordEntity.Id,
                            recordPathCRM, recordPath, recordEntityDocLocId2, config, connector);

                        //trace
                        config.Tracing.Trace(string.Format("{0}: After Create of recordDocLocId", functionName));
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Failures from any create or lookup above stop the remaining steps. Levels
                // already created stay in place, and a later run finds them through the lookups
                // and creates only what is missing.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        private void FollowLinearSettings(WorkflowConfig config, Connector connector, Dictionary<string, object> parameterDetails)
        {
            // Flat filing. The folder name is the regarding record's primary name plus its hex id,
            // cleaned by RemoveSpecialCharacters. The location is then created under the
            // entity-level folder by CreateDocumentLocation. It needs the primaryFieldName,
            // _currentEntityName, _recordId and regardingReference keys, all written by
            // CreateDocLocationInCRM before any builder runs.
            string functionName = "FollowLinearSettings";

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                config.Tracing.Trace(string.Format("{0}: Before Reading parameterDetails", functionName));


                //read data from dictionary
                string primaryFieldName = Convert.ToString(parameterDetails["primaryFieldName"]);
                string currentEntityName = Convert.ToString(parameterDetails["_currentEntityName"]);
                Guid recordId = (Guid)parameterDetails["_recordId"];
                EntityReference regardingReference = (EntityReference)parameterDetails["regardingReference"];

                // The folder name is read from the regarding record, not from the workflow's own
                // record, so an email regarding an account is filed under the account's name.
                config.Tracing.Trace(string.Format("{0}: After Reading parameterDetails", functionName));

                //retrieve SharePoint Document Location
                string folderName = RetrieveFolderName(primaryFieldName, regardingReference, config, currentEntityName);
                // The raw name is traced before cleaning. Cleaning runs on the whole string,
                // including the underscore and the id suffix added by RetrieveFolderName.
                config.Tracing.Trace(string.Format("{0}: Check. folderName {1}", functionName, folderName));

                //folder standardization
                folderName = Utility.RemoveSpecialCharacters(folderName, config, false);
                config.Tracing.Trace(string.Format("{0}: Folder Name: {1}", functionName, folderName));

                //build the record folder path
                string recordFolderPath = "";

                recordFolderPath = currentEntityName.ToLower() == "email" ?
                    string.Format("/{0}/{1}/Emails", regardingReference.LogicalName, folderName) :
                    string.Format("/{0}/{1}", regardingReference.LogicalName, folderName);

                config.Tracing.Trace(string.Format("{0}: Folder Path: {1}", functionName, recordFolderPath));

                //create the document location
                Guid locationId = CreateDocumentLocation(folderName, connector, regardingReference, config);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Creates the Record Document Location,
        /// 
        /// </summary>
        /// <param name="recordLogicalName">Name of the record</param>
        /// <param name="recordId">Record id</param>
        /// <param name="pathOfRecordDocLocSP">Relative Path of Record to be created in SharePoint</param>
        /// <param name="pathOfRecordDocLocCRM">Relative Path of Record to be created in CRM</param>
        /// <param name="recordEntityDocLocId">Record Type Folder Document Location Id</param>
        /// <param name="config">WorkflowConfig instance containing the execution details</param>
        /// <param name="connector">Connector to be used</param>
        /// <returns>Returns the Document Location id</returns>
        private Guid CreateRecordLocation(string recordLogicalName, Guid recordId, string pathOfRecordDocLocSP, string pathOfRecordDocLocCRM, Guid recordEntityDocLocId, WorkflowConfig config, Connector connector)
        {
            // Creates a record-level location under recordEntityDocLocId that regards the given
            // record. The name and relativeurl come verbatim from pathOfRecordDocLocCRM, without
            // lowercasing. Returns the new id.
            string functionName = "CreateRecordLocation";
            Guid docLocationId = Guid.Empty;

            try
            {
                //trace
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                // The parent reference is always typed sharepointdocumentlocation. If
                // recordEntityDocLocId is Guid.Empty, CreateDocumentLibraryinCRM leaves out the
                // parent instead of linking to an empty id.
                docLocationId =  CreateDocumentLibraryinCRM(connector, config, new EntityReference("sharepointdocumentlocation",
                    recordEntityDocLocId), pathOfRecordDocLocCRM, false, new EntityReference(recordLogicalName, recordId));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return docLocationId;
        }

        /// <summary>
        /// Creates the Entity Document Location,
        /// 
        /// </summary>
        /// <param name="pathOfEntityDocLocSP">Relative Path of Entity Type Folder to be created in SharePoint</param>
        /// <param name="pathOfEntityDocLocCRM">Relative Path of Entity Type Folder to be created in CRM</param>
        /// <param name="parentRecordEntityLogicalName">Parent Record logical Name</param>
        /// <param name="parentRecordDocLocId">Parent Record document location id</param>
        /// <param name="connector">Connector to be used</param>
        /// <param name="config">WorkflowConfig instance containing the execution details</param>
        /// <returns></returns>
        private Guid CreateEntityLocation(string pathOfEntityDocLocSP, string pathOfEntityDocLocCRM, string parentRecordEntityLogicalName, Guid parentRecordDocLocId, Connector connector, WorkflowConfig config)
        {
            // Creates a folder with no regarding record. The caller chooses the parent's entity
            // type, so the folder can sit directly under a site (case D in
            // FollowHierarchySettings) or under another location. The name and relativeurl come
            // from pathOfEntityDocLocCRM.
            string functionName = "CreateEntityLocation";
            Guid entityDocLocId = Guid.Empty;

            try
            {
                //trace
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                entityDocLocId = CreateDocumentLibraryinCRM(connector, config, new EntityReference(parentRecordEntityLogicalName,
                    parentRecordDocLocId), pathOfEntityDocLocCRM, false);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return entityDocLocId;
        }

        /// <summary>
        /// Create Document Library in CRM Environment
        /// </summary>
        /// <param name="connector">connector to be used to create document location</param>
        /// <param name="config">contains workflow configuration</param>
        /// <param name="sharepointSite">sharepoint site to create document location</param>
        /// <param name="relativePath">relative document location path</param>
        /// <param name="shouldBeLower">is the document been under lower case</param>
        /// <param name="regarding">document regarding to be created document location</param>
        /// <returns>returns relative document location</returns>
        private Guid CreateDocumentLibraryinCRM(Connector connector, WorkflowConfig config, EntityReference sharepointSite, string relativePath, bool shouldBeLower = true, EntityReference regarding = null)
        {
            // Creates one sharepointdocumentlocation row and returns its id. The parent is set
            // only for a non-null reference with a non-empty id, and regarding only when supplied.
            // The name keeps its casing, while relativeurl is lower-cased when shouldBeLower is
            // true. Example: "Main Store_3F2A" with shouldBeLower true stores relativeurl "main
            // store_3f2a". Both callers in this class pass false, so relativeurl equals the name.
            string functionName = "CreateDocumentLibraryinCRM";
            Entity sharepointDocumentLocation = null;
            Guid docLocId = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                sharepointDocumentLocation = new Entity("sharepointdocumentlocation");
                sharepointDocumentLocation.Attributes.Add("name", relativePath);

                string debugInfo = string.Empty;
                debugInfo = string.Format("relativePath: {0} ", relativePath);
                if (sharepointSite != null && sharepointSite.Id != Guid.Empty)
                {
                    sharepointDocumentLocation.Attributes.Add("parentsiteorlocation", sharepointSite);
                    debugInfo += string.Format("| sharepointSite.LogicalName {0} | sharepointSite.Id {1} |sharepointSite.Name {2}",
                        sharepointSite.LogicalName, sharepointSite.Id, sharepointSite.Name);
                }
                sharepointDocumentLocation.Attributes.Add("relativeurl", shouldBeLower ? relativePath.ToLower() : relativePath);
                // locationtype 0 matches the filter in the lookup methods, so rows created here
                // are visible to later searches.
                sharepointDocumentLocation.Attributes.Add("locationtype", new OptionSetValue(0));
                if (regarding != null)
                {
                    sharepointDocumentLocation.Attributes.Add("regardingobjectid", regarding);
                    debugInfo += string.Format("| regarding: {0} | regarding.LogicalName {1} | regarding.Id {2} | regarding.Name {3}",
                        regarding, regarding.LogicalName, regarding.Id, regarding.Name);
                }

                // The Create result is the only output; the caller passes it on as the parent for
                // the next level.
                docLocId = config.Service.Create(sharepointDocumentLocation);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return docLocId;
        }

        /// <summary>
        /// Retrieve Record Document Location
        /// </summary>
        /// <param name="entityName">Name of the entity</param>
        /// <param name="recordId">Record Id (Guid)</param>
        /// <param name="sharePointSiteId">SharePoint Site id</param>
        /// <param name="isRecordLocationPresent">variable to detect location's existance</param>
        /// <param name="config">WorkflowConfig instance containing the execution details</param>
        /// <returns>return doc-loc data</returns>
        private EntityCollection RetrieveRecordDocumentLocation(string entityName, string recordId, string sharePointSiteId,
           out bool isRecordLocationPresent, WorkflowConfig config)
        {
            // Returns active locations (locationtype, servicetype and statecode all 0) that regard
            // recordId and have an active parent location, newest first. The out flag is true
            // exactly when the result has at least one row. With an empty recordId, neither the
            // regarding filter nor the join is added, so every active location of those types
            // matches.
            string functionName = "RetrieveRecordDocumentLocation";
            string fetMore3 = "";
            string filterOnMore3 = "";
            string fetXml = "";
            EntityCollection results = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                // Set first so the out parameter has a value before the query runs.
                isRecordLocationPresent = false;
                if (!string.IsNullOrEmpty(recordId))
                {
                    fetMore3 =
                                    "<link-entity name='sharepointdocumentlocation' from='sharepointdocumentlocationid' to='parentsiteorlocation' alias='parentdocloc'>" +
                                    "<attribute name = 'name' /> <attribute name='regardingobjectid' /><attribute name='parentsiteorlocation' />" +
                                    "<attribute name='relativeurl' /><attribute name='absoluteurl' /><attribute name='modifiedon' /><attribute name='createdon' /><order attribute='createdon' descending='true' />" +
                                    "<attribute name='relativeurl' /><filter type='and'><condition attribute='statecode' operator='eq' value='0' /></filter></link-entity>";

                    // recordId comes from Convert.ToString on a Guid, so it is in the default
                    // hyphenated form. Escape only protects XML characters.
                    filterOnMore3 = "<condition attribute='regardingobjectid' operator='eq' value='" + SecurityElement.Escape(recordId) + "' />";
                }

                // Built by concatenation rather than string.Format, so braces in the pieces need
                // no doubling.
                fetXml =
                            "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>"
                            + "<entity name='sharepointdocumentlocation'>"
                            + "<attribute name='name' />"
                            + "<attribute name='regardingobjectid' />"
                            + "<attribute name='parentsiteorlocation' />"
                            + "<attribute name='relativeurl' />"
                            + "<attribute name='absoluteurl' />"
                            + "<attribute name='modifiedon' />"
                            + "<attribute name='createdon' />"
                            + "<order attribute='createdon' descending='true' />"
                            + "<filter type='and'>"
                            + "<condition attribute='locationtype' operator='eq' value='0' />"
                            + "<condition attribute='servicetype' operator='eq' value='0' />"
                            + "<condition attribute='statecode' operator='eq' value='0' />" + filterOnMore3 + "</filter>"
                            + fetMore3 +
                            "</entity>"
                            + "</fetch>";

                results = config.Service.RetrieveMultiple(new FetchExpression(fetXml));
                if (results != null && results.Entities.Count > 0) isRecordLocationPresent = true; else isRecordLocationPresent = false;
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Retrieve the Entity Document Location
        /// </summary>
        /// <param name="entityName">Entity name</param>
        /// <param name="recordId">Record id</param>
        /// <param name="sharePointSiteId">SharePoint Site id, when pass "", then the fetch will return where the parentsiteorlocation is null</param>
        /// <param name="isParentLocationPresent">variable to detect location's existance</param>
        /// <param name="config">WorkflowConfig instance containing the execution details</param>
        /// <returns>return doc-loc data</returns>
        private EntityCollection RetrieveEntityDocumentLocation(string entityName, string recordId, string sharePointSiteId,
           out bool isParentLocationPresent, WorkflowConfig config)
        {
            // Returns active locations whose relativeurl equals entityName and whose
            // parentsiteorlocation equals the given id, newest first. Despite the parameter name,
            // that id may be a document location, as FollowHierarchySettings passes the parent
            // record's location id. The out flag is true exactly when at least one row returns.
            string functionName = "RetrieveEntityDocumentLocation";
            string fetMore3 = "";
            string filterOnMore3 = "";
            string fetXml = "";
            EntityCollection results = null;
            try
            {
                isParentLocationPresent = false;

                //Filter on the entityName
                filterOnMore3 = "<condition attribute='relativeurl' operator='eq' value='" + SecurityElement.Escape(entityName) + "' />";
                // Example: entityName "opportunity" with the parent record's location id finds the
                // "opportunity" folder under that parent. entityName "account" with the site id
                // finds the top "account" folder under the site.
                filterOnMore3 = filterOnMore3 + "<condition attribute='parentsiteorlocation' operator='eq' value='" + SecurityElement.Escape(sharePointSiteId) + "' />";


                fetXml =
                        "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>"
                        + "<entity name='sharepointdocumentlocation'>"
                        + "<attribute name='name' />"
                        + "<attribute name='regardingobjectid' />"
                        + "<attribute name='parentsiteorlocation' />"
                        + "<attribute name='relativeurl' />"
                        + "<attribute name='absoluteurl' />"
                        + "<attribute name='modifiedon' />"
                        + "<attribute name='createdon' />"
                        + "<order attribute='createdon' descending='true' />"
                        + "<filter type='and'>"
                        + "<condition attribute='locationtype' operator='eq' value='0' />"
                        + "<condition attribute='servicetype' operator='eq' value='0' />"
                        + "<condition attribute='statecode' operator='eq' value='0' />" + filterOnMore3 + "</filter>"
                                     + fetMore3 +
                        "</entity>"
                        + "</fetch>";

                results = config.Service.RetrieveMultiple(new FetchExpression(fetXml));
                if (results != null && results.Entities.Count > 0) isParentLocationPresent = true; else isParentLocationPresent = false;
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return results;
        }

        /// <summary>
        /// The function is used to fetch the name to be assigned on the document location.
        /// </summary>
        /// <param name="column">The logical name of the column from which the data to be fetched.</param>
        /// <param name="regardingRef">The reference of the entity.</param>
        /// <param name="config">WorkflowConfig instance containing the execution details</param>
        /// <param name="currentEntityName">Name of the current entity</param>
        /// <returns></returns>
        private string RetrieveFolderName(string column, EntityReference regardingRef, WorkflowConfig config, string currentEntityName)
        {
            // Returns "<column value>_<record id in upper-case hex without hyphens>", or an empty
            // string when the retrieved entity is null or has an empty id. Only the one column is
            // requested. A missing or null value gives a name that starts with the underscore.
            string functionName = "RetrieveName";
            ColumnSet columnSet = null;
            string name = string.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                columnSet = new ColumnSet(new string[] { column });

                //trace
                config.Tracing.Trace(string.Format("{0}: Before retrieve", functionName));

                Entity entity = config.Service.Retrieve(regardingRef.LogicalName, regardingRef.Id, columnSet);

                //trace
                config.Tracing.Trace(string.Format("{0}: After retrieve", functionName));

                if (entity != null && entity.Id != Guid.Empty)
                {
                    // GetAttributeValue<string> expects a text column; a column of another type
                    // causes an InvalidCastException, which the catch converts.
                    name = entity.Attributes.Contains(column) ? entity.GetAttributeValue<string>(column) : string.Empty;
                    // Example: "Main Store" with id 3f2a9c10-5b6d-4e7f-8a9b-0c1d2e3f4a5b becomes
                    // "Main Store_3F2A9C105B6D4E7F8A9B0C1D2E3F4A5B". The suffix makes the folder
                    // name unique even when two records share a name.
                    name = string.Format("{0}_{1}", name, entity.Id.ToString().Replace("-", string.Empty).ToUpper());

                    //trace
                    config.Tracing.Trace(string.Format("{0}: Folder Name: {1}", functionName, name));
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return name;
        }
        #endregion
    }
}
