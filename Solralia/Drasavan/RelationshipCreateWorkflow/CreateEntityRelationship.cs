/*
 * Creates, from a workflow step, a one-to-many relationship and its lookup column that link a
 * fixed related table to the table whose logical name the step receives. Execute reads the input
 * and hands it to CreateDynamicRelationship. That method has LookupRelationship build the lookup
 * and relationship metadata, then sends both in one CreateOneToManyRequest through the
 * organization service that WorkflowConfig supplies. Every method turns any failure into an
 * InvalidWorkflowException whose message is prefixed with the method's name, so an error from the
 * innermost call carries each caller's prefix in turn.
 */
using Solralia.Drasavan.RelationshipCreateWorkflow.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;


using System;

using System.Activities;
using System.ServiceModel;

namespace Solralia.Drasavan.RelationshipCreateWorkflow
{
    /// <summary>
    /// This is custom workflow which will take Entity Logical name to create relationship between new Entity and Entity Logial name
    /// </summary>
    public class CreateEntityRelationship : CodeActivity
    {
        #region Input Parameters

        /// <summary>
        /// Logical name of the table the new lookup will point to; it becomes the referenced (one)
        /// side of the relationship and part of both generated schema names.
        /// </summary>
        [RequiredArgument]
        [Input("Entity Logical Name")]
        public InArgument<string> ENTITYLOGICALNAME { get; set; }

        #endregion
        /// <summary>
        /// Runs the whole step: one relationship is created per run when a name is given.
        /// </summary>
        protected override void Execute(CodeActivityContext context)
        {
            string _CustomActivity_FunctionName = "Execute: ";
            WorkflowConfig pWorkFlowConfig = null;

            string targetEntityName = string.Empty;
            string displayName = "";
            string schemaName = string.Empty;
            string relatedEntity = string.Empty;
            string primaryEntity = string.Empty;
            string _ENTITYLOGICALNAME = "";
            Tuple<LookupAttributeMetadata, OneToManyRelationshipMetadata> lookupCreate = null;
            string relationshipName = string.Empty;
            string getLookupName = string.Empty;
            string getRelationshipName = string.Empty;

            try
            {
                pWorkFlowConfig = new WorkflowConfig(context);
                pWorkFlowConfig.Tracing.Trace(_CustomActivity_FunctionName);


                _ENTITYLOGICALNAME = ENTITYLOGICALNAME.Get(context);
                displayName = _ENTITYLOGICALNAME = _ENTITYLOGICALNAME;
                targetEntityName = _ENTITYLOGICALNAME;
                pWorkFlowConfig.Tracing.Trace("schemaName: " + _ENTITYLOGICALNAME);
                // A null or empty name skips creation entirely, so the step ends normally after
                // tracing and changes no metadata.
                if (!string.IsNullOrEmpty(_ENTITYLOGICALNAME))
                {
                    pWorkFlowConfig.Tracing.Trace("schemaName: " + _ENTITYLOGICALNAME);
                    // The fixed table from RelatedEntity is the referencing table, and its name
                    // also goes into the relationship's schema name; the input table is the
                    // lookup's target.
                    relatedEntity = primaryEntity = RelatedEntity.checkin;
                    lookupCreate = CreateDynamicRelationship(pWorkFlowConfig, displayName: displayName, schemaName: _ENTITYLOGICALNAME, relatedEntity: relatedEntity, entitySchemaName: primaryEntity, primaryEntity: _ENTITYLOGICALNAME);
                    // The returned tuple holds the metadata that was sent, so with input account
                    // this reads lorleza_account_lorleza_checkinentity.
                    getRelationshipName = lookupCreate.Item2.SchemaName;
                }
                pWorkFlowConfig.Tracing.Trace("execute end: ");

            }
            catch (FaultException<OrganizationServiceFault> Ex)
            {
                // All three handlers wrap alike, so a message msg raised in LookupRelationship
                // reaches the caller as "Execute: :CreateDynamicRelationship:LookupRelationship:
                // :msg".
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
            catch (InvalidWorkflowException Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
            catch (Exception Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }

        }
        /// <summary>
        /// Lower-cases schemaName and entitySchemaName before building the metadata, while
        /// relatedEntity and primaryEntity pass through unchanged, then creates the lookup and the
        /// relationship together in a single request.
        /// </summary>
        private Tuple<LookupAttributeMetadata, OneToManyRelationshipMetadata> CreateDynamicRelationship(WorkflowConfig config, string displayName, string schemaName, string relatedEntity, string entitySchemaName, string primaryEntity)
        {
            string _CustomActivity_FunctionName = "CreateDynamicRelationship";
            Tuple<LookupAttributeMetadata, OneToManyRelationshipMetadata> lookupCreate = null;
            try
            {
                //Make sure that metadata values are all lower case

                //Configure the Lookup field with data we've gathered
                lookupCreate = LookupRelationship(displayName, schemaName.ToLower(), relatedEntity, entitySchemaName.ToLower(), primaryEntity, config);
                config.Tracing.Trace("relationship object created: ");
                CreateOneToManyRequest otmRequest = new CreateOneToManyRequest
                {
                    Lookup = lookupCreate.Item1,
                    OneToManyRelationship = lookupCreate.Item2
                };
                // The platform creates the lookup column on the referencing table and the
                // relationship in this one call; the method returns the metadata it sent rather
                // than anything from the response.
                CreateOneToManyResponse response = (CreateOneToManyResponse)config.Service.Execute(otmRequest);
                config.Tracing.Trace("relationship created: ");

                return lookupCreate;

            }
            catch (FaultException<OrganizationServiceFault> Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
            catch (InvalidWorkflowException Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
            catch (Exception Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
        }
        /// <summary>
        /// Only builds the two metadata objects and makes no service call. With input account, the
        /// lookup schema name becomes lorleza_accountid and the relationship schema name becomes
        /// lorleza_account_lorleza_checkinentity.
        /// </summary>
        private Tuple<LookupAttributeMetadata, OneToManyRelationshipMetadata> LookupRelationship(string displayName, string schemaName, string entityLogicalName, string targetSchemaName, string targetEntityLogicalName, WorkflowConfig config)
        {
            // Language code given to the display-name label of the lookup.
            int languageCode = 1033;
            // Prepended with an underscore to both generated schema names.
            string publisherPrefix = "lorleza";
            string _CustomActivity_FunctionName = "LookupRelationship: ";

            try
            {
                config.Tracing.Trace(_CustomActivity_FunctionName);
                LookupAttributeMetadata lookup = new LookupAttributeMetadata
                {
                    SchemaName = publisherPrefix + "_" + schemaName + "id",
                    DisplayName = new Microsoft.Xrm.Sdk.Label(displayName, languageCode),
                    Targets = new string[] { targetEntityLogicalName },
                    RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None)
                };
                config.Tracing.Trace("look up object");
                OneToManyRelationshipMetadata relationship = new OneToManyRelationshipMetadata()
                {
                    ReferencedEntity = targetEntityLogicalName,
                    ReferencingEntity = entityLogicalName,
                    SchemaName = publisherPrefix + "_" + schemaName + "_" + targetSchemaName + "",
                    AssociatedMenuConfiguration = new AssociatedMenuConfiguration
                    {
                        Behavior = AssociatedMenuBehavior.UseCollectionName,
                        Group = AssociatedMenuGroup.Details,
                        Label = new Microsoft.Xrm.Sdk.Label(displayName, 1033)
                    }
                };
                config.Tracing.Trace("relationship object");


                return new Tuple<LookupAttributeMetadata, OneToManyRelationshipMetadata>(lookup, relationship);


            }
            catch (FaultException<OrganizationServiceFault> Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
            catch (InvalidWorkflowException Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
            catch (Exception Ex)
            {
                throw new InvalidWorkflowException(_CustomActivity_FunctionName + ":" + Ex.Message);
            }
        }
    }
}
