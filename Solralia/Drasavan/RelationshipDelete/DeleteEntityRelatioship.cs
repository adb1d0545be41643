/*
 * Deletes a schema relationship when a record is deleted: on a Delete message it reads an entity
 * name from the record's pre-image and builds a relationship schema name from it. It then fetches
 * the relationship metadata of lorleza_checkinentity through RetrieveEntity and deletes any
 * many-to-one relationship whose schema name matches. Every exception raised inside Execute is
 * rethrown as an InvalidPluginExecutionException carrying functionName and the original message.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.ServiceModel;

namespace Solralia.Drasavan.RelationshipDelete
{
    public class DeleteEntityRelatioship : IPlugin
    {
        /// <summary>
        /// Prefix for the messages of the rethrown exceptions below.
        /// </summary>
        private readonly string functionName = "Execute: ";
        #region "Plugin main Class."

        public void Execute(IServiceProvider serviceProvider)
        {
            Entity entity = null;
            string schemaName = string.Empty;
            string relationShipName = string.Empty;
            RetrieveEntityResponse checkinRelationship = null;


            try
            {
                ITracingService tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                // ToUpper makes the match case-insensitive; any other message falls through and
                // the plugin does nothing.
                if (context.MessageName.ToUpper() == "DELETE")
                {
                    tracing.Trace("MessageName: " + context.MessageName);
                    // Needs a pre-image registered under the alias "EntityName"; without it the
                    // indexer throws, and the general catch below rewraps that exception.
                    entity = context.PreEntityImages["EntityName"];
                    // A deleted record without this attribute is skipped silently.
                    if (entity.Contains("lorleza_entityname"))
                    {
                        schemaName = entity.GetAttributeValue<string>("lorleza_entityname");
                        tracing.Trace("Entity Name: " + schemaName);


                        // For example, schemaName "abc" gives "lorleza_abc_lorleza_checkinentity".
                        relationShipName = "lorleza_" + schemaName + "_lorleza_checkinentity";
                        #region Retrieve Entity Metadata (1:N)

                        checkinRelationship = RetrieveEntity("lorleza_checkinentity", service);

                        tracing.Trace("checkinRelationship : " + checkinRelationship);

                        if (checkinRelationship != null)
                        {
                            tracing.Trace("checkin entity (n:1) all Relationships : ");
                            // ManyToOneRelationships are those where the check-in entity is the
                            // referencing side; the comparison below is exact and case-sensitive.
                            foreach (OneToManyRelationshipMetadata orm in checkinRelationship.EntityMetadata.ManyToOneRelationships)
                            {
                                tracing.Trace("checkinRelationship name : " + orm.SchemaName);
                                if (orm.SchemaName == relationShipName)
                                {
                                    tracing.Trace("checkinRelationship there: ");

                                    DeleteRelationshipRequest deleteRelationshipRequest = new DeleteRelationshipRequest
                                    {
                                        Name = relationShipName,
                                    };
                                    // This removes the relationship definition itself, running as
                                    // the user who triggered the plugin (context.UserId).
                                    service.Execute(deleteRelationshipRequest);
                                    tracing.Trace("checkinRelationship deleted: ");
                                }
                            }
                        }
                        #endregion
                    }

                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw new InvalidPluginExecutionException(functionName + ":" + ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(functionName + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Requests only relationship metadata; whatever the real cause, any failure becomes an
        /// exception saying the entity does not exist.
        /// </summary>
        private RetrieveEntityResponse RetrieveEntity(string entityName, IOrganizationService service)
        {
            RetrieveEntityRequest entityRetrievReq = null;
            RetrieveEntityResponse response = null;
            try
            {
                entityRetrievReq = new RetrieveEntityRequest();
                entityRetrievReq.EntityFilters = EntityFilters.Relationships;
                entityRetrievReq.LogicalName = entityName;
                response = (RetrieveEntityResponse)service.Execute(entityRetrievReq);
            }
            catch (Exception)
            {
                throw new InvalidPluginExecutionException("Entity with " + entityName + " name doesn't exist in CRM.");
            }
            return response;
        }
        #endregion
    }
}
