/*
 * Blocks a connector record from being created, updated or given a new state when another active
 * connector already points at the same storage target. It does this by throwing a localized
 * InvalidPluginExecutionException, which stops the operation. Execute builds a PluginConfig from
 * the service provider, and every later method uses its tracing, execution context and
 * organization service. InitiateProcess skips the work when the context carries no primary record.
 * Otherwise ValidateDuplicationOfConnector loads all active connectors through
 * RetrieveConnectorRecords and gets the incoming values from GetInputParameterValue, which reads
 * them from Target, the pre-image or the stored record depending on the message. The duplicate
 * test then depends on the connector type: SharePoint compares the site reference, Dropbox the
 * lorleza_id value, and Azure and NoCode the storage name.
 */
using Solralia.Attach2Dynamics.Plugins.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;


namespace Solralia.Attach2Dynamics.Plugins
{
    /// <summary>
    /// The class keeps no fields, so each run works only with the PluginConfig built for it in
    /// Execute.
    /// </summary>
    public class ValidateDuplicateConnector : IPlugin
    {
        /// <summary>
        /// Every exception that escapes the work becomes an InvalidPluginExecutionException
        /// carrying only a message, which is the exception type the platform reports back to the
        /// caller as a business error.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            string strLogText = "Execute : ";
            PluginConfig pluginConfig = null;
            try
            {
                pluginConfig = new PluginConfig(serviceProvider);
                pluginConfig.Tracing.Trace(string.Format("Inside  {0}", strLogText));
                InitiateProcess(pluginConfig);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                pluginConfig.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                // The inner exception's message wins when there is one. A fresh exception built
                // here has no inner exception, so its message stays the same as it passes up
                // through the same catch in each calling method. For example, the duplicate-site
                // error raised in ValidateDuplicationOfConnector reaches the caller word for word.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                pluginConfig.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                pluginConfig.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Initiate the process of Plugin which is to 
        /// Validate for Duplicate Connector
        /// </summary>
        /// <param name="config"></param>
        private void InitiateProcess(PluginConfig config)
        {
            string strLogText = "InitiateProcess : ";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", strLogText));
                // The message name is lowercased here and in every check below, so comparisons
                // ignore the platform's casing, such as SetStateDynamicEntity.
                config.Tracing.Trace(string.Format("{0} Message Name : ", strLogText) + config.PluginContext.MessageName.ToLower());
                config.Tracing.Trace(string.Format("{0} Primary EntityId : ", strLogText) + config.PluginContext.PrimaryEntityId);
                config.Tracing.Trace(string.Format("{0} Primary Entity Name : ", strLogText) + config.PluginContext.PrimaryEntityName);
                config.Tracing.Trace(string.Format("{0} Depth : ", strLogText) + config.PluginContext.Depth);

                // With no primary record id there is nothing to exclude from or compare against
                // the stored connectors, so the step ends without validating.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    config.Tracing.Trace("No Record Exists");
                    return;
                }
                ValidateDuplicationOfConnector(config);

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This method checks whether a connector record type already exists
        /// </summary>
        /// <param name="config">Context</param>
        private void ValidateDuplicationOfConnector(PluginConfig config)
        {
            string strLogText = "ValidateDuplicationOfConnector : ";
            EntityCollection connectorRecords = null;
            OptionSetValue connectorType = null;
            EntityReference connectorEntityRef = null;
            EntityReference sharepointSite = null;
            string userId = string.Empty;
            string storageName = string.Empty;
            List<string> languageCollection = null;
            Dictionary<string, string> languageLabelCollection = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside : {0}.", strLogText));


                // This holds every active connector, including the one being saved when it is
                // already active. The filters below skip that record by comparing
                // lorleza_connectorid with the primary entity id.
                connectorRecords = RetrieveConnectorRecords(config);

                config.Tracing.Trace("got connector collection");
                languageCollection = new List<string>()
                {                  
                     "assemblyMessages"                       
                };

                // Labels are looked up by key further down. A key missing from the returned
                // dictionary makes the indexer throw KeyNotFoundException, and the catch below
                // turns that into a plugin error carrying that exception's message.
                languageLabelCollection = Utility.RetrieveLanguageLabelCollection(languageCollection, config);
                config.Tracing.Trace(string.Format("connector collection count : {0}", connectorRecords.Entities.Count));

                // With no active connector there can be no duplicate, so the first connector of
                // any type passes without its input values being read.
                if (connectorRecords != null && connectorRecords.Entities.Count > 0)
                {
                    // The ref arguments start as null or empty. If GetInputParameterValue returns
                    // early they keep those values, and a null connectorType then fails the check
                    // below.
                    GetInputParameterValue(ref connectorType, ref sharepointSite, ref userId, ref storageName,ref connectorEntityRef, config);

                    // For a state change the values were already read from the stored record. This
                    // block only looks for that record among the active connectors.
                    if (config.PluginContext.MessageName.ToLower() == "setstatedynamicentity")
                    {
                        // The list holds the changed record only when it is currently active,
                        // since the query returns nothing else.
                        List<Entity> entities = connectorRecords.Entities.Where(s => s.GetAttributeValue<Guid>("lorleza_connectorid") == connectorEntityRef.Id).ToList<Entity>();
                        config.Tracing.Trace(string.Format("entity = {0}", entities.Count));
                        if (entities != null && entities.Count() > 0)
                        {
                            OptionSetValue state = entities[0].Attributes.Contains("statecode") ? entities[0].GetAttributeValue<OptionSetValue>("statecode") : null;
                            // Every fetched record has statecode 0, so finding the record here
                            // means it is already active, and the method returns without any
                            // duplicate test. When the record is not in the list, it is currently
                            // inactive, and the values read by GetInputParameterValue are used.
                            if (state != null && state.Value == 0)
                                return;
                            connectorType = entities[0].Attributes.Contains("lorleza_connectortype") ? entities[0].GetAttributeValue<OptionSetValue>("lorleza_connectortype") : null;
                            config.Tracing.Trace(string.Format("Connector Type : {0}", connectorType.Value));

                            sharepointSite = entities[0].Attributes.Contains("lorleza_sharepointsite") ? entities[0].GetAttributeValue<EntityReference>("lorleza_sharepointsite") : null;
                            config.Tracing.Trace(string.Format("Sharepoint Site: {0}", sharepointSite));

                            userId = entities[0].Attributes.Contains("lorleza_id") ? entities[0].GetAttributeValue<string>("lorleza_id") : string.Empty;
                            config.Tracing.Trace(string.Format("user ID: {0}", userId));

                            storageName = entities[0].Attributes.Contains("lorleza_storagename") ? entities[0].GetAttributeValue<string>("lorleza_storagename") : string.Empty;
                            config.Tracing.Trace(string.Format("Storage Name: {0}", storageName));

                        }
                    }
                    config.Tracing.Trace(string.Format("Sharepoint Site: {0}", sharepointSite));
                    config.Tracing.Trace(string.Format("user ID: {0}", userId));
                    config.Tracing.Trace(string.Format("Storage Name: {0}", storageName));
                    // This is reached on create or update without a connector type in Target or
                    // the pre-image, on a state change whose stored record has none, or for any
                    // other message name, since nothing sets the type then.
                    if (connectorType == null)
                    {
                        config.Tracing.Trace("No Connector Type entered");
                        throw new InvalidPluginExecutionException("kindly select connector type.");
                    }

                    // The type-specific tests run only if at least one active connector has the
                    // same type as the incoming one. For example, a new Dropbox connector passes
                    // when no active Dropbox connector exists, even if other types do.
                    if (connectorRecords.Entities.Where(s => s.GetAttributeValue<OptionSetValue>("lorleza_connectortype") != null && s.GetAttributeValue<OptionSetValue>("lorleza_connectortype").Value == connectorType.Value
                            && s.GetAttributeValue<OptionSetValue>("statecode").Value == 0).Count() > 0)
                    {
                        switch (connectorType.Value)
                        {
                            case (int)lorleza_Connector_lorleza_ConnectorType.SharePoint:
                                config.Tracing.Trace("Connector Type : SharePoint");
                                // A record counts as a clash when it is not the one being saved,
                                // has a SharePoint site, and that site's Id equals the incoming
                                // site's Id. With no incoming site nothing matches. The filter
                                // does not compare types, so any active record using that site
                                // counts.
                                if (connectorRecords.Entities.Where(s => s.GetAttributeValue<Guid>("lorleza_connectorid") != config.PluginContext.PrimaryEntityId && s.Attributes.Contains("lorleza_sharepointsite") ? sharepointSite != null && s.GetAttributeValue<EntityReference>("lorleza_sharepointsite").Id == sharepointSite.Id : false).Count() > 0)
                                {
                                    throw new InvalidPluginExecutionException(languageLabelCollection["errorexistsharepointsite"]);
                                }
                                break;
                            case (int)lorleza_Connector_lorleza_ConnectorType.DropBox:
                                config.Tracing.Trace("Connector Type : Dropbox");
                                // This uses plain string equality, so the match is case-sensitive.
                                // A record without lorleza_id yields null from GetAttributeValue,
                                // which never equals an empty incoming userId. This filter does
                                // not restrict the connector type either.
                                if (connectorRecords.Entities.Where(s => s.GetAttributeValue<string>("lorleza_id") == userId && s.GetAttributeValue<Guid>("lorleza_connectorid") != config.PluginContext.PrimaryEntityId).Count() > 0)
                                {
                                    throw new InvalidPluginExecutionException(languageLabelCollection["errorexistappid"]);
                                }
                                break;
                            case (int)lorleza_Connector_lorleza_ConnectorType.Azure:
                            // Azure and NoCode share the storage-name test, and it ignores type.
                            // So a new NoCode connector reusing an active Azure record's storage
                            // name is rejected once some active NoCode record exists to pass the
                            // gate above.
                            case (int)lorleza_Connector_lorleza_ConnectorType.NoCode:
                                config.Tracing.Trace("Connector Type : Azure");
                                if (connectorRecords.Entities.Where(s => s.GetAttributeValue<string>("lorleza_storagename") == storageName && s.GetAttributeValue<Guid>("lorleza_connectorid") != config.PluginContext.PrimaryEntityId).Count() > 0)
                                {
                                    throw new InvalidPluginExecutionException(languageLabelCollection["errorexiststoragename"]);
                                }
                                break;
                        }
                    }
                }

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This method gets the input parameter values
        /// </summary>
        /// <param name="connectorType">Connector type</param>
        /// <param name="sharepointSite">Sharepoint site</param>
        /// <param name="userId">User ID</param>
        /// <param name="storageName">Storage Name</param>
        /// <param name="connectorEntityRef">Connector record whose state is being changed</param>
        /// <param name="config">Context</param>
        private void GetInputParameterValue(ref OptionSetValue connectorType, ref EntityReference sharepointSite, ref string userId, ref string storageName, ref EntityReference connectorEntityRef, PluginConfig config)
        {
            string strLogText = "GetParameterValue : ";
            Entity entity = null;
            Entity preEntity = null;
            try
            {
                // Each message supplies its data differently. Create reads the Target entity,
                // update combines Target with the ConPreImage pre-image, and a state change only
                // names the record in EntityMoniker, so the record is read from the service.
                if (config.PluginContext.MessageName.ToLower() == "create")
                {
                    // An early return leaves the caller's values unchanged, which for the type
                    // means null.
                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        config.Tracing.Trace(string.Format("{0} No Target exists", strLogText));
                        return;
                    }
                    entity = (Entity)config.PluginContext.InputParameters["Target"];

                    // Columns absent from Target yield null or an empty string, so a Dropbox
                    // create without lorleza_id is compared using an empty user id.
                    connectorType = entity.Attributes.Contains("lorleza_connectortype") ? entity.GetAttributeValue<OptionSetValue>("lorleza_connectortype") : null;
                    sharepointSite = entity.Attributes.Contains("lorleza_sharepointsite") ? entity.GetAttributeValue<EntityReference>("lorleza_sharepointsite") : null;
                    userId = entity.Attributes.Contains("lorleza_id") ? entity.GetAttributeValue<string>("lorleza_id") : string.Empty;
                    storageName = entity.Attributes.Contains("lorleza_storagename") ? entity.GetAttributeValue<string>("lorleza_storagename") : string.Empty;
                }
                else if (config.PluginContext.MessageName.ToLower() == "update")
                {
                    // The step must be registered with a pre-image named ConPreImage, because an
                    // update's Target carries only the columns being changed. Without that image
                    // the method returns with no values.
                    if (!config.PluginContext.PreEntityImages.Contains("ConPreImage") || config.PluginContext.PreEntityImages["ConPreImage"] == null)
                    {
                        config.Tracing.Trace(string.Format("{0} No PreImage exists", strLogText));
                        return;
                    }

                    if (!config.PluginContext.InputParameters.Contains("Target") || !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        config.Tracing.Trace(string.Format("{0} No Target exists", strLogText));
                        return;
                    }
                    entity = (Entity)config.PluginContext.InputParameters["Target"];
                    preEntity = config.PluginContext.PreEntityImages["ConPreImage"];

                    // Each value prefers Target and falls back to the pre-image. For example, an
                    // update that changes only lorleza_storagename takes the new name from Target
                    // and the connector type from the pre-image.
                    connectorType = entity.Attributes.Contains("lorleza_connectortype") ? entity.GetAttributeValue<OptionSetValue>("lorleza_connectortype") : preEntity.Attributes.Contains("lorleza_connectortype") ? preEntity.GetAttributeValue<OptionSetValue>("lorleza_connectortype") : null;
                    sharepointSite = entity.Attributes.Contains("lorleza_sharepointsite") ? entity.GetAttributeValue<EntityReference>("lorleza_sharepointsite") : preEntity.Attributes.Contains("lorleza_sharepointsite") ? preEntity.GetAttributeValue<EntityReference>("lorleza_sharepointsite") : null;
                    userId = entity.Attributes.Contains("lorleza_id") ? entity.GetAttributeValue<string>("lorleza_id") : preEntity.Attributes.Contains("lorleza_id") ? preEntity.GetAttributeValue<string>("lorleza_id") : string.Empty;
                    storageName = entity.Attributes.Contains("lorleza_storagename") ? entity.GetAttributeValue<string>("lorleza_storagename") : preEntity.Attributes.Contains("lorleza_storagename") ? preEntity.GetAttributeValue<string>("lorleza_storagename") : string.Empty;

                }
                else if (config.PluginContext.MessageName.ToLower() == "setstatedynamicentity")
                {
                    if (!config.PluginContext.InputParameters.Contains("EntityMoniker") || !(config.PluginContext.InputParameters["EntityMoniker"] is EntityReference))
                    {
                        config.Tracing.Trace(string.Format("{0} No Entity refrence exists", strLogText));
                        return;
                    }
                    // This reference is also handed back to the caller, which looks the record up
                    // among the active connectors.
                    connectorEntityRef = (EntityReference)config.PluginContext.InputParameters["EntityMoniker"];
                    ColumnSet columns = new ColumnSet("lorleza_connectortype", "lorleza_sharepointsite", "lorleza_id", "lorleza_storagename");
                    // The state-change request carries no column values, so the four compared
                    // columns are read from the stored record.
                    Entity connectorEntity = config.Service.Retrieve(connectorEntityRef.LogicalName, connectorEntityRef.Id, columns);

                    // If no record with an Id comes back, the values stay at their null or empty
                    // defaults.
                    if (connectorEntity != null && connectorEntity.Id != Guid.Empty)
                    {
                        connectorType = connectorEntity.Attributes.Contains("lorleza_connectortype") ? connectorEntity.GetAttributeValue<OptionSetValue>("lorleza_connectortype") : null;
                        sharepointSite = connectorEntity.Attributes.Contains("lorleza_sharepointsite") ? connectorEntity.GetAttributeValue<EntityReference>("lorleza_sharepointsite") : null;
                        userId = connectorEntity.Attributes.Contains("lorleza_id") ? connectorEntity.GetAttributeValue<string>("lorleza_id") : string.Empty;
                        storageName = connectorEntity.Attributes.Contains("lorleza_storagename") ? connectorEntity.GetAttributeValue<string>("lorleza_storagename") : string.Empty;

                    }
                }


            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This method retrieves the connector records
        /// </summary>
        /// <param name="config">Context</param>
        /// <returns>EntityCollection</returns>
        private EntityCollection RetrieveConnectorRecords(PluginConfig config)
        {
            string strLogText = "RetrieveConnectorRecords : ";
            EntityCollection queryConnectorRecords = null;
            string strFetchXMLElement = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", strLogText));

                // Only active connectors (statecode 0) are returned, so inactive records never
                // count as duplicates. statecode is also selected because the caller reads it.
                strFetchXMLElement = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='lorleza_connector'>
                                <attribute name='lorleza_connectortype' />
                                <attribute name='statuscode' />
                                <attribute name='lorleza_connectorid' />
                                <attribute name='lorleza_sharepointsite' />
                                <attribute name= 'lorleza_id' />
                                <attribute name= 'lorleza_storagename' />
                                <attribute name='statecode' />
                                <filter type='and'>
                                <condition attribute = 'statecode' operator= 'eq' value = '0' />
                                </filter>
                                </entity>
                                </fetch>";

                config.Tracing.Trace(string.Format("Retrieve Connector entity records  Fetch XML {0}", strFetchXMLElement));
                // All matching connectors come back in one call, and the caller filters them in
                // memory rather than in the query.
                queryConnectorRecords = config.Service.RetrieveMultiple(new FetchExpression(strFetchXMLElement));
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", strLogText));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            // This line is reached only when the query succeeded, since any failure has already
            // thrown above.
            return queryConnectorRecords;
        }

    }
}
