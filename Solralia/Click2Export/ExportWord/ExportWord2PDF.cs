namespace Solralia.Click2Export.ExportWord
{
    #region Namespace Declaration
    using System;
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Workflow;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Crm.Sdk.Messages;
    #endregion Namespace References

    public partial class ExportWord2PDF : CodeActivity
    {
        #region Input Parameters

        [RequiredArgument]
        [Input("Click2Export Template")]
        [ReferenceTarget("lorleza_click2exporttemplate")]
        public InArgument<EntityReference> Click2ExportTemplate { get; set; }

        [RequiredArgument]
        [Input("Email Template")]
        [ReferenceTarget("template")]
        public InArgument<EntityReference> EmailTemplate { get; set; }

        #endregion Input Parameters

        #region Execute
        /// <summary>
        /// Has CRM generate the document of the Click2Export template's Word template for the workflow's record, as Word
        /// or PDF per the template's default file format, and mails it with the instantiated e-mail template.
        /// </summary>
        /// <param name="executionContext">The execution context.</param>
        protected override void Execute(CodeActivityContext executionContext)
        {
            string strFunctionName = "Execute: ";
            try
            {
                ITracingService tracing = executionContext.GetExtension<ITracingService>();
                IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
                IOrganizationService service = executionContext.GetExtension<IOrganizationServiceFactory>().CreateOrganizationService(context.UserId);
                tracing.Trace("Entered: " + strFunctionName + context.PrimaryEntityName + " " + context.PrimaryEntityId);

                EntityReference click2ExportTemplate = Click2ExportTemplate.Get(executionContext);
                EntityCollection click2ExportTemplateColl = new EntityCollection { Entities = { service.Retrieve(click2ExportTemplate.LogicalName, click2ExportTemplate.Id, new ColumnSet(true)) } };
                EntityReference wordTemplate = (EntityReference)click2ExportTemplateColl.Entities[0]["lorleza_wordtemplate"];

                Entity annotation = null;
                string base64Doc;
                if (Convert.ToString(click2ExportTemplateColl.Entities[0].FormattedValues["lorleza_defaultfileformat"]).ToLower() == "word")
                {
                    tracing.Trace("Generating Word document from " + wordTemplate.Id);
                    OrganizationRequest setWordTemplate = new OrganizationRequest("SetWordTemplate");
                    setWordTemplate["Target"] = new EntityReference(context.PrimaryEntityName, context.PrimaryEntityId);
                    setWordTemplate["SelectedTemplate"] = wordTemplate;
                    service.Execute(setWordTemplate);

                    QueryExpression noteQuery = new QueryExpression("annotation") { ColumnSet = new ColumnSet(true), TopCount = 1 };
                    noteQuery.Criteria.AddCondition("objectid", ConditionOperator.Equal, context.PrimaryEntityId);
                    noteQuery.AddOrder("createdon", OrderType.Descending);
                    annotation = service.RetrieveMultiple(noteQuery).Entities[0];
                    base64Doc = Convert.ToString(annotation["documentbody"]);
                }
                else
                {
                    tracing.Trace("Generating PDF document from " + wordTemplate.Id);
                    RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)service.Execute(new RetrieveEntityRequest { LogicalName = context.PrimaryEntityName });
                    OrganizationRequest exportPdfDocument = new OrganizationRequest("ExportPdfDocument");
                    exportPdfDocument["EntityTypeCode"] = entityResponse.EntityMetadata.ObjectTypeCode.Value;
                    exportPdfDocument["SelectedTemplate"] = wordTemplate;
                    exportPdfDocument["SelectedRecords"] = "[\"" + context.PrimaryEntityId + "\"]";
                    base64Doc = Convert.ToBase64String((byte[])service.Execute(exportPdfDocument)["PdfFile"]);
                }

                InstantiateTemplateRequest instantiateTemplate = new InstantiateTemplateRequest { TemplateId = EmailTemplate.Get(executionContext).Id, ObjectType = context.PrimaryEntityName, ObjectId = context.PrimaryEntityId };
                Entity template = ((InstantiateTemplateResponse)service.Execute(instantiateTemplate)).EntityCollection.Entities[0];
                CreateEmail(tracing, service, click2ExportTemplateColl, base64Doc, annotation, context.PrimaryEntityId, context.PrimaryEntityName, template, context);
                tracing.Trace("Exited: " + strFunctionName);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(strFunctionName + ex.Message);
            }
        }
        #endregion Execute
    }
}
