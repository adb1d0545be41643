/*
 * Finds the bulk migration job that applies to the record a workflow is running on, and returns it
 * as the workflow's output reference. Execute reads the primary entity name from the workflow
 * context and maps it to a numeric code: email is 2, annotation is 1, salesliteratureitem is 3,
 * and any other entity is 0. RetrieveBulkMigrationJobRecord then queries for the most recently
 * modified job whose lorleza_for equals that code. Execute sets the output only when a job is
 * found. Both methods rethrow every failure as InvalidPluginExecutionException.
 */
using System;
using System.Activities;
using Solralia.Attach2Dynamics.WorkFlows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace Solralia.Attach2Dynamics.WorkFlows
{
    public class RetrieveBulkMigrationJob : CodeActivity
    {
        #region Input
        #endregion

        #region Output
        /// <summary>
        /// Points at a lorleza_bulkmigrationjob record; it is assigned only when a matching job
        /// exists.
        /// </summary>
        [RequiredArgument]
        [Output("Bulk Migration Job")]
        [ReferenceTarget("lorleza_bulkmigrationjob")]
        public OutArgument<EntityReference> BMJId { get; set; }

        #endregion
       
        protected override void Execute(CodeActivityContext executionContext)
        {
            #region Variable Declaration
            string strMethodName = "Execute ";
            WorkflowConfig config = null;
            Guid contextRecordId;
            string contextEntityName;
            EntityCollection colBmj = null;
            Guid BmjId = Guid.Empty;
            // Stays 0 when the entity name matches no case, so the query then filters on
            // lorleza_for equal to 0.
            int forEntityType = 0;
            #endregion

            #region Execute Method
            try
            {
                #region set Workflow Config
                config = new WorkflowConfig(executionContext);
                contextRecordId = config.WorkflowContext.PrimaryEntityId;
                contextEntityName = config.WorkflowContext.PrimaryEntityName;
                config.Tracing.Trace(string.Format("contextRecordId- {0}", contextRecordId));
                config.Tracing.Trace(string.Format("contextEntityName- {0}", contextEntityName));
                // Lowercasing makes the match case-insensitive, so "Email" still maps to 2.
                switch (contextEntityName.ToLower())
                {
                    case "email":
                        forEntityType = 2;
                        break;
                    case "annotation":
                        forEntityType = 1;
                        break;
                    case "salesliteratureitem":
                        forEntityType = 3;
                        break;
                    default:
                        break;
                }
                #endregion

                colBmj = RetrieveBulkMigrationJobRecord(config, forEntityType);

                // With count='1' in the query, the collection holds at most one job, the newest by
                // modifiedon.
                if (colBmj.Entities.Count > 0)
                {
                    Entity dremsJob = colBmj.Entities[0];

                    // If the id attribute is absent, the reference is built with Guid.Empty rather
                    // than failing.
                    BmjId = dremsJob.Contains("lorleza_bulkmigrationjobid") ? dremsJob.GetAttributeValue<Guid>("lorleza_bulkmigrationjobid") : Guid.Empty;


                    EntityReference bmjRecord = new EntityReference("lorleza_bulkmigrationjob", BmjId);

                    // When no job matches, the output is left unset by this activity.
                    BMJId.Set(executionContext, bmjRecord);
                }
                // This trace runs whether or not a job was found.
                config.Tracing.Trace("Bmj Record get successfully");
            }
            catch (InvalidPluginExecutionException e)
            {
                config.Tracing.Trace(@"Exited From : " + strMethodName);
                // The message comes from the inner exception when one exists. For example, a fault
                // wrapping an inner error surfaces the inner error's text; otherwise the outer
                // message is used.
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {
                config.Tracing.Trace(@"Exited From : " + strMethodName);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            #endregion
        }

        #region UserDefinedMethod
        /// <summary>
        /// To get BulkMigrationJob from Fetch
        /// </summary>
        private EntityCollection RetrieveBulkMigrationJobRecord(WorkflowConfig config, int for_Entity)
        {
            #region Variable declaration
            string strMethodName = "RetrieveBulkMigrationJob : ";
            EntityCollection colBmj = null;
            string strQuery = "";
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", strMethodName));

                #region Query
                // Sorting by modifiedon descending with count='1' returns only the latest job for
                // the given code. The connector and attachment action columns are fetched but are
                // not read by Execute.
                strQuery = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count='1'>
                            <entity name='lorleza_bulkmigrationjob'>
                            <attribute name='lorleza_bulkmigrationjobid' />
                            <attribute name='lorleza_connectorid' />
                            <attribute name='lorleza_attachmentaction' />
                            <order attribute='modifiedon' descending='true' />
                            <filter type='and'>
                            <condition attribute='lorleza_for' operator='eq' value='{0}' />
                            </filter>
                            </entity>
                            </fetch>", for_Entity);
                #endregion

                // The FetchXML string runs through the workflow's organization service. The
                // returned collection may be empty but is the value the caller checks.
                colBmj = config.Service.RetrieveMultiple(new FetchExpression(strQuery));
            }
            catch (InvalidPluginExecutionException e)
            {
                config.Tracing.Trace(@"Exited From : " + strMethodName);
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            catch (Exception e)
            {
                config.Tracing.Trace(@"Exited From : " + strMethodName);
                // Any non-plugin exception is wrapped the same way, so callers only see
                // InvalidPluginExecutionException.
                throw new InvalidPluginExecutionException(e.InnerException != null && e.InnerException.Message != null ? e.InnerException.Message : e.Message);
            }
            return colBmj;
        }

        #endregion
    }
}
