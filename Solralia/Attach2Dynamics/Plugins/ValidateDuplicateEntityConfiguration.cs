/*
 * Validates entity configuration records when they are created, updated or have their state set.
 * It stops the operation with a localized message when the record would duplicate another one.
 * Execute builds the plugin configuration and hands it to InitiateProcess, which traces the
 * context and calls the validation. The validation loads every configuration record that has a
 * connector, asks GetInputParameterValue for the incoming entity name, connector and folder path
 * schema, then checks the connector's status and compares the values against the other records in
 * memory. Every method rewraps its exceptions as InvalidPluginExecutionException, so a validation
 * message thrown deep inside reaches the platform with the same text.
 */
using Solralia.Attach2Dynamics.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.ServiceModel;
using System.Collections.Generic;
namespace Solralia.Attach2Dynamics.Plugins
{
    /// <summary>
    /// The platform calls Execute for each triggering message; the class has no fields, so all
    /// state is carried in the PluginConfig passed from method to method.
    /// </summary>
    public class ValidateDuplicateEntityConfiguration : IPlugin
    {
        /// <summary>
        /// Creates the PluginConfig from the service provider, which supplies the tracing, context
        /// and organization service used by every later step, then runs InitiateProcess.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Each method prefixes its trace entries with its own _functionName so the log shows
            // which method was entered or left.
            string _functionName = "Execute : ";
            PluginConfig config = null;
            try
            {
                #region Getting the base plugin configuration 

                config = new PluginConfig(serviceProvider);

                config.Tracing.Trace(string.Format("Inside {0}", _functionName));
                #endregion

                //Main Function process
                InitiateProcess(config);
            }
            catch (FaultException<OrganizationServiceFault> pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                // Rewraps the fault, preferring the inner exception's message when there is one,
                // so that text is what the platform shows instead of the wrapped fault.
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (InvalidPluginExecutionException pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                // A validation failure thrown further down arrives here already wrapped; since it
                // was built with only a message, its inner exception is null and the same text is
                // thrown again.
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (Exception _ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                // Any other exception also ends as InvalidPluginExecutionException, so the caller
                // sees a plugin error carrying the innermost available message rather than an
                // unhandled exception.
                throw new InvalidPluginExecutionException(_ex.InnerException != null && _ex.InnerException.Message != null ? _ex.InnerException.Message : _ex.Message);
            }
        }

        /// <summary>
        /// Traces the message name, primary record id, primary entity name and depth before running
        /// the validation, so the trace log shows which operation led to a failure.
        /// </summary>
        private void InitiateProcess(PluginConfig config)
        {
            string _functionName = "InitiateProcess : ";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", _functionName));
                // The message name is traced in lower case, the same form the later message
                // comparisons use.
                config.Tracing.Trace(string.Format("{0} Message Name : ", _functionName) + config.PluginContext.MessageName.ToLower());
                config.Tracing.Trace(string.Format("{0} Primary EntityId : ", _functionName) + config.PluginContext.PrimaryEntityId);
                config.Tracing.Trace(string.Format("{0} Primary Entity Name : ", _functionName) + config.PluginContext.PrimaryEntityName);
                config.Tracing.Trace(string.Format("{0} Depth : ", _functionName) + config.PluginContext.Depth);

                //Function to validate the duplicate entity Configuration
                ValidateDuplicationOfEntityConfiguration(config);

            }
            catch (FaultException<OrganizationServiceFault> pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (InvalidPluginExecutionException pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (Exception _ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(_ex.InnerException != null && _ex.InnerException.Message != null ? _ex.InnerException.Message : _ex.Message);
            }
        }

        /// <summary>
        /// Gathers the incoming values and runs three checks in order: the connector's status, then
        /// another state 0 record with the same connector and entity name, then another state 0
        /// record with the same folder path schema and entity name. The first check that matches
        /// throws a localized message and the rest are skipped. When no configuration record exists
        /// or no connector can be determined, the method returns without error.
        /// </summary>
        private void ValidateDuplicationOfEntityConfiguration(PluginConfig config)
        {
            string _functionName = "ValidateDuplicationOfEntityConfiguration : ";
            EntityCollection entityConfigurationColl = null;
            EntityCollection connectorColl = null;
            EntityReference connectorTarget = null;
            string entityNameTarget = "";
            string folderPathSchemaTarget = "";
            List<string> _assemblynames = null;
            Dictionary<string, string> _resourcekeyValues = null;
            try
            {
                #region Language Code
                _assemblynames = new List<string>() { "assemblyMessages" };
                // Loads the localized messages of the assemblyMessages group; the three warnings
                // below are looked up by key, so a missing key raises a KeyNotFoundException that
                // the general catch turns into a plugin error.
                _resourcekeyValues = Utility.RetrieveLanguageLabelCollection(_assemblynames, config, null, 0);
                #endregion
                // RetrieveEntityConfigurationRecords
                entityConfigurationColl = RetrieveEntityConfigurationRecords(config);
                config.Tracing.Trace("Count " + entityConfigurationColl.Entities.Count);
                // With no configuration records at all there is nothing to compare against, so the
                // method ends without checks.
                if (entityConfigurationColl != null && entityConfigurationColl.Entities.Count > 0)
                {
                    // Fills the three values from the Target and pre-image, or from the stored
                    // record for a state change; the ref values keep their initial empty string
                    // and null when that method returns early.
                    GetInputParameterValue(entityConfigurationColl, ref entityNameTarget, ref connectorTarget, ref folderPathSchemaTarget, config);

                    // A null connector means none came from the target, pre-image or stored
                    // record, or GetInputParameterValue returned early, for example for a state
                    // change on a record stored in state 0; every check below needs a connector,
                    // so validation ends here.
                    if(connectorTarget == null)
                    {
                        config.Tracing.Trace("No connector found");
                        return;
                    }

                    if (connectorTarget!=null)
                    {
                        // RetrieveConnectorRecords
                        connectorColl = RetrieveConnectorRecords(connectorTarget, config);

                        if (connectorColl != null && connectorColl.Entities.Count > 0)
                        {
                            // Any returned row means the connector has that status, which blocks
                            // the operation before the duplicate checks run.
                            throw new InvalidPluginExecutionException(_resourcekeyValues["authenticatewarnning"]);
                        }
                        // Counts other state 0 records with the same connector id and entity name,
                        // ignoring case; the record being saved is left out by comparing its id
                        // with PrimaryEntityId. The fetch returns only rows with a connector, so
                        // every row has one to compare. Example: saving 'Account' on connector C
                        // while another state 0 record holds 'account' on C gives a count of 1.
                        int _entityconfigCount = entityConfigurationColl.Entities.Where(s => s.GetAttributeValue<EntityReference>("lorleza_connector").Id == connectorTarget.Id && s.GetAttributeValue<string>("lorleza_entityname").ToLower() == entityNameTarget.ToLower()
                                && s.GetAttributeValue<Guid>("lorleza_entityconfigurationid") != config.PluginContext.PrimaryEntityId && s.GetAttributeValue<OptionSetValue>("statecode").Value == 0).Count();

                        // One other matching record is enough to reject the operation with the
                        // connector warning.
                        if (_entityconfigCount > 0)
                        {
                            throw new InvalidPluginExecutionException(_resourcekeyValues["connectorexistwarnning"]);
                        }

                        // Counts other state 0 records with the same folder path schema and entity
                        // name, ignoring case; rows lacking the folder path schema attribute are
                        // skipped by the Contains test, and the connector plays no part, so the
                        // same pair on a different connector still counts.
                        int _folderpathschemaCount = entityConfigurationColl.Entities.Where(s => s.Attributes.Contains("lorleza_folderpathschema") && s.GetAttributeValue<string>("lorleza_folderpathschema").ToLower() == folderPathSchemaTarget.ToLower()
                               && s.GetAttributeValue<string>("lorleza_entityname").ToLower() == entityNameTarget.ToLower() && s.GetAttributeValue<Guid>("lorleza_entityconfigurationid") != config.PluginContext.PrimaryEntityId && s.GetAttributeValue<OptionSetValue>("statecode").Value == 0).Count();

                        // A matching folder path schema and entity name on any other record
                        // rejects the operation with the entity warning.
                        if (_folderpathschemaCount > 0)
                        {
                            throw new InvalidPluginExecutionException(_resourcekeyValues["entityexistwarnning"]);
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (InvalidPluginExecutionException pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (Exception _ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(_ex.InnerException != null && _ex.InnerException.Message != null ? _ex.InnerException.Message : _ex.Message);
            }
        }

        /// <summary>
        /// Sets the entity name, connector and folder path schema to compare. For create and update
        /// they come from the Target, falling back to the pre-image for fields an update did not
        /// send. For a state change they come from the record fetched earlier. Values stay empty or
        /// null when the needed input is missing, and a null connector makes the caller skip
        /// validation.
        /// </summary>
        private void GetInputParameterValue(EntityCollection entityConfigurationColl, ref string entityNameTarget, ref EntityReference connectorTarget, ref string folderPathSchemaTarget, PluginConfig config)
        {

            string _functionName = "GetInputParameterValue : ";
            EntityReference connectorPreImage = null;
            string entityNamePreImage = "";
            string folderPathSchemaPreImage = "";
            EntityReference entityConfigurationReference = null;
            try
            {
                // Message names are compared in lower case so the casing the platform uses does
                // not matter.
                if ((config.PluginContext.MessageName.ToLower() == "create") || (config.PluginContext.MessageName.ToLower() == "update"))
                {
                    // Without an Entity in Target there is nothing to read, so the values stay at
                    // their initial empty string and null.
                    if (!config.PluginContext.InputParameters.Contains("Target") ||
                        !(config.PluginContext.InputParameters["Target"] is Entity))
                    {
                        config.Tracing.Trace(string.Format("{0} No Target exists", _functionName));
                        return;
                    }
                    // Obtain the target entity from the input parameters.
                    Entity entityTarget = (Entity)config.PluginContext.InputParameters["Target"];

                    // An update Target holds only the changed attributes, so a missing attribute
                    // yields an empty string or null here and is filled from the pre-image further
                    // down.
                    entityNameTarget = entityTarget.Attributes.Contains("lorleza_entityname") ? entityTarget.GetAttributeValue<string>("lorleza_entityname") : "";
                    connectorTarget = entityTarget.Attributes.Contains("lorleza_connector") ? entityTarget.GetAttributeValue<EntityReference>("lorleza_connector") : null;
                    folderPathSchemaTarget = entityTarget.Attributes.Contains("lorleza_folderpathschema") ? entityTarget.GetAttributeValue<string>("lorleza_folderpathschema") : "";

                    if (config.PluginContext.MessageName.ToLower() == "update")
                    {
                        // Returning here also skips the fallback below, so an update that does not
                        // change the connector leaves it null and the caller runs no checks.
                        if (!config.PluginContext.PreEntityImages.Contains("PreImage") || config.PluginContext.PreEntityImages["PreImage"] == null)
                        {
                            config.Tracing.Trace(string.Format("{0} No PreImage exists", _functionName));
                            return;
                        }

                        // The image registered as PreImage holds the stored values before the
                        // update; they are kept in locals and used only where the Target had no
                        // value.
                        Entity preEntity = config.PluginContext.PreEntityImages["PreImage"];

                        entityNamePreImage = preEntity.Attributes.Contains("lorleza_entityname") ? preEntity.GetAttributeValue<string>("lorleza_entityname") : "";
                        connectorPreImage = preEntity.Attributes.Contains("lorleza_connector") ? preEntity.GetAttributeValue<EntityReference>("lorleza_connector") : null;
                        folderPathSchemaPreImage = preEntity.Attributes.Contains("lorleza_folderpathschema") ? preEntity.GetAttributeValue<string>("lorleza_folderpathschema") : "";
                    }
                }
                else if (config.PluginContext.MessageName.ToLower() == "setstatedynamicentity")
                {
                    // A state change names the record through EntityMoniker rather than a Target
                    // entity, so only its id is available.
                    if (!config.PluginContext.InputParameters.Contains("EntityMoniker") ||
                        !(config.PluginContext.InputParameters["EntityMoniker"] is EntityReference))
                    {
                        config.Tracing.Trace(string.Format("{0} No Entity refrence exists", _functionName));
                        return;
                    }

                    entityConfigurationReference = (EntityReference)config.PluginContext.InputParameters["EntityMoniker"];
                    // The record's values come from the collection fetched earlier instead of a
                    // new query; a record without a connector is not in that collection, so
                    // nothing is set for it.
                    var filteredColl = entityConfigurationColl.Entities.Where(s => s.GetAttributeValue<Guid>("lorleza_entityconfigurationid") == entityConfigurationReference.Id).ToList();
                    if (filteredColl != null && filteredColl.Count() > 0)
                    {
                        // The fetched row holds the state as it was before this change.
                        OptionSetValue _entityConfigurationState = filteredColl[0].Attributes.Contains("statecode") ? filteredColl[0].GetAttributeValue<OptionSetValue>("statecode") : null;

                        // A stored state of 0 returns with the values unset, so the caller finds
                        // no connector and runs no checks; an absent statecode counts as non-zero,
                        // so the checks still run then.
                        if (_entityConfigurationState != null && _entityConfigurationState.Value == 0)
                        {
                            return;
                        }

                        // For a state change every compared value comes from the stored record,
                        // since the request carries no attribute values.
                        entityNameTarget = filteredColl[0].Attributes.Contains("lorleza_entityname") ? filteredColl[0].GetAttributeValue<string>("lorleza_entityname") : "";
                        connectorTarget = filteredColl[0].Attributes.Contains("lorleza_connector") ? filteredColl[0].GetAttributeValue<EntityReference>("lorleza_connector") : null;
                        folderPathSchemaTarget = filteredColl[0].Attributes.Contains("lorleza_folderpathschema") ? filteredColl[0].GetAttributeValue<string>("lorleza_folderpathschema") : "";
                    }
                }

                // On create and on a state change the pre-image values are still their initial
                // empty string or null, so this fallback changes nothing for them.
                if (string.IsNullOrEmpty(entityNameTarget)) //if entity name not received in target then take it in preimage.
                {
                    entityNameTarget = entityNamePreImage;
                    config.Tracing.Trace(string.Format("Entity name : {0}", entityNameTarget));
                }
                // For example, an update that changes only the folder path schema gets its entity
                // name and connector from the pre-image, so both duplicate checks still have
                // values to compare.
                if (connectorTarget == null)
                {
                    connectorTarget = connectorPreImage;
                    config.Tracing.Trace(string.Format("Connector Name : {0}", connectorTarget != null ? connectorTarget.Name : ""));
                }
                // The folder path schema falls back the same way, so an update that leaves it
                // unchanged still compares against the stored value.
                if (string.IsNullOrEmpty(folderPathSchemaTarget)) //if folder path schema not received in target then take it in preimage.
                {
                    folderPathSchemaTarget = folderPathSchemaPreImage;
                    config.Tracing.Trace(string.Format("folder Path Schema Target: {0}", folderPathSchemaTarget));
                }

            }
            catch (FaultException<OrganizationServiceFault> pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (InvalidPluginExecutionException pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (Exception _ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(_ex.InnerException != null && _ex.InnerException.Message != null ? _ex.InnerException.Message : _ex.Message);
            }
        }

        /// <summary>
        /// Fetches every configuration record that has a connector, in any state, with just the
        /// fields the comparisons read; filtering by state and leaving out the current record
        /// happen later in memory.
        /// </summary>
        private EntityCollection RetrieveEntityConfigurationRecords(PluginConfig config)
        {
            string _functionName = "RetrieveEntityConfigurationRecords : ";
            EntityCollection entityConfigurationColl = null;
            string _fetchEntityConfiguration = "";

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", _functionName));
                #region FetchXML
                _fetchEntityConfiguration = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                <entity name='lorleza_entityconfiguration'>
                                <attribute name='lorleza_entityconfigurationid' />
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_folderpathschema' />
                                <attribute name='lorleza_connector' />  
                                <attribute name='statecode' />
                                <filter type='and'>
                                    <condition attribute='lorleza_connector' operator='not-null' />
                                </filter>
                                </entity>
                                </fetch>";

                config.Tracing.Trace(string.Format("RetrieveEntityConfiguration Fetch XML{0}", _fetchEntityConfiguration));
                #endregion
                //Function to retrieve records
                entityConfigurationColl = config.Service.RetrieveMultiple(new FetchExpression(_fetchEntityConfiguration));
            }
            catch (FaultException<OrganizationServiceFault> pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (InvalidPluginExecutionException pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (Exception _ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(_ex.InnerException != null && _ex.InnerException.Message != null ? _ex.InnerException.Message : _ex.Message);
            }
            // Reached only when the query succeeded, because every catch above throws.
            return entityConfigurationColl;
        }

        /// <summary>
        /// Returns the given connector only when it is in state 0 with the status code in the
        /// filter; an empty collection means the connector fails that test, which the caller treats
        /// as allowed.
        /// </summary>
        private EntityCollection RetrieveConnectorRecords(EntityReference connector, PluginConfig config)
        {
            string _functionName = "RetrieveConnectorRecords : ";
            EntityCollection connectorColl = null;
            string _fetchConnector = "";

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", _functionName));
                #region FetchXML
                // The connector id is inserted with string.Format as the Guid's default hyphenated
                // text; only statuscode is requested because the caller checks just whether any
                // row came back.
                _fetchConnector = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_connector'>
                                <attribute name='statuscode' />
                                <filter type='and'>
                                  <condition attribute='lorleza_connectorid' operator='eq'  value='{0}' />
                                  <condition attribute='statecode' operator='eq' value='0' />
                                  <condition attribute='statuscode' operator='eq' value='966620001' />
                                </filter>
                              </entity>
                            </fetch>", connector.Id);

                config.Tracing.Trace(string.Format("Retrieve Connector entity records  Fetch XML {0}", _fetchConnector));
                #endregion
                //Function to retrieve records
                connectorColl = config.Service.RetrieveMultiple(new FetchExpression(_fetchConnector));
            }
            catch (FaultException<OrganizationServiceFault> pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (InvalidPluginExecutionException pluginError)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(pluginError.InnerException != null && pluginError.InnerException.Message != null ? pluginError.InnerException.Message : pluginError.Message);
            }
            catch (Exception _ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", _functionName));
                throw new InvalidPluginExecutionException(_ex.InnerException != null && _ex.InnerException.Message != null ? _ex.InnerException.Message : _ex.Message);

            }
            // The caller tests this for both null and an empty collection before deciding.
            return connectorColl;
        }
    }
}
