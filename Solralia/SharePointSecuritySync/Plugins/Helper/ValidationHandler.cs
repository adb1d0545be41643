/*
 * Plug-in helper that, when a record carrying lorleza_entityname is created or deleted, registers
 * or unregisters a step for the Update message on the entity that field names.
 * ExecutePluginStepLogic reads the record from Target or the PreImage, then asks
 * GetEntitySchemaNameIfExists whether that entity has an ownership type other than
 * OrganizationOwned or None; only then does StepRegistration run. On create it calls
 * RegisterUnregisterPluginStep.RegisterStep; on delete it queries
 * RetrieveEntityConfigurationRecord and unregisters only when no record for that entity name is
 * found. Every method rewraps failures as InvalidPluginExecutionException prefixed with its own
 * name.
 */
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Security;
using System.ServiceModel;

namespace Solralia.SharePointSecuritySync.Plugins.Helper
{
    /// <summary>
    /// No access modifier, so the class is internal to its assembly; it keeps no fields, so each
    /// call works only from its arguments.
    /// </summary>
    class ValidationHandler
    {
        /// <summary>
        /// stage is only traced here and handed through to RegisterStep; the entity to act on comes
        /// from the record's lorleza_entityname, not from the context's primary entity.
        /// </summary>
        public void ExecutePluginStepLogic(int stage, IPluginExecutionContext lorleza_context, IOrganizationService lorleza_service, ITracingService lorleza_tracing)
        {
            string strClassName = "ExecutePluginStepLogic ";
            Entity entTarget = null;
            Entity preImageEntity = null;
            // Lower-cased so the comparisons below match "create" and "delete" whatever casing the
            // message name arrives in.
            string triggeredMessage = lorleza_context.MessageName.ToLower();
            string execEntityName = "";
            string executionStage = "";
            // Message names to register; with one entry the loop body runs once and passes
            // "Update" as messageName.
            string[] privileges = {"Update" };
            try
            {

                lorleza_tracing.Trace("stage: " + stage);
                // Getting pre-image for delete message
                lorleza_tracing.Trace("Getting pre-image for delete message");
                // Null when there are no pre-images or none is registered under the alias
                // PreImage.
                preImageEntity = (lorleza_context.PreEntityImages != null && lorleza_context.PreEntityImages.Contains("PreImage")) ? lorleza_context.PreEntityImages["PreImage"] as Entity : null;

                // Target is not always an Entity; on delete it is an EntityReference, so the
                // pre-image supplies the attributes instead.
                if (lorleza_context.InputParameters != null && lorleza_context.InputParameters.Contains("Target") && lorleza_context.InputParameters["Target"] is Entity)
                {
                    entTarget = (Entity)lorleza_context.InputParameters["Target"];
                    lorleza_tracing.Trace("Found target entity");
                }
                else if (preImageEntity != null)
                {
                    entTarget = preImageEntity;
                    lorleza_tracing.Trace("Found preimage entity");
                }

                executionStage = lorleza_context.PrimaryEntityName;

                EntityReference owningUser = new EntityReference("systemuser", lorleza_context.UserId);

                // If neither Target nor the pre-image gave an Entity, entTarget is null here and
                // this access throws; the general catch rewraps it as
                // InvalidPluginExecutionException.
                if (entTarget.Attributes.Contains("lorleza_entityname"))
                {
                    execEntityName = entTarget.Attributes["lorleza_entityname"].ToString();
                    lorleza_tracing.Trace("Found lorleza_entityname");
                }
                else
                {
                    // Thrown inside the try, so catch (Exception) wraps it again, giving
                    // "ExecutePluginStepLogic :>> Exception:>> ExecutePluginStepLogic  Entityname
                    // is missing!!".
                    throw new InvalidPluginExecutionException(strClassName + " Entityname is missing!!");
                }

                for (int i = 0; i < privileges.Length; i++)
                {
                    string entitySchemaName = "";
                    // Empty means the entity is organization-owned or has no ownership type, and
                    // nothing is registered; a failed lookup throws rather than returning empty.
                    entitySchemaName = GetEntitySchemaNameIfExists(execEntityName, lorleza_tracing, lorleza_service);

                    if (!string.IsNullOrEmpty(entitySchemaName))
                    {
                        // && binds tighter than ||, so this reads (name set && privilege set &&
                        // create) || delete: a delete passes without the two emptiness checks, and
                        // any other message, such as update, takes the else branch.
                        if (execEntityName != "" && privileges[i] != "" && triggeredMessage == "create" || triggeredMessage == "delete")
                        {
                            lorleza_tracing.Trace($"Entity Name: {execEntityName} Schema Name: {entitySchemaName} Triggered Message: {triggeredMessage} Message Name: {privileges[i]}");
                            // Passes the Update message name, the entity's logical name and the
                            // calling user on to the create or delete branch.
                            StepRegistration(stage, triggeredMessage, privileges[i], execEntityName, entitySchemaName, owningUser, lorleza_service, lorleza_tracing, lorleza_context);
                        }
                        else
                        {
                            // Leaves the whole method, not just this iteration; with a single
                            // privilege entry the effect is the same.
                            return;
                        }
                    }

                }
            }
            catch (SaveChangesException e)
            {
                // The specific handlers must precede catch (Exception) to compile; each rethrow
                // adds this method's prefix, so errors already rewrapped by StepRegistration come
                // out prefixed twice.
                throw new InvalidPluginExecutionException(strClassName + ":>> SaveChangesException:>> " + e.Message);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // Uses the fault detail's Message rather than the exception's own text.
                throw new InvalidPluginExecutionException(strClassName + ":>> FaultException:>> " + e.Detail.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> Exception:>> " + e.Message);
            }
        }

        /// <summary>
        /// Returns every lorleza_entityconfiguration record whose lorleza_entityname equals the
        /// given name, newest createdon first; an empty collection means none exist.
        /// </summary>
        private EntityCollection RetrieveEntityConfigurationRecord(string entityname, IOrganizationService service, ITracingService tracing, IPluginExecutionContext lorleza_context)
        {
            string strClassName = "RetrieveEntityConfigurationRecord : ";
            EntityCollection Entity = null;
            string fetchXml = "";
            Guid EntityConfigurationId = Guid.Empty;
            try
            {
                // SecurityElement.Escape turns XML-special characters into entities, for example
                // a'b becomes a&apos;b, so the name stays inside the value attribute and the
                // FetchXML still parses.
                fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_entityconfiguration'>
                                <attribute name='createdon' />
                                <attribute name='lorleza_folderpathschema' />
                                <attribute name='lorleza_folderpath' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_automoveattachments' />
                                <attribute name='lorleza_entityconfigurationid' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                  <condition attribute='lorleza_entityname' operator='eq' value='{0}' />
                                </filter>
                              </entity>
                            </fetch>", SecurityElement.Escape(entityname));
                // RetrieveMultiple returns a collection even when nothing matches; the caller
                // tests Entities.Count.
                Entity = service.RetrieveMultiple(new FetchExpression(fetchXml));
            }
            catch (SaveChangesException e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> SaveChangesException:>> " + e.Message);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> FaultException:>> " + e.Detail.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> Exception:>> " + e.Message);
            }
            // Reached only when the query succeeded, since every catch rethrows.
            return Entity;
        }


        /// <summary>
        /// Dispatches on the lower-cased message name; any other value matches no case and does
        /// nothing.
        /// </summary>
        protected void StepRegistration(int stage, string triggeredMessage, string messageName, string entityName, string entitySchemaName, EntityReference owningUser, IOrganizationService service, ITracingService tracing, IPluginExecutionContext lorleza_context)
        {
            string strClassName = "StepRegistration ";
            try
            {
                switch (triggeredMessage)
                {
                    case "create":
                        tracing.Trace("Executing RegisterStep");
                        // Only registration receives stage and the plug-in context; the unregister
                        // call takes neither.
                        RegisterUnregisterPluginStep.RegisterStep(stage, ref service, ref tracing, entityName, entitySchemaName, messageName, owningUser, lorleza_context);
                        break;

                    case "delete":
                        tracing.Trace("Executing Un-RegisterStep");
                        // Unregisters only when the query finds no record for this entity name;
                        // with one or more left, the step stays registered.
                        EntityCollection entCol = RetrieveEntityConfigurationRecord(entityName, service, tracing, lorleza_context);
                        if (entCol.Entities.Count == 0)
                        {
                            RegisterUnregisterPluginStep.UnRegisterStep(ref service, ref tracing, entityName, entitySchemaName, messageName, owningUser);
                        }
                        break;
                }
            }
            catch (SaveChangesException e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> SaveChangesException:>> " + e.Message);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> FaultException:>> " + e.Detail.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> Exception:>> " + e.Message);
            }
        }

        /// <summary>
        /// Requests all metadata (EntityFilters.All) and returns SchemaName, whose casing can
        /// differ from the logical name; null metadata is reported as an invalid schema name.
        /// </summary>
        protected string RetrieveEntityMetadata(string entityName, IOrganizationService lorleza_service)
        {
            string strClassName = "RetrieveEntityMetadata ";
            string entitySchemaName = string.Empty;
            try
            {
                RetrieveEntityRequest re = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.All,
                    LogicalName = entityName
                };

                RetrieveEntityResponse rep = (RetrieveEntityResponse)lorleza_service.Execute(re);
                EntityMetadata metadata = rep.EntityMetadata;
                if (metadata != null)
                {
                    entitySchemaName = metadata.SchemaName;
                }
                else
                {
                    // Thrown inside the try, so it leaves wrapped by the general catch with a
                    // second prefix.
                    throw new InvalidPluginExecutionException(strClassName + " Please enter a valid entity schema name!!");
                }
            }
            catch (SaveChangesException e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> SaveChangesException:>> " + e.Message);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> FaultException:>> " + e.Detail.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(strClassName + ":>> Exception:>> " + e.Message);
            }
            return entitySchemaName;
        }

        /// <summary>
        /// Returns the entity's LogicalName, not its SchemaName, when it exists and its ownership
        /// type is neither OrganizationOwned nor None, else an empty string. Entity-level metadata
        /// alone (EntityFilters.Entity) is enough to read OwnershipType.
        /// </summary>
        protected string GetEntitySchemaNameIfExists(string entityName, ITracingService lorleza_Tracing, IOrganizationService lorleza_CrmWebService)
        {
            string strClassName = "GetEntitySchemaNameIfExists : ";
            string entitySchemaName = string.Empty;
            try
            {
                lorleza_Tracing.Trace("Requesting");
                RetrieveEntityRequest re = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = entityName
                };

                RetrieveEntityResponse rep = (RetrieveEntityResponse)lorleza_CrmWebService.Execute(re);
                EntityMetadata entity = rep.EntityMetadata;
                if (entity != null)
                {
                    // Example: a UserOwned entity passes and its logical name is returned; an
                    // OrganizationOwned one leaves the result "" and ExecutePluginStepLogic skips
                    // it.
                    if (entity.OwnershipType != OwnershipTypes.OrganizationOwned && entity.OwnershipType != OwnershipTypes.None)
                    {
                        entitySchemaName = entity.LogicalName;
                        lorleza_Tracing.Trace("Found entity metadata");
                    }
                }
            }
            catch (SaveChangesException e)
            {
                // This handler adds only the method name, without the type label the other methods
                // use.
                throw new InvalidPluginExecutionException(strClassName + e.Message);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                string err = "";
                // Only an exact, case-sensitive match on "Could not find entity" becomes the
                // readable hint; any other message passes through, and the same mapping repeats
                // for discovery faults and general exceptions.
                if (e.Detail.Message == "Could not find entity")
                {
                    err = "Please enter a valid entity schema name.";
                }
                else
                {
                    err = e.Detail.Message;
                }
                throw new InvalidPluginExecutionException(strClassName + err);
            }
            catch (FaultException<DiscoveryServiceFault> e)
            {
                string err = "";
                if (e.Detail.Message == "Could not find entity")
                {
                    err = "Please enter a valid entity schema name.";
                }
                else
                {
                    err = e.Detail.Message;
                }
                throw new InvalidPluginExecutionException(strClassName + err);
            }
            catch (Exception e)
            {
                string err = "";
                if (e.Message == "Could not find entity")
                {
                    err = "Please enter a valid entity schema name.";
                }
                else
                {
                    err = e.Message;
                }
                throw new InvalidPluginExecutionException(strClassName + err);
            }
            // Empty unless the ownership check above set it.
            return entitySchemaName;
        }
    }
}
