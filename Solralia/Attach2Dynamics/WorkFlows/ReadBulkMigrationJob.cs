/*
 * Runs one page of a bulk attachment migration as a custom workflow step. It reads filter and
 * paging inputs, builds a FetchXML query for notes, emails or sales literature items within a
 * chosen creation-date window, and retrieves one page of them. Before the records are handed one
 * by one to a child workflow through ExecuteWorkflowRequest, it loads the connector and entity
 * configurations linked to the job and, when the iteration input is 1, creates SharePoint document
 * locations for the regarding records. Paging state travels through the step's arguments: the
 * incoming cookie and iteration number choose the page, and the step writes back the next cookie,
 * a more-records flag and a running processed count so the calling workflow can loop. Most methods
 * trace their entry and rewrap any failure as InvalidPluginExecutionException.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Solralia.Attach2Dynamics.WorkFlows.Helper;
using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
using Microsoft.Crm.Sdk.Messages;
using System.Net.Http;
using System.Xml;
using System.Text;
using System.Net.Http.Headers;

namespace Solralia.Attach2Dynamics.WorkFlows
{
    /// <summary>
    /// Custom workflow activity whose only entry point is Execute. All per-run state lives in local
    /// variables and in the workflow arguments declared at the bottom, so the instance holds no
    /// fields between runs.
    /// </summary>
    public class ReadBulkMigrationJob : CodeActivity
    {
        /// <summary>
        /// Builds the shared WorkflowConfig (service, tracing, workflow context) and passes the
        /// triggering record's id and entity name down to InitiateProcess. Any exception from below
        /// is traced and rethrown as InvalidPluginExecutionException so the workflow run fails with
        /// a readable message.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            string GMN = "Execute ";
            WorkflowConfig config = null;

            try
            {
                ///// Config contains the common objects that are required for most of the services like 
                ///// service, context, tracing service, etc.
                config = new WorkflowConfig(executionContext);

                var _currentRecordId = config.WorkflowContext.PrimaryEntityId; ///// Id of the entity the workflow fired on.
                var _currentEntityName = config.WorkflowContext.PrimaryEntityName; ///// Name of the entity the workflow fired on.

                config.Tracing.Trace(string.Format("contextRecordId- {0}", _currentRecordId));
                config.Tracing.Trace(string.Format("contextEntityName- {0}", _currentEntityName));
                // The primary entity id is passed on here, but ReadAttributesOfBulkMigration takes
                // the job id again from config.WorkflowContext when it loads connector
                // configurations.
                InitiateProcess(config, _currentRecordId, _currentEntityName, executionContext);

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                // When the caught exception wraps another, only the wrapped exception's message is
                // kept; otherwise the caught message is used. The same rewrap pattern is repeated
                // in every catch block of this class, so callers up the chain usually see the
                // deepest message that was first captured.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Validates for correct license in CRM
        /// </summary>
        private void ValidateLicense(WorkflowConfig config)
        {
            // Checks each license record returned by Utility.GetLicenseRecords; a non-empty result
            // dictionary from LicenseValidation counts as a failed record.
            string GMN = "ValidateLicense : ";
            Dictionary<string, string> validate = null;
            // Counts the failed license records; the method throws only when this count reaches
            // the number of records.
            int count = 0;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));
                validate = new Dictionary<string, string>();
                string organizationName = !string.IsNullOrEmpty(config.WorkflowContext.OrganizationName) ? config.WorkflowContext.OrganizationName : string.Empty;
                List<string> licenseRecords = Utility.GetLicenseRecords(config);
                SharePointSecuritySync.Workflows.Helper.LicenseValidations licenseValidations = new SharePointSecuritySync.Workflows.Helper.LicenseValidations();
                // With three license records where two fail, count ends at 2 and nothing is
                // thrown; only when all three fail does the third failure throw, carrying that
                // record's message. An empty license list never enters the loop and so never
                // throws.
                for (int i = 0; i < licenseRecords.Count; i++)
                {
                    validate = licenseValidations.LicenseValidation(config.Service, organizationName, config.Tracing, licenseRecords[i]);
                    // A non-empty result is expected to hold a "Message" entry; reading it without
                    // one would raise KeyNotFoundException, which the outer catch rewraps.
                    if (validate.Count > 0)
                    {
                        count++;
                        config.Tracing.Trace(string.Format("License Message : [{0}] : {1}", licenseRecords[i], validate["Message"]));

                        if (licenseRecords.Count == count)
                        {
                            throw new InvalidPluginExecutionException(validate["Message"]);
                        }

                    }
                }
            }

            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Thin wrapper that traces entry and delegates to ReadAttributesOfBulkMigration, adding
        /// one more rewrap layer around its failures.
        /// </summary>
        private void InitiateProcess(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, CodeActivityContext executionContext)
        {
            string GMN = "InitiateProcess : ";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));
                ReadAttributesOfBulkMigration(config, executionContext, _currentRecordId, _currentEntityName);

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Reads every input argument, builds the date condition, then selects the entity branch
        /// from the "For" option set. Each branch retrieves one page, runs the child workflow for
        /// its records and writes the running processed count. The page number sent to the query
        /// comes from the Total Iteration input and the page size from Proccess Records; Current
        /// Iteration is read but not passed on.
        /// </summary>
        private void ReadAttributesOfBulkMigration(WorkflowConfig config, CodeActivityContext executionContext, Guid _currentRecordId, string _currentEntityName)
        {
            string GMN = "ReadAttributesOfBulkMigration : ";
            int forEntity = 0;
            int Operators = 0;
            DateTime nextRunDate = DateTime.MinValue;
            DateTime scheduleDate = DateTime.MinValue;
            DateTime processFrom = DateTime.MinValue;
            DateTime processTill = DateTime.MinValue;
            int proccessedRecords = 0;
            int numberOfRecordsProcessed = 0;
            int currentIteration = 0;
            int value = 0;
            int totalRecordProcessed = 0;
            int totalIteration = 0;
            int maxAllowedIteration = 0;
            string dateValue = "";
            EntityCollection noteColl = null;
            EntityCollection emailColl = null;
            EntityCollection salesLiteratureColl = null;
            Guid workflowId = Guid.Empty;
            int recordCountProcesesd = 0;
            string pageCookie = null;

            WorkflowNames flows = null;


            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));
                // Both option set inputs are required arguments; the .Value read assumes a value
                // is bound, since a null OptionSetValue would throw here and be rewrapped.
                forEntity = For.Get(executionContext).Value;
                Operators = Operator.Get(executionContext).Value;
                nextRunDate = NextRunDate.Get(executionContext);
                scheduleDate = ScheduleDate.Get(executionContext);
                processFrom = ProcessFrom.Get(executionContext);
                processTill = ProcessTill.Get(executionContext);
                // Used as the FetchXML count attribute, which makes it the page size, e.g. 50
                // retrieves at most 50 records per run.
                proccessedRecords = ProccessRecords.Get(executionContext);
                numberOfRecordsProcessed = NumberOfRecordProcessed.Get(executionContext);
                currentIteration = CurrentIteration.Get(executionContext);
                value = Value.Get(executionContext);
                totalRecordProcessed = TotalRecordProcessed.Get(executionContext);
                totalIteration = TotalIteration.Get(executionContext);
                maxAllowedIteration = MaxAllowedIteration.Get(executionContext);
                // Null on the first run, so CreateXml adds no paging-cookie attribute; later runs
                // receive the cookie stored by the previous run through the in/out argument.
                pageCookie = PageCookies.Get(executionContext);

                config.Tracing.Trace(string.Format("All attributes got succesfully"));



                // Shifts the Process Till value forward by 11 hours 59 minutes, e.g. a date at
                // 00:00 becomes 11:59 on the same day. This shifted value is the upper bound used
                // by operators 5 and 6.
                processTill = processTill.AddHours(11);
                processTill = processTill.AddMinutes(59);


                // Returns an empty string for an operator outside 1 to 6, in which case the query
                // filters only on its fixed conditions and not on creation date.
                dateValue = CreateConditionForFetchXml(config, Operators, processFrom, processTill, value);


                config.Tracing.Trace(string.Format("condition to fetch : {0}", dateValue));

                flows = new WorkflowNames();

                // A For value other than 1, 2 or 3 matches no case, so nothing is retrieved and
                // neither the processed count nor the paging outputs are set in this run.
                switch (Convert.ToInt32(forEntity))
                {
                    case 1: ///// For Notes Entity
                        // totalIteration is passed into the currentIteration parameter, so it
                        // becomes the FetchXML page number.
                        noteColl = CreateFetchXmlForNotes(config, dateValue, proccessedRecords, totalIteration, executionContext, pageCookie);
                        // Running total across runs: with 100 records already processed and 50
                        // retrieved now, 150 is written to the Number Of Record Processed output.
                        recordCountProcesesd = numberOfRecordsProcessed + noteColl.Entities.Count;

                        config.Tracing.Trace(string.Format("numberofRecordProcessed : {0}", numberOfRecordsProcessed));
                        config.Tracing.Trace(string.Format("noteColl.Entities.Count : {0}", noteColl.Entities.Count));
                        config.Tracing.Trace(string.Format("recordCountProcessed : {0}", recordCountProcesesd));
                        workflowId = flows.Bulk_Migration_Move_Notes;
                        
                        ///// Call workflow for the retrieved records
                        CallWorkflowFunction(config, workflowId, noteColl, "objectid", "annotationid", totalIteration, forEntity);

                        // Set only after CallWorkflowFunction returns, so if any child workflow
                        // call fails the exception skips this line and the count is not advanced.
                        noOfRecordsProcessed.Set(executionContext, recordCountProcesesd);
                        break;

                    case 2: ///// For Email Entity
                        // Email branch; the collection is grouped by regardingobjectid, and
                        // activityid is the key for emails without a regarding record.
                        emailColl = CreateFetchXmlForEmails(config, dateValue, proccessedRecords, totalIteration, executionContext, pageCookie);
                        config.Tracing.Trace(string.Format("email coll{0}", emailColl.Entities.Count));
                        // Same running-total rule as the notes branch: prior count plus the size
                        // of this page.
                        recordCountProcesesd = numberOfRecordsProcessed + emailColl.Entities.Count;
                        config.Tracing.Trace(string.Format("Record processed{0}", emailColl.Entities.Count));
                        workflowId = flows.Bulk_Migration_Move_Email_Attachments;
                        
                        ///// Call workflow for the retrieved records
                        CallWorkflowFunction(config, workflowId, emailColl, "regardingobjectid", "activityid", totalIteration, forEntity);

                        noOfRecordsProcessed.Set(executionContext, recordCountProcesesd);
                        break;

                    case 3: ///// For SalesLiterature Attachments
                        // Sales literature items are grouped by their parent salesliteratureid, so
                        // each parent counts as one regarding record for document location
                        // creation.
                        salesLiteratureColl = CreateFetchXmlForSalesLiteratureAttachments(config, dateValue, proccessedRecords, totalIteration, executionContext, pageCookie);


                        recordCountProcesesd = numberOfRecordsProcessed + salesLiteratureColl.Entities.Count;

                        config.Tracing.Trace(string.Format("numberofRecordProcessed : {0}", numberOfRecordsProcessed));
                        config.Tracing.Trace(string.Format("salesLiteratureColl.Entities.Count : {0}", salesLiteratureColl.Entities.Count));
                        config.Tracing.Trace(string.Format("recordCountProcessed : {0}", recordCountProcesesd));
                        workflowId = flows.Bulk_Migration_Move_Sales_Literature_Attachments;
                        
                        ///// Call workflow for the retrieved records
                        CallWorkflowFunction(config, workflowId, salesLiteratureColl, "salesliteratureid", "salesliteratureitemid", totalIteration, forEntity);

                        // As in the other branches, the count is written only after every record
                        // in the page has been handed to the child workflow.
                        noOfRecordsProcessed.Set(executionContext, recordCountProcesesd);
                        break;
                }

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }





        /// <summary>
        /// Maps the Operator option set to one or two FetchXML conditions on createdon, which are
        /// spliced into the {0} slot of each entity query. Relative operators use the integer Value
        /// input; 5 and 6 use the dates.
        /// </summary>
        private string CreateConditionForFetchXml(WorkflowConfig config, int operators, DateTime fromDate, DateTime toDate, int value)
        {
            string GMN = "createConditionForFetchXml : ";
            string dateValue = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));
                // Values outside 1 to 6 leave dateValue as the empty string it was initialised to.
                switch (Convert.ToInt32(operators))
                {
                    // Relative window, e.g. operator 1 with Value 7 yields last-x-days with
                    // value='7'.
                    case 1:
                        //// if it is set to days
                        dateValue = string.Format("<condition attribute='createdon' operator='last-x-days' value='{0}'/>", value);
                        break;
                    case 2:
                        //// if it is set to week
                        dateValue = string.Format("<condition attribute='createdon' operator='last-x-weeks' value='{0}'/>", value);
                        break;
                    case 3:
                        //// if it is set to month
                        dateValue = string.Format("<condition attribute='createdon' operator='last-x-months' value='{0}'/>", value);
                        break;
                    case 4:
                        //// if it is set to year
                        dateValue = string.Format("<condition attribute='createdon' operator='last-x-years' value='{0}'/>", value);
                        break;
                    // The date is written with DateTime's default string format for the current
                    // culture, so the text placed in the value attribute depends on that culture's
                    // settings.
                    case 5:
                        //// if it is set to specific date
                        dateValue = string.Format("<condition attribute='createdon' operator='on-or-before' value='{0}'/>", toDate);
                        break;
                    // Range case: two conditions inside the caller's and filter, so records must
                    // satisfy both the on-or-after fromDate and the on-or-before toDate bounds.
                    case 6:
                        //// if it is set to range
                        dateValue = string.Format("<condition attribute='createdon' operator='on-or-after' value='{0}'/><condition attribute='createdon' operator='on-or-before' value='{1}'/>", fromDate, toDate);
                        break;

                }

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return dateValue;
        }
        /// <summary>
        /// Starts the workflow identified by workflowId against one record through
        /// ExecuteWorkflowRequest. The returned string is always the empty initial value; failures
        /// come back only as exceptions.
        /// </summary>
        private string ExecuteRespectiveWorkflow(WorkflowConfig config, Guid workflowId, Guid recordId)
        {
            string GMN = "ExecuteRespectiveWorkflow : ";
            string message = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));

                ExecuteWorkflowRequest req = new ExecuteWorkflowRequest()
                {
                    WorkflowId = workflowId,
                    EntityId = recordId

                };

                // The response is not read; a failure in the platform call surfaces as an
                // exception, which is rewrapped, and that stops the whole page.
                ExecuteWorkflowResponse res = (ExecuteWorkflowResponse)config.Service.Execute(req);

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return message;
        }

        /// <summary>
        /// Sends the same ExecuteWorkflowRequest as ExecuteRespectiveWorkflow with an identical
        /// body and returns the empty message string.
        /// </summary>
        private string ExecuteRespectiveWorkflowSynchronously(WorkflowConfig config, Guid workflowId, Guid recordId)
        {
            string GMN = "ExecuteRespectiveWorkflowSynchronously : ";
            string message = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));

                ExecuteWorkflowRequest req = new ExecuteWorkflowRequest()
                {
                    WorkflowId = workflowId,
                    EntityId = recordId

                };

                ExecuteWorkflowResponse res = (ExecuteWorkflowResponse)config.Service.Execute(req);

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return message;
        }

        #region Called in Workflow
        /// <summary>
        /// Groups the retrieved records by regarding record, loads the job's entity configurations,
        /// optionally creates a SharePoint document location once per regarding record, and starts
        /// the child workflow for each record. regardingFieldName is the lookup used for grouping;
        /// entityPrimaryField keys the groups for records that lack it. The returned message string
        /// is never changed from empty.
        /// </summary>
        private string CallWorkflowFunction(WorkflowConfig config, Guid workflowId, EntityCollection recordColl, string regardingFieldName, string entityPrimaryField, int totalIteration, int entity)
        {
            string GMN = "CallWorkflowFunction : ";
            string message = "";
            var recordIds = new Dictionary<string, Dictionary<string, object>>();
            CommonFunctions commonFunction = new CommonFunctions();
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));
                config.Tracing.Trace(string.Format("{0} : {1}", GMN, recordColl.Entities.Count));

                // An empty page does nothing and does not even load configurations.
                if (recordColl.Entities.Count > 0)
                {

                    // The running workflow's primary entity id is passed as the bulk migration job
                    // id, so the configurations are those reachable from the job this workflow
                    // runs on.
                    recordIds = RetrieveEntityConfigurationsForConnector(config, Convert.ToString(config.WorkflowContext.PrimaryEntityId));
                    // One group per distinct regarding value; e.g. three notes on one account and
                    // two on one contact give two groups of three and two records.
                    var collGroup = (from x in recordColl.Entities
                                     where x.Contains(regardingFieldName)
                                     group x by x.Attributes[regardingFieldName] into g
                                     select new
                                     {
                                         RegardingObjectId = g.Key,
                                         RecordData = g.ToList()
                                     }).ToList();

                    //After creating grouped collection, rest of the records are supposed to be grouped, so that we can exclude the entityType checking part
                    Object emptyObject = "";
                    // Records without the regarding field are grouped by their own primary id, so
                    // each one forms a single-record group whose regarding value is the
                    // empty-string placeholder.
                    var restOfColl = (from p in recordColl.Entities
                                      where !p.Contains(regardingFieldName)
                                      group p by p.Attributes[entityPrimaryField] into g
                                      select new
                                      {
                                          RegardingObjectId = emptyObject,
                                          RecordData = g.ToList()
                                      }).ToList();


                    //After creating group for rest of the entities, adding it to the collGroup
                    collGroup.AddRange(restOfColl);

                    // When the job has no active connector with an active entity configuration,
                    // the dictionary is empty and no child workflow is started for any record on
                    // this page.
                    if (recordIds != null && recordIds.Count > 0)
                    {

                        for (int i = 0; i < collGroup.Count; i++)
                        {
                            EntityReference relatedEntity;
                            // Groups holding the empty-string placeholder get a reference named
                            // "email" with an empty id. In the notes and sales literature branches
                            // that name blocks document location creation; in the email branch
                            // such groups run only if a configuration exists for "email".
                            if (!(collGroup[i].RegardingObjectId.GetType() == typeof(EntityReference)))
                            {
                                relatedEntity = new EntityReference();
                                relatedEntity.LogicalName = "email"; //Unspecified for mailnote & emailattachment
                                relatedEntity.Id = Guid.Empty;
                            }
                            else
                                relatedEntity = (EntityReference)collGroup[i].RegardingObjectId;

                            config.Tracing.Trace(string.Format("{0} : {1} After 2 Sleep. DateTime {2}. Date Stamp:  {3}", GMN, relatedEntity.LogicalName, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                            var recordIdCollGroup = collGroup[i].RecordData;
                            // Branch on the For option value passed in by the caller: 1 and 3
                            // share one path, 2 has its own, and any other value starts no
                            // workflows.
                            switch (entity)
                            {
                                case 1: //For Notes
                                case 3: //For Sales Literature Attachments
                                    for (int j = 0; j < recordIdCollGroup.Count; j++)
                                    {
                                        var record = recordIdCollGroup[j];
                                        config.Tracing.Trace(string.Format("{0} : {1} After 2.5 Sleep. DateTime {2}. Date Stamp:  {3}", GMN, record, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));

                                        var connObj = new Connector();
                                        // Document location work happens only on iteration 1 and
                                        // only for the first record of each group, so it runs at
                                        // most once per regarding record. In the earlier example
                                        // of two groups on iteration 1, at most two locations are
                                        // created while the workflow still runs five times.
                                        if (totalIteration == 1 && j == 0 && relatedEntity.LogicalName != ("email") && recordIds.ContainsKey(relatedEntity.LogicalName))
                                        {
                                            config.Tracing.Trace(string.Format("{0} : {1} After 3 Sleep. DateTime {2}. Date Stamp:  {3}", GMN, record, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                                            var ConsObj = recordIds[relatedEntity.LogicalName];
                                            connObj = (Connector)ConsObj["Connector"];
                                            // Connector is stored under the "Connector" key by
                                            // RetrieveEntityConfigurationsForConnector, so this
                                            // cast relies on that method having built the entry.
                                            config.Tracing.Trace(string.Format("{0}:{1}", GMN, connObj.connector_type_value));

                                            //SharePoint location
                                            if (connObj.connector_type_value == Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.ConnectorType.SharePoint)
                                            {
                                                config.Tracing.Trace(string.Format("{0} : After Sleep. DateTime {1}. Date Stamp:  {2}", GMN, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                                                // Receives the whole configuration dictionary for
                                                // the entity plus the regarding reference, so it
                                                // sees the folder path settings as well as the
                                                // connector.
                                                commonFunction.CreateDocLocationInCRM(config, ConsObj, relatedEntity);//create doc location
                                            }
                                        }
                                        config.Tracing.Trace(string.Format("{0} : After 4 Sleep. DateTime {1}. Date Stamp:  {2}", GMN, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                                        // Runs for every record in the group regardless of the
                                        // document location branch, including records whose
                                        // regarding entity has no configuration.
                                        ExecuteRespectiveWorkflow(config, workflowId, record.Id);

                                    }
                                    break;
                                case 2: //For Email 
                                    // Unlike notes and sales literature, emails whose regarding
                                    // entity has no configuration are skipped entirely and get no
                                    // child workflow.
                                    if (recordIds.ContainsKey(relatedEntity.LogicalName))
                                    {
                                        for (int j = 0; j < recordIdCollGroup.Count; j++)
                                        {
                                            var record = recordIdCollGroup[j];

                                            config.Tracing.Trace(string.Format("{0} : {1} After 2.5 Sleep. DateTime {2}. Date Stamp:  {3}", GMN, record, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                                            var connObj = new Connector();
                                            // The configuration key is already known to exist
                                            // here, so only the iteration, first-record and
                                            // placeholder checks remain.
                                            if (totalIteration == 1 && j == 0 && relatedEntity.LogicalName != "email")
                                            {
                                                config.Tracing.Trace(string.Format("{0} : {1} After 3 Sleep. DateTime {2}. Date Stamp:  {3}", GMN, record, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                                                var ConsObj = recordIds[relatedEntity.LogicalName];
                                                connObj = (Connector)ConsObj["Connector"];
                                                if (connObj.connector_type_value == Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.ConnectorType.SharePoint)
                                                {
                                                    config.Tracing.Trace(string.Format("{0} : After Sleep. DateTime {1}. Date Stamp:  {2}", GMN, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                                                    commonFunction.CreateDocLocationInCRM(config, ConsObj, relatedEntity);//create doc location
                                                }
                                            }
                                            config.Tracing.Trace(string.Format("{0} : After 4 Sleep. DateTime {1}. Date Stamp:  {2}", GMN, DateTime.Now, DateTime.Now.ToString("hh.mm.ss.ffffff")));
                                            // Each email is passed to the child workflow by its
                                            // activity id.
                                            ExecuteRespectiveWorkflow(config, workflowId, record.Id);
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // This catch also traces the message it is about to rethrow, so the failing step's
                // text appears in the trace log.
                config.Tracing.Trace(string.Format("Exited From : {0}. Error: {1}", GMN, ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From : {0}. Error: {1}", GMN, ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return message;

        }
        #endregion

        /// <summary>
        /// Builds the notes query, adds paging, retrieves one page and publishes the paging
        /// outputs. Only annotations with isdocument set are requested, each with its id and
        /// objectid.
        /// </summary>
        private EntityCollection CreateFetchXmlForNotes(WorkflowConfig config, string condition, int proccessedRecords, int currentIteration, CodeActivityContext executionContext, string pageCookie)
        {
            string GMN = "CreateFetchXmlForNotes : ";
            string FetchXml = "";
            EntityCollection retrevedMails = null;


            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));

                // The caller's date condition goes into {0} inside the and filter, so an empty
                // condition leaves only the isdocument filter.
                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
                            <entity name='annotation'>
                            <attribute name='annotationid' />
                            <attribute name='objectid' />
                            <filter type='and'>
                            {0}
                            <condition attribute='isdocument' operator='eq' value='1' />
                            </filter>
                            </entity>
                            </fetch>", condition);


                // currentIteration becomes the page attribute and proccessedRecords the count
                // attribute; pageCookie is added only when it is not null.
                string FetchXmlPage = CreateXml(FetchXml, pageCookie, currentIteration, proccessedRecords);

                config.Tracing.Trace(string.Format("RetrieveNote Fetch XML{0}", FetchXml));


                // Retrieves only the requested page; the returned collection is what the caller
                // counts and hands to CallWorkflowFunction.
                retrevedMails = config.Service.RetrieveMultiple(new FetchExpression(FetchXmlPage));

                // When more pages exist the new cookie is written to the in/out argument so the
                // next run can continue from it; otherwise only the flag is cleared and the cookie
                // output is not written here.
                if (retrevedMails.MoreRecords)
                {
                    pageCookie = retrevedMails.PagingCookie;
                    config.Tracing.Trace(string.Format("pageCookie{0}", pageCookie));
                    PageCookies.Set(executionContext, pageCookie);
                    HasMoreRecords.Set(executionContext, true);
                }
                else
                {
                    config.Tracing.Trace(string.Format("Return if no record found"));
                    HasMoreRecords.Set(executionContext, false);
                }


            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }


            return retrevedMails;
        }

        /// <summary>
        /// Same paging pattern as the notes query, over sales literature items filtered by the date
        /// condition and the documentbody condition and ordered by title.
        /// </summary>
        private EntityCollection CreateFetchXmlForSalesLiteratureAttachments(WorkflowConfig config, string condition, int proccessedRecords, int currentIteration, CodeActivityContext executionContext, string pageCookie)
        {
            string GMN = "CreateFetchXmlForSalesLiteratureAttachments: ";
            string FetchXml = "";
            EntityCollection retrevedSalesLiteratureAttachment = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));

                // salesliteratureid is requested because CallWorkflowFunction groups items by it.
                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                          <entity name='salesliteratureitem'>
                            <attribute name='title' />
                            <attribute name='modifiedon' />
                            <attribute name='salesliteratureitemid' />
                            <attribute name='salesliteratureid' />
                            <order attribute='title' descending='false' />
                            <filter type='and'>
                               {0} 
                              <condition attribute='documentbody' operator='ne' value='null' />
                            </filter>
                          </entity>
                        </fetch>", condition);

                // Page number and page size come from the same inputs as in the other two queries.
                string FetchXmlPage = CreateXml(FetchXml, pageCookie, currentIteration, proccessedRecords);

                config.Tracing.Trace(string.Format("RetrieveSalesLiteratureAttachments Fetch XML{0}", FetchXml));


                retrevedSalesLiteratureAttachment = config.Service.RetrieveMultiple(new FetchExpression(FetchXmlPage));

                // Writes the cookie and flag the same way as the notes query, so the calling
                // workflow loops on Has More Records for every entity type.
                if (retrevedSalesLiteratureAttachment.MoreRecords)
                {
                    pageCookie = retrevedSalesLiteratureAttachment.PagingCookie;
                    config.Tracing.Trace(string.Format("pageCookie{0}", pageCookie));
                    PageCookies.Set(executionContext, pageCookie);
                    HasMoreRecords.Set(executionContext, true);
                }
                else
                {
                    config.Tracing.Trace(string.Format("Return if no record found"));
                    HasMoreRecords.Set(executionContext, false);
                }

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return retrevedSalesLiteratureAttachment;
        }

        /// <summary>
        /// Parses a FetchXML string and delegates to the XmlDocument overload to add paging
        /// attributes. DTD processing is prohibited, so input containing a document type
        /// declaration throws instead of being parsed.
        /// </summary>
        public string CreateXml(string xml, string cookie, int page, int count)
        {
            StringReader stringReader = new StringReader(xml);
            XmlTextReader reader = new XmlTextReader(stringReader);
            reader.DtdProcessing = DtdProcessing.Prohibit;

            // Load document
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            return CreateXml(doc, cookie, page, count);
        }


        /// <summary>
        /// Appends paging-cookie (when given), page and count attributes to the fetch root element
        /// and serialises the document back to a string. For example page 3 and count 50 produce
        /// page="3" count="50" on the fetch element.
        /// </summary>
        public string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

            // The first run has no cookie; the platform then locates the page from the page number
            // alone.
            if (cookie != null)
            {
                XmlAttribute pagingAttr = doc.CreateAttribute("paging-cookie");
                pagingAttr.Value = cookie;
                attrs.Append(pagingAttr);
            }

            // Converted with Convert.ToString, so the page number is written as plain integer
            // text.
            XmlAttribute pageAttr = doc.CreateAttribute("page");
            pageAttr.Value = System.Convert.ToString(page);
            attrs.Append(pageAttr);

            XmlAttribute countAttr = doc.CreateAttribute("count");
            countAttr.Value = System.Convert.ToString(count);
            attrs.Append(countAttr);

            StringBuilder sb = new StringBuilder(1024);
            StringWriter stringWriter = new StringWriter(sb);

            // The writer escapes attribute values, so the cookie's own XML markup is stored as
            // escaped text inside the paging-cookie attribute.
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            doc.WriteTo(writer);
            writer.Close();

            return sb.ToString();
        }

        /// <summary>
        /// Email version of the paging query: retrieves one page of emails with at least one
        /// attachment, restricted by statuscode and the date condition, and publishes the paging
        /// outputs.
        /// </summary>
        private EntityCollection CreateFetchXmlForEmails(WorkflowConfig config, string condition, int proccessedRecords, int currentIteration, CodeActivityContext executionContext, string pageCookie)
        {
            string GMN = "CreateFetchXmlForEmails : ";
            string FetchXml = "";
            EntityCollection retrevedMails = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));

                // regardingobjectid is requested because CallWorkflowFunction groups emails by it;
                // activityid identifies each email for the child workflow.
                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
                            <entity name='email'>
                            <attribute name='activityid' />
                            <attribute name='regardingobjectid' />
                            <filter type='and'>
                            {0}
                            <condition attribute='attachmentcount' operator='gt' value='0' />
                            <condition attribute='statuscode' operator='in'>
                            <value>3</value>
                            <value>4</value>
                            </condition>
                            </filter>
                            </entity>
                            </fetch>", condition);

                string FetchXmlPage = CreateXml(FetchXml, pageCookie, currentIteration, proccessedRecords);

                config.Tracing.Trace(string.Format("RetrieveEmail Fetch XML{0}", FetchXml));

                // A single request per run; remaining pages are fetched by later runs using the
                // cookie written below.
                retrevedMails = config.Service.RetrieveMultiple(new FetchExpression(FetchXmlPage));

                if (retrevedMails.MoreRecords)
                {
                    pageCookie = retrevedMails.PagingCookie;
                    config.Tracing.Trace(string.Format("pageCookie{0}", pageCookie));
                    PageCookies.Set(executionContext, pageCookie);
                    HasMoreRecords.Set(executionContext, true);
                }
                else
                {
                    config.Tracing.Trace(string.Format("Return if no record found"));
                    // The cookie argument is not written on this path, so the stored cookie is not
                    // refreshed after the last page.
                    HasMoreRecords.Set(executionContext, false);
                    config.Tracing.Trace(string.Format("Has record paramter set"));
                }

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return retrevedMails;
        }
        /// <summary>
        /// Looks up a workflow id by name among workflow records filtered by type and category.
        /// Returns the first match, or Guid.Empty when nothing matches or the id column is absent.
        /// </summary>
        private Guid RetrieveWorkFlowId(WorkflowConfig config, string workflowName)
        {
            string GMN = "RetrieveWorkFlowId : ";
            EntityCollection retrevedWorkFlow = null;
            string FetchXml = "";
            Guid workflowId = Guid.Empty;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));
                // The name is XML-escaped before insertion, so quotes or ampersands in it cannot
                // break the query markup.
                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='workflow'>
                            <attribute name='workflowid' />
                            <filter type='and'>
                            <condition attribute='name' operator='eq' value='{0}'/>
                            <condition attribute='type' operator='eq' value='1' />
                            <condition attribute='category' operator='eq' value='0' />
                             </filter>
                            </entity>
                            </fetch>", System.Security.SecurityElement.Escape(workflowName));

                config.Tracing.Trace(string.Format("RetrieveWorkflowId Fetch XML{0}", FetchXml));
                retrevedWorkFlow = config.Service.RetrieveMultiple(new FetchExpression(FetchXml));

                // With several workflows sharing the name, the first row returned wins, since the
                // query sets no ordering.
                if (retrevedWorkFlow.Entities.Count > 0)
                {
                    Entity ent = retrevedWorkFlow.Entities[0];
                    workflowId = ent.Contains("workflowid") ? ent.GetAttributeValue<Guid>("workflowid") : Guid.Empty;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return workflowId;
        }


        /// <summary>
        /// Writes the processed record count and the given status and state values onto the bulk
        /// migration job identified by bmjId.
        /// </summary>
        private void UpdateBulkMigrationJob(WorkflowConfig config, Guid bmjId, string bmjEntity, int statusCode, int stateCode, int recordCount)
        {
            string GMN = "UpdateBulkMigrationJob : ";
            Entity bmj = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", GMN));

                // A new Entity with only the Id and three attributes set, so the Update call
                // changes just those attributes on the existing record.
                bmj = new Entity("lorleza_bulkmigrationjob");
                bmj.Id = bmjId;
                bmj["lorleza_numberofrecordprocessed"] = recordCount;
                bmj["statuscode"] = new OptionSetValue(statusCode);
                bmj["statecode"] = new OptionSetValue(stateCode);
                // Fails when no job record has this id; that failure is rewrapped like any other.
                config.Service.Update(bmj);
                config.Tracing.Trace(string.Format("Error Log record created successfully"));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + GMN);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }



        /// <summary>
        /// Runs the joined configuration query and builds one dictionary per entity configuration
        /// row, holding its aliased columns plus a Connector object. Rows are keyed by the
        /// lower-cased configured entity name, which CallWorkflowFunction compares with the
        /// regarding entity's logical name.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> RetrieveEntityConfigurationsForConnector(WorkflowConfig config, string bmjId)
        {
            string GMN = "RetrieveEntityConfigurationsForConnector";

            Dictionary<string, Dictionary<string, object>> parentDict = new Dictionary<string, Dictionary<string, object>>();
            Connector conObj = null;
            try
            {
                // bmjId is the text form of a Guid supplied by CallWorkflowFunction and is
                // inserted directly into the fetch condition.
                string FetchXml = CreateFetchForEntityConfiguration(config, bmjId);

                EntityCollection ec = config.Service.RetrieveMultiple(new FetchExpression(FetchXml));

                Dictionary<string, object> childDict = new Dictionary<string, object>();
                // The query's inner joins mean a row exists only for an active connector linked to
                // the job that also has an active entity configuration.
                foreach (Entity cd in ec.Entities)
                {
                    childDict = new Dictionary<string, object>();
                    // Linked-entity columns arrive as AliasedValue under alias.column keys; a
                    // missing column is stored as null rather than omitted, so every key is
                    // present in each child dictionary.
                    childDict.Add("lorleza_entityname", cd.Contains("aliasEntConf.lorleza_entityname") ? ((AliasedValue)cd["aliasEntConf.lorleza_entityname"]).Value : null);
                    childDict.Add("lorleza_primaryname", cd.Contains("aliasEntConf.lorleza_primaryname") ? ((AliasedValue)cd["aliasEntConf.lorleza_primaryname"]).Value : null);
                    childDict.Add("lorleza_folderpathschema", cd.Contains("aliasEntConf.lorleza_folderpathschema") ? ((AliasedValue)cd["aliasEntConf.lorleza_folderpathschema"]).Value : null);
                    childDict.Add("lorleza_folderpath", cd.Contains("aliasEntConf.lorleza_folderpath") ? ((AliasedValue)cd["aliasEntConf.lorleza_folderpath"]).Value : null);
                    childDict.Add("lorleza_connector", cd.Contains("aliasEntConf.lorleza_connector") ? ((AliasedValue)cd["aliasEntConf.lorleza_connector"]).Value : null);
                    childDict.Add("lorleza_automoveattachments", cd.Contains("aliasEntConf.lorleza_automoveattachments") ? ((AliasedValue)cd["aliasEntConf.lorleza_automoveattachments"]).Value : null);
                    childDict.Add("lorleza_entityconfigurationid", cd.Contains("aliasEntConf.lorleza_entityconfigurationid") ? ((AliasedValue)cd["aliasEntConf.lorleza_entityconfigurationid"]).Value : null);
                    childDict.Add("lorleza_hierarchytype", cd.Contains("aliasEntConf.lorleza_hierarchytype") ? ((AliasedValue)cd["aliasEntConf.lorleza_hierarchytype"]).Value : null);
                    childDict.Add("lorleza_hierarchyfield", cd.Contains("aliasEntConf.lorleza_hierarchyfield") ? ((AliasedValue)cd["aliasEntConf.lorleza_hierarchyfield"]).Value : null);
                    childDict.Add("createdon", cd.Contains("aliasEntConf.createdon") ? ((AliasedValue)cd["aliasEntConf.createdon"]).Value : null);

                    // Each connector property falls back to an empty string or 0 when its aliased
                    // column is absent from the row, so a partial row still yields a Connector
                    // object.
                    conObj = new Connector()
                    {
                        absolute_url = cd.Attributes.Contains("ah.absoluteurl") ? (string)cd.GetAttributeValue<AliasedValue>("ah.absoluteurl").Value : string.Empty,
                        auth_type_value = (AuthType)(cd.Attributes.Contains("conn.lorleza_authtype") ? ((OptionSetValue)cd.GetAttributeValue<AliasedValue>("conn.lorleza_authtype").Value).Value : 0),
                        connector_id = cd.Attributes.Contains("conn.lorleza_connectorid") ? ((Guid)cd.GetAttributeValue<AliasedValue>("conn.lorleza_connectorid").Value).ToString() : string.Empty,
                        connector_type_value = (ConnectorType)(cd.Attributes.Contains("conn.lorleza_connectortype") ? ((OptionSetValue)cd.GetAttributeValue<AliasedValue>("conn.lorleza_connectortype").Value).Value : 0),
                        id = cd.Attributes.Contains("conn.lorleza_id") ? (string)cd.GetAttributeValue<AliasedValue>("conn.lorleza_id").Value : string.Empty,
                        name = cd.Attributes.Contains("conn.lorleza_name") ? (string)cd.GetAttributeValue<AliasedValue>("conn.lorleza_name").Value : string.Empty,
                        secret = cd.Attributes.Contains("conn.lorleza_passwordsecret") ? (string)cd.GetAttributeValue<AliasedValue>("conn.lorleza_passwordsecret").Value : string.Empty,
                        sharepoint_site_id = cd.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)cd.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).Id.ToString() : string.Empty,
                        sharepoint_site_logical_name = cd.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)cd.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).LogicalName : string.Empty,
                        sharepoint_site_name = cd.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)cd.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).Name : string.Empty,
                        token = cd.Attributes.Contains("conn.lorleza_accesstoken") ? (string)cd.GetAttributeValue<AliasedValue>("conn.lorleza_accesstoken").Value : string.Empty,
                        workspace = cd.Attributes.Contains("conn.lorleza_workspace") ? ((OptionSetValue)cd.GetAttributeValue<AliasedValue>("conn.lorleza_workspace").Value).Value : 0,
                        teamfolder = cd.Attributes.Contains("conn.lorleza_teamfolder") ? (string)cd.GetAttributeValue<AliasedValue>("conn.lorleza_teamfolder").Value : string.Empty,
                    };

                    childDict.Add("Connector", conObj);

                    // Dictionary.Add throws when two rows share an entity name; that
                    // ArgumentException is rewrapped and stops the page. A null entity name
                    // becomes the empty-string key.
                    parentDict.Add((Convert.ToString(childDict["lorleza_entityname"])).ToLower(), childDict);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited From : {0}. Error {1}", GMN, ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From : {0}. Error {1}", GMN, ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return parentDict;
        }

        /// <summary>
        /// Builds the FetchXML that joins the bulk migration job to its connector, the connector's
        /// SharePoint site and the entity configurations using that connector. Only string building
        /// happens here, so the catch blocks have little that can reach them.
        /// </summary>
        private string CreateFetchForEntityConfiguration(WorkflowConfig config, string bmjId)
        {
            string GMN = "CreateFetchForEntityConfiguration";

            string FetchXml = string.Empty;
            try
            {

                // The connector and entity configuration joins are inner and filtered to statecode
                // 0; the SharePoint site join is outer, so connectors without a site still return
                // rows with empty site columns.
                FetchXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true' alias='main' >"
                                        + "<entity name='lorleza_bulkmigrationjob' >"
                                         + "<attribute name='lorleza_bulkmigrationjobid' />"
                                         + "<attribute name='lorleza_connectorid' />"
                                         + "<attribute name='createdon' />"
                                         + "<order attribute='createdon' descending='false' />"
                                         + "<filter type='and' >"
                                          + "<condition attribute='lorleza_bulkmigrationjobid' operator='eq' value='" + bmjId + "' />"
                                         + "</filter>"
                                         + "<link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connectorid' link-type='inner' alias='conn' >"
                                          + "<attribute name='lorleza_storagename' />"
                                          + "<attribute name='lorleza_sharepointsite' />"
                                          + "<attribute name='lorleza_name' />"
                                          + "<attribute name='lorleza_connectortype' />"
                                          + "<attribute name='lorleza_passwordsecret' />"
                                          + "<attribute name='lorleza_filesize' />"
                                          + "<attribute name='lorleza_id' />"
                                          + "<attribute name='lorleza_authtype' />"
                                          + "<attribute name='lorleza_accesstoken' />"
                                          + "<attribute name='lorleza_connectorid' />"
                                          + "<filter type='and' >"
                                           + "<condition attribute='statecode' operator='eq' value='0' />"
                                          + "</filter>"
                                          + "<link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' alias='ah' link-type='outer'>"
                                           + "<attribute name='absoluteurl' />"
                                           + "<attribute name='sharepointsiteid' />"
                                          + "</link-entity>"
                                          + "<link-entity name='lorleza_entityconfiguration' from='lorleza_connector' to='lorleza_connectorid' link-type='inner' alias='aliasEntConf' >"
                                           + "<attribute name='createdon' />"
                                           + "<attribute name='lorleza_folderpathschema' />"
                                           + "<attribute name='lorleza_folderpath' />"
                                           + "<attribute name='lorleza_entityname' />"
                                           + "<attribute name='lorleza_connector' />"
                                           + "<attribute name='lorleza_automoveattachments' />"
                                           + "<attribute name='lorleza_entityconfigurationid' />"
                                           + "<attribute name='lorleza_primaryname' />"
                                           + "<attribute name='lorleza_hierarchytype' />"
                                           + "<attribute name='lorleza_hierarchyfield' />"

                                           + "<order attribute='createdon' descending='true' />"
                                           + "<filter type='and'>"
                                            + "<condition attribute='statecode' operator='eq' value='0' />"
                                              + "</filter>"
                                         + "</link-entity>"
                                        + "</link-entity>"
                                       + "</entity>"
                                      + "</fetch>";

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited From : {0}. Error {1}", GMN, ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited From : {0}. Error {1}", GMN, ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return FetchXml;
        }


        #region Required Properties
        /// <summary>
        /// Set by each query method from the result's MoreRecords flag; the calling workflow can
        /// test it to decide whether to run the step again.
        /// </summary>
        [RequiredArgument]
        [Output("Has More Records")]
        public OutArgument<bool> HasMoreRecords { get; set; }

        /// <summary>
        /// Carries the paging cookie between runs: read once in ReadAttributesOfBulkMigration and
        /// written only when another page exists.
        /// </summary>
        [RequiredArgument]
        [Input("Page Cookie Input")]
        [Output("Page Cookie Output")]
        public InOutArgument<string> PageCookies { get; set; }

        /// <summary>
        /// Receives the running total computed as Number Of Record Processed plus the size of the
        /// current page.
        /// </summary>
        [RequiredArgument]
        [Output("Number Of Record Processed")]
        public OutArgument<int> noOfRecordsProcessed { get; set; }

        /// <summary>
        /// Used as the FetchXML count, i.e. the number of records fetched per run.
        /// </summary>
        [RequiredArgument]
        [Input("Proccess Records")]
        public InArgument<int> ProccessRecords { get; set; }

        /// <summary>
        /// Previous running total; the step adds this run's page size to it and writes the result
        /// to the output above.
        /// </summary>
        [RequiredArgument]
        [Input("Number Of Record Processed")]
        public InArgument<int> NumberOfRecordProcessed { get; set; }

        [RequiredArgument]
        [Input("Current Iteration")]
        public InArgument<int> CurrentIteration { get; set; }

        /// <summary>
        /// The number of days, weeks, months or years for operators 1 to 4; ignored by operators 5
        /// and 6.
        /// </summary>
        [RequiredArgument]
        [Input("Value")]
        public InArgument<int> Value { get; set; }

        [RequiredArgument]
        [Input("Total Record Processed")]
        public InArgument<int> TotalRecordProcessed { get; set; }

        /// <summary>
        /// Used as the FetchXML page number, and a value of 1 is the only case in which document
        /// locations are created.
        /// </summary>
        [RequiredArgument]
        [Input("Total Iteration")]
        public InArgument<int> TotalIteration { get; set; }

        [RequiredArgument]
        [Input("Max Allowed Iteration")]
        public InArgument<int> MaxAllowedIteration { get; set; }

        /// <summary>
        /// Option set value 1 selects notes, 2 emails and 3 sales literature items, both for the
        /// query and the child workflow chosen.
        /// </summary>
        [RequiredArgument]
        [Input("For")]
        [AttributeTarget("lorleza_bulkmigrationjob", "lorleza_for")]
        public InArgument<OptionSetValue> For { get; set; }

        /// <summary>
        /// Option set value 1 to 6 chooses the createdon condition built by
        /// CreateConditionForFetchXml.
        /// </summary>
        [RequiredArgument]
        [Input("Operator")]
        [AttributeTarget("lorleza_bulkmigrationjob", "lorleza_operator")]
        public InArgument<OptionSetValue> Operator { get; set; }

        [RequiredArgument]
        [Input("Schedule Date")]
        public InArgument<DateTime> ScheduleDate { get; set; }

        [RequiredArgument]
        [Input("Next Run Date")]
        public InArgument<DateTime> NextRunDate { get; set; }

        /// <summary>
        /// Lower bound used only by the range operator 6.
        /// </summary>
        [RequiredArgument]
        [Input("Process From")]
        public InArgument<DateTime> ProcessFrom { get; set; }

        /// <summary>
        /// Upper bound for operators 5 and 6, moved forward by 11 hours 59 minutes before use.
        /// </summary>
        [RequiredArgument]
        [Input("Process Till")]
        public InArgument<DateTime> ProcessTill { get; set; }

        [RequiredArgument]
        [Input("Bulk Migration Job")]
        [ReferenceTarget("lorleza_bulkmigrationjob")]
        public InArgument<EntityReference> BulkMigrationJobRecord { get; set; }
        #endregion
    }
}
