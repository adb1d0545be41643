/*
 * Fills in a record's lorleza_primaryname field with the primary name attribute of another table,
 * where that table's logical name is read from the record's own lorleza_entityname field. Execute
 * builds a PluginConfig from the service provider, checks the licence, and hands off to
 * InitiateProcess. InitiateProcess stops when there is no primary record id and otherwise calls
 * UpdateEntityPrimaryName. UpdateEntityPrimaryName calls RetrievEntityMetadata to look up the
 * table's metadata through the organization service, then writes the result onto the in-memory
 * Target. Each method catches faults, traces an exit line and rethrows a fresh
 * InvalidPluginExecutionException.
 */
using Solralia.Attach2Dynamics.Plugins.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.ServiceModel;

namespace Solralia.Attach2Dynamics.Plugins
{
    /// <summary>
    /// Plugin development guide: http://docs.microsoft.com/en-us/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: http://docs.microsoft.com/en-us/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class SetEntityPrimaryName : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Used as the prefix in this method's trace messages, so the trace log shows which
            // method entered or exited.
            var traceMethodName = "Execute : ";

            // Declared before the try so that the catch blocks can use config.Tracing.
            PluginConfig config = null;
            try
            {
                //----Setting up Service
                config = new PluginConfig(serviceProvider);
                ////Check if API is licensed
                Utility.ValidateLicense(config);

                config.Tracing.Trace(string.Format("Inside {0}", traceMethodName));
                // Reached only after ValidateLicense has returned without throwing.
                InitiateProcess(config);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                // The new exception carries the inner exception's message when there is one,
                // otherwise the fault's own message. For example, a fault with no inner exception
                // surfaces with its own text unchanged.
                throw new InvalidPluginExecutionException(ex.InnerException != null &&
                                                          ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                // A plugin exception is rewrapped here too. Exceptions raised by the nested
                // methods are created without an inner exception, so each level passes the same
                // message upward unchanged. A failure in RetrievEntityMetadata is rewrapped three
                // times but reaches the caller with its original text.
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
            catch (Exception e)
            {
                // Catches everything else, such as a null reference inside the helpers, and turns
                // it into a plugin exception so the platform shows the message to the caller.
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
        }

        /// <summary>
        /// Initiate the Plugin process
        /// </summary>
        /// <param name="config"></param>
        private void InitiateProcess(PluginConfig config)
        {
            var traceMethodName = "InitiateProcess : ";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", traceMethodName));

                // ToLower affects only the traced text; the message name is not otherwise checked,
                // so the logic below runs for any message.
                config.Tracing.Trace(string.Format("{0} Message Name : ", traceMethodName) + config.PluginContext.MessageName.ToLower());
                config.Tracing.Trace(string.Format("{0} Primary EntityId : ", traceMethodName) + config.PluginContext.PrimaryEntityId);
                config.Tracing.Trace(string.Format("{0} Primary Entity Name : ", traceMethodName) + config.PluginContext.PrimaryEntityName);
                config.Tracing.Trace(string.Format("{0} Depth : ", traceMethodName) + config.PluginContext.Depth);

                // An empty id ends the run quietly: no error is raised and the Target is left
                // unchanged.
                if (config.PluginContext.PrimaryEntityId == Guid.Empty)
                {
                    config.Tracing.Trace("No Record Exists");
                    return;
                }

                //Update Primary attribute name of entity
                UpdateEntityPrimaryName(config);

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null &&
                                                          ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
            catch (Exception e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
        }

        /// <summary>
        /// This method is used to update the Primary attribute name of entity
        /// </summary>
        /// <param name="config"></param>
        private void UpdateEntityPrimaryName(PluginConfig config)
        {
            var traceMethodName = "UpdateEntityPrimaryName : ";
            var entityName = "";
            EntityMetadata entityMetaData = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", traceMethodName));

                //Get the current Entity
                if (!config.PluginContext.InputParameters.Contains("Target") ||
                    !(config.PluginContext.InputParameters["Target"] is Entity))
                {
                    config.Tracing.Trace(string.Format("{0} No Target exists", traceMethodName));
                    return;
                }
                // This cast cannot fail, because the check above has already confirmed that Target
                // exists and is an Entity.
                var target = ((Entity)config.PluginContext.InputParameters["Target"]);
                // A missing attribute gives "" and a present attribute with a null value gives
                // null. The IsNullOrEmpty test below treats both the same and skips the lookup.
                entityName = target.Attributes.Contains("lorleza_entityname")
                                 ? target.GetAttributeValue<string>("lorleza_entityname")
                                 : "";
                if (!string.IsNullOrEmpty(entityName))
                {
                    config.Tracing.Trace(string.Format("Entity name : {0}", entityName));
                    // The raw field value is passed as given; RetrievEntityMetadata lowercases it,
                    // so "Account" is looked up as "account". A name that matches no table makes
                    // the service call fault, which fails the whole operation with that fault's
                    // message.
                    entityMetaData = RetrievEntityMetadata(entityName, config);
                    if (entityMetaData != null)
                    {
                        config.Tracing.Trace(string.Format("Entity Metadata Primary name : {0}", entityMetaData.PrimaryNameAttribute));
                        // Stores the logical name of the looked-up table's primary name column,
                        // not a record value; for the standard account table this is "name". The
                        // value is set only on the in-memory Target, with no Update call, so it
                        // reaches the stored record only when the platform saves this Target after
                        // the plugin returns.
                        target.Attributes["lorleza_primaryname"] = entityMetaData.PrimaryNameAttribute;
                    }
                }







            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null &&
                                                          ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
            catch (Exception e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
        }

        /// <summary>
        /// This method is used to get the sub string of string between two characters
        /// </summary>
        /// <param name="completeEntityName"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private string GetLogicalName(string completeEntityName, PluginConfig config)
        {
            // Extracts the text inside parentheses from a label shaped like "Display Name
            // (logicalname)".
            var traceMethodName = "GetLogicalName : ";
            var logicalName = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", traceMethodName));

                // For example, "Account (account)" splits into ["Account ", "account)"]. Removing
                // ")" from the second piece gives "account".
                var arrEntitiesName = completeEntityName.Split('(');
                config.Tracing.Trace(string.Format("split entity name length : {0}", arrEntitiesName.Length));
                // Input with no "(" yields a single piece, and the method returns "". When there
                // are several "(", only the second piece is used, so "A (b) (c)" gives "b " with
                // its trailing space kept, because nothing is trimmed.
                if (arrEntitiesName.Length > 1)
                {
                    logicalName = arrEntitiesName[1].Replace(")","");

                    config.Tracing.Trace(string.Format("logical name : {0}", logicalName));


                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null &&
                                                          ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
            catch (Exception e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
            // Returns "" unless a "(" was found; a null input throws inside the try and surfaces
            // as a plugin exception.
            return logicalName;
        }

        /// <summary>
        /// This method is used to retrive the entity metedata request
        /// </summary>
        /// <param name="logicalName"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private EntityMetadata RetrievEntityMetadata(string logicalName, PluginConfig config)
        {
            var traceMethodName = "RetrievEntityMetadata : ";
            EntityMetadata entityMetadata = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", traceMethodName));

                // RetrieveAsIfPublished set to false limits the result to published metadata, so
                // unpublished customisations are not seen. The Attributes filter adds column
                // definitions to the response, while PrimaryNameAttribute itself is part of the
                // table-level metadata.
                RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest
                {
                    RetrieveAsIfPublished = false,
                    LogicalName = logicalName.ToLower(),
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes
                };
                // If the response is not a RetrieveEntityResponse, the as cast yields null and the
                // next line throws. The general catch below converts that into a plugin exception.
                RetrieveEntityResponse retrieveEntityResponse = config.Service.Execute(
                  retrieveEntityRequest) as RetrieveEntityResponse;
                entityMetadata = retrieveEntityResponse.EntityMetadata;

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(ex.InnerException != null &&
                                                          ex.InnerException.Message != null
                    ? ex.InnerException.Message
                    : ex.Message);
            }
            catch (InvalidPluginExecutionException e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
            catch (Exception e)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", traceMethodName));

                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null
                    ? e.InnerException.Message
                    : e.Message);
            }
            // The returned metadata is null only if the response itself carried no EntityMetadata;
            // any service failure ends in an exception instead of a null return.
            return entityMetadata;
        }



    }
}
