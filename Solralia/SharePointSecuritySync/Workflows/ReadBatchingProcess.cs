/*
 * Runs one slice of a batched sync job per call as a custom workflow step and reports back whether
 * the workflow should loop again. Execute gates the run on the caller's role and license, then
 * ReadAttributesOfBatching loads the step's inputs and the sync status record, whose
 * lorleza_entityname value picks one of nine handlers. Most handlers treat the 1-based
 * ProccessRecords input either as a FetchXML page number or as an index into the deserialized
 * ActionDetails JSON. They do that one unit through PerformBatchingAction and write
 * HasMoreRecords, the next index into OutParProccessRecords and, for paged queries, PageCookies. A
 * handler that reaches the end updates the sync status record's state and status reason, and a
 * failure clears HasMoreRecords, writes a different state and reason pair, and ends in an error
 * log rather than a thrown exception.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml;
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace Solralia.SharePointSecuritySync.Workflows
{
    #region Run The batching Process
    /// <summary>
    /// Read the batching Process after completion of delay duration
    /// <return name="HasMoreRecords">boolean</return>
    /// <return name="PageCookies">string</return>
    /// <return name="OutParProccessRecords">integer</return>
    /// <param name="ProccessRecords">integer</param>
    /// <param name="TotalIterations">integer</param>
    /// <param name="NumberOfRecordProcessed">integer</param>
    /// <param name="CurrentIteration">integer</param>
    /// <param name="MaxAllowedIteration">integer</param>
    /// <param name="NextRunDate">dateTime</param>
    /// <param name="FetchXml">string</param>
    /// <param name="ActionDetails">string</param>
    /// <param name="SyncStatusRecord">SyncStatus</param>
    /// </summary>

    public class ReadBatchingProcess : CodeActivity
    {
        #region Input Output Parameters

        #region Outputs

        //Required Boolean type Output Parameter to Check if it has more records to read in batching.
        [Output("Has More Records"), RequiredArgument]
        public OutArgument<bool> HasMoreRecords { get; set; }

        //Required String type Output Parameter to get the paging cookie.
        [Input("Page Cookie Input"), Output("Page Cookie Output"), RequiredArgument]
        public InOutArgument<string> PageCookies { get; set; }

        //Required Integer type Output Parameter to Assign number of records processed.
        [Output("Proccess Records"), RequiredArgument]
        public OutArgument<int> OutParProccessRecords { get; set; }
        #endregion

        #region Input

        //Required Integer type Argument for getting the records processed.
        [RequiredArgument, Input("Proccess Records")]
        public InArgument<int> ProccessRecords { get; set; }

        //Required Integer type Argument for getting the Total Iterations.
        [RequiredArgument, Input("Total Iterations")]
        public InArgument<int> TotalIterations { get; set; }

        //Required Integer type Argument for getting the Number of record to be processed.
        [RequiredArgument, Input("Number Of Record To Processed")]
        public InArgument<int> NumberOfRecordProcessed { get; set; }

        //Required Integer type Argument for getting the Current Iteration.
        [RequiredArgument, Input("Current Iteration")]
        public InArgument<int> CurrentIteration { get; set; }

        //Required Integer type Argument for getting the Max Allowed Iteration.
        [RequiredArgument, Input("Max Allowed Iteration")]
        public InArgument<int> MaxAllowedIteration { get; set; }

        //Required DateTime type Argument for getting the Next run Date.
        [RequiredArgument, Input("Next Run Date")]
        public InArgument<DateTime> NextRunDate { get; set; }

        //Required String type Argument for fetching the xml.
        [RequiredArgument, Input("Fetch XML")]
        public InArgument<string> FetchXml { get; set; }

        //Required String type Argument for getting the action details.
        [RequiredArgument, Input("Action Details")]
        public InArgument<string> ActionDetails { get; set; }

        //Required EntityReference Type Argument like Sync Status Entity Reference
        [RequiredArgument, Input("SyncStatus"), ReferenceTarget("lorleza_sss_syncstatus")]
        public InArgument<EntityReference> SyncStatusRecord { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// Workflow runtime entry point. The batching work runs only when
        /// Utility.checkedLoggedInUserRole returns a collection with at least one entity; a null or
        /// empty result ends the step with no output set and no error log written here.
        /// Utility.ValidateLicense is called before InitiateProcess, so anything it throws stops
        /// the run before the sync status record is read or changed, and is then logged by the
        /// catch blocks below.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            string logMethodName = "Execute ";
            WorkflowConfig config = null;
            Guid contextRecordId;
            // One StringBuilder collects trace text for the whole run; it is passed by ref through
            // every helper so the catch blocks here can attach the full trace to the error log,
            // not just the failing method's part.
            StringBuilder traceLog = new StringBuilder();
            string contextEntityName;
            EntityCollection loggedInUserRole = null;
            // Every exception type is caught below and turned into a Utility.CreateErrorLog call;
            // none is rethrown, so outputs already set by a handler or by the failure path in
            // ReadAttributesOfBatching are what the workflow receives.
            try
            {
                //Getting the data from the context.
                config = new WorkflowConfig(executionContext);
                contextRecordId = config.WorkflowContext.PrimaryEntityId;
                contextEntityName = config.WorkflowContext.PrimaryEntityName;
                Utility.SetTrace($"contextRecordId- {contextRecordId}", config, ref traceLog);
                Utility.SetTrace($"contextEntityName- {contextEntityName}", config, ref traceLog);
                // The returned collection is used only as a gate; its contents are not read
                // further.
                loggedInUserRole = Utility.checkedLoggedInUserRole(config, ref traceLog);
                if (loggedInUserRole != null && loggedInUserRole.Entities.Count > 0)
                {
                    Utility.ValidateLicense(config);
                    InitiateProcess(config, contextRecordId, contextEntityName, executionContext, ref traceLog);
                }
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}.", config, ref traceLog);
                // The logged message prefers the inner exception's text. Every helper on the way
                // up rethrows a new InvalidPluginExecutionException built from a message string
                // alone, so one arriving here through InitiateProcess has no InnerException and
                // its own Message, already the deepest text found on the way up, is what gets
                // logged.
                var message1 = exc.InnerException != null && exc.InnerException.Message != null
                        ? exc.InnerException.Message
                        : exc.Message;
                Utility.CreateErrorLog(logMethodName, message1, (int)ErrorLogStatus.Error, traceLog.ToString(), config);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                // Platform faults thrown directly in this method are logged the same way; the
                // three catch blocks differ only in the exception type they match.
                Utility.SetTrace($"Exited from {logMethodName}.", config, ref traceLog);
                var message1 = exc.InnerException != null && exc.InnerException.Message != null
                        ? exc.InnerException.Message
                        : exc.Message;
                Utility.CreateErrorLog(logMethodName, message1, (int)ErrorLogStatus.Error, traceLog.ToString(), config);
            }
            catch (Exception exc)
            {
                // Any other exception type lands here and is handled exactly like the two blocks
                // above.
                Utility.SetTrace($"Exited from {logMethodName}.", config, ref traceLog);
                var message1 = exc.InnerException != null && exc.InnerException.Message != null
                        ? exc.InnerException.Message
                        : exc.Message;
                Utility.CreateErrorLog(logMethodName, message1, (int)ErrorLogStatus.Error, traceLog.ToString(), config);
            }

        }

        /// <summary>
        /// initiate the process of batching.
        /// </summary>
        /// <param name="config">Workflow config.</param>
        /// <param name="_currentRecordId">current record id</param>
        /// <param name="_currentEntityName">entity on which rule applied</param>
        private void InitiateProcess(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, CodeActivityContext executionContext, ref StringBuilder traceLog)
        {
            // Thin wrapper around ReadAttributesOfBatching whose only extra effect is converting
            // any failure into an InvalidPluginExecutionException with a plain message for Execute
            // to log.
            string logMethodName = "InitiateProcess : ";
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                ReadAttributesOfBatching(config, executionContext, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                // The new exception carries only the message text, preferring the inner
                // exception's; the original exception object, its type and stack trace are not
                // attached. Every helper in this class repeats this rethrow in each of its three
                // catch blocks, so a failure deep in a handler reaches Execute as a single message
                // string.
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }

        /// <summary>
        /// Loads inputs and the sync status record, then runs the handler chosen by the record's
        /// entity name. The locals are declared up front with defaults because WorkOnSyncStatusData
        /// fills them through ref parameters, and the catch blocks below read proccessedRecords and
        /// syncStatus even when loading stopped partway.
        /// </summary>
        private void ReadAttributesOfBatching(WorkflowConfig config, CodeActivityContext executionContext, ref StringBuilder traceLog)
        {
            string logMethodName = "ReadAttributesOfBatching";
            int proccessedRecords = default(int);
            int numberofRecordProcessed = default(int);
            // Always passed to the handlers as 0 and by value; each handler computes its own next
            // index from proccessedRecords, and a handler path that never assigns it keeps this 0.
            int recordCountProcessed = default(int);
            int currentIteration = 0;
            int totalIteration = default(int);
            int maxAllowedIteration = default(int);
            // Failure-path codes for UpdateSyncStatusEntityRecord, whose argument order is (id,
            // status reason, state): statusStopped goes in as the status reason and statusRunning,
            // value 1, as the state code.
            int statusRunning = 1;
            int statusStopped = 966620002;

            string pageCookie = null;
            string fetchXml = string.Empty;
            string actionDetails = string.Empty;

            DateTime runDate = DateTime.MinValue;
            DateTime nextRunDate = DateTime.MinValue;
            EntityReference syncStatus = null;
            EntityCollection syncStatusColl = null;
            EntityReference entityConfiguration = null;
            EntityReference syncStatusParent = null;
            string entityName = string.Empty;
            string connectorId = string.Empty;
            // One PerformBatchingAction instance is passed to every handler; the child document
            // location handler replaces its own copy of the reference with a new instance before
            // use.
            PerformBatchingAction batchingAction = new PerformBatchingAction();
            OptionSetValue message = null;
            List<Users> userList = new List<Users>();
            try
            {
                // Must run before the switch: it is the only place entityName, message,
                // connectorId, syncStatus and the other locals get their values.
                WorkOnSyncStatusData(ref runDate, ref proccessedRecords, ref numberofRecordProcessed, ref currentIteration, ref totalIteration, ref maxAllowedIteration, ref pageCookie, ref fetchXml, ref actionDetails, ref syncStatus, ref syncStatusColl, ref entityName, ref entityConfiguration, ref connectorId, ref syncStatusParent, ref message, executionContext, config, ref traceLog);
                // An empty entityName, which WorkOnSyncStatusData yields when the record has no
                // lorleza_entityname, skips dispatch; the step then ends without setting
                // HasMoreRecords or OutParProccessRecords and without touching the sync status
                // record.
                if (entityName != string.Empty)
                {
                    // Matching is exact and case-sensitive, as with any C# string switch; a value
                    // not listed here falls through with the same effect as an empty name.
                    switch (entityName)
                    {
                        // Child document location work waits on a parent sync status record and
                        // lets PerformBatchingAction decide whether more remains, instead of
                        // comparing counters.
                        case "sharepointdocumentlocation":
                            Utility.SetTrace($"Inside {logMethodName} For Child Document Location", config, ref traceLog);
                            WorkOnChildDocumentLocation(proccessedRecords, numberofRecordProcessed, recordCountProcessed, syncStatus, syncStatusParent, actionDetails, fetchXml, syncStatusColl, entityConfiguration, batchingAction, executionContext, message, config, ref traceLog);
                            break;
                        // Business units are paged three per run, with ProccessRecords used as the
                        // page number and the entity configuration taken from the sync status
                        // record.
                        case "lorleza_entityconfiguration":
                            WorkOnParentDocumentLocation(proccessedRecords, numberofRecordProcessed, recordCountProcessed, currentIteration, pageCookie, syncStatus, actionDetails, fetchXml, entityConfiguration, batchingAction, executionContext, config, ref traceLog);
                            break;
                        // Variant of the branch above that walks a JSON list of entity
                        // configurations, taking the list index from ProccessRecords and the page
                        // number from the batching record.
                        case "lorleza_entityconfigurationmodifyrole":
                            WorkOnParentDocumentLocationModifyRole(proccessedRecords, numberofRecordProcessed, recordCountProcessed, currentIteration, pageCookie, syncStatus, actionDetails, fetchXml, entityConfiguration, batchingAction, executionContext, config, ref traceLog);
                            break;
                        // Security role changes, dispatched further on the lorleza_message option
                        // value.
                        case "role":
                            WorkOnSecurityRole(proccessedRecords, numberofRecordProcessed, recordCountProcessed, message, syncStatus, actionDetails, batchingAction, executionContext, config, ref traceLog);
                            break;
                        // Role association for one user, one entity entry per run, with the
                        // connector taken from the sync status record.
                        case "systemuser":
                            WorkOnSystemUser(proccessedRecords, numberofRecordProcessed, recordCountProcessed, message, syncStatus, actionDetails, connectorId, batchingAction, executionContext, config, ref traceLog);
                            break;
                        // Team membership changes: one team member per run, each given the team's
                        // roles.
                        case "team":
                            WorkOnTeams(proccessedRecords, numberofRecordProcessed, recordCountProcessed, message, syncStatus, actionDetails, connectorId, batchingAction, executionContext, config, ref traceLog);
                            break;
                        // User records are paged 200 per run from the incoming FetchXML.
                        case "updateusers":
                            WorkOnUpdateUsers(proccessedRecords, numberofRecordProcessed, recordCountProcessed, message, syncStatus, actionDetails, currentIteration, pageCookie, fetchXml, batchingAction, executionContext, config, ref traceLog);
                            break;
                        // One related record per run from the ActionDetails relatedEntity list.
                        case "sharerecord":
                            WorkOnShareRecord(proccessedRecords, numberofRecordProcessed, recordCountProcessed, message, syncStatus, actionDetails, currentIteration, pageCookie, fetchXml, batchingAction, executionContext, config, ref traceLog);
                            break;
                        // Single-run update of users' connection details that completes the sync
                        // status in the same call.
                        case "updateusersconndetails":
                            WorkOnUpdateUsersConnectionDetails(proccessedRecords, numberofRecordProcessed, recordCountProcessed, message, syncStatus, actionDetails, currentIteration, pageCookie, fetchXml, batchingAction, executionContext, config, ref traceLog);
                            break;
                    }
                }
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace("Exited From : " + logMethodName, config, ref traceLog);
                // Whatever a handler had set, the failure path tells the workflow to stop looping
                // and returns the index the step was called with rather than an advanced one;
                // proccessedRecords is still 0 if the failure happened before the inputs were
                // read.
                HasMoreRecords.Set(executionContext, false);
                OutParProccessRecords.Set(executionContext, proccessedRecords);
                // Outputs are set before this update so they stay in place even if the update
                // itself throws, in which case that new exception replaces the one being handled
                // and the rethrow below does not run.
                UpdateSyncStatusEntityRecord(syncStatus.Id, statusStopped, statusRunning, config, ref traceLog);
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null) ? exc.InnerException.Message : exc.Message);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace("Exited From : " + logMethodName, config, ref traceLog);
                HasMoreRecords.Set(executionContext, false);
                OutParProccessRecords.Set(executionContext, proccessedRecords);
                UpdateSyncStatusEntityRecord(syncStatus.Id, statusStopped, statusRunning, config, ref traceLog);
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null)
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace("Exited From : " + logMethodName, config, ref traceLog);
                HasMoreRecords.Set(executionContext, false);
                OutParProccessRecords.Set(executionContext, proccessedRecords);
                UpdateSyncStatusEntityRecord(syncStatus.Id, statusStopped, statusRunning, config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }

        #region WorkOnReadBatchingEntity
        /// <summary>
        /// Read the input arguments of the batching process
        /// </summary>
        /// <param name="runDate">next run date</param>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="currentIteration">current iteration</param>
        /// <param name="totalIteration">total iterations</param>
        /// <param name="maxAllowedIteration">max allowed iterations</param>
        /// <param name="pageCookie">paging cookie</param>
        /// <param name="fetchXml">fetchxml</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        private void WorkOnReadBatchingEntity(ref DateTime runDate, ref int proccessedRecords, ref int numberofRecordProcessed, ref int currentIteration, ref int totalIteration, ref int maxAllowedIteration, ref string pageCookie, ref string fetchXml, ref string actionDetails, ref EntityReference syncStatus, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Copies every workflow input into the caller's locals. Reading an InArgument has no
            // side effects, so the order of these reads does not matter; each value is read once
            // here and later code mostly works with these copies.
            string logMethodName = "WorkOnReadBatchingEntity";
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                runDate = NextRunDate.Get(executionContext);
                // ProccessRecords is 1-based: most handlers use it as a page number or, minus one,
                // as an index into a JSON list, so a value of 0 makes those list indexers throw.
                proccessedRecords = ProccessRecords.Get(executionContext);
                // NumberOfRecordProcessed is the end marker that the counter-based handlers
                // compare with ProccessRecords to decide completion; the two paged handlers and
                // the share-record handler decide by other means.
                numberofRecordProcessed = NumberOfRecordProcessed.Get(executionContext);
                totalIteration = TotalIterations.Get(executionContext);
                currentIteration = CurrentIteration.Get(executionContext);
                maxAllowedIteration = MaxAllowedIteration.Get(executionContext);
                // PageCookies is in/out: the value read here is whatever cookie the workflow
                // passes in, possibly null, in which case CreateXml adds no paging-cookie
                // attribute.
                pageCookie = PageCookies.Get(executionContext);
                syncStatus = SyncStatusRecord.Get(executionContext);
                // Base FetchXML for the paged handlers; page, count and paging-cookie attributes
                // are added to its root element by CreateXml.
                fetchXml = FetchXml.Get(executionContext);
                // Raw JSON; each handler deserializes it into its own shape, a single
                // ActionDetails object in most branches and a List<ActionDetails> in the
                // modify-role branch.
                actionDetails = ActionDetails.Get(executionContext);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        #region WorkOnSyncStatusData
        /// <summary>
        /// Read all values of the SyncStatus entity
        /// </summary>
        /// <param name="runDate"></param>
        /// <param name="proccessedRecords"></param>
        /// <param name="numberofRecordProcessed"></param>
        /// <param name="currentIteration"></param>
        /// <param name="totalIteration"></param>
        /// <param name="maxAllowedIteration"></param>
        /// <param name="pageCookie"></param>
        /// <param name="fetchXml"></param>
        /// <param name="actionDetails"></param>
        /// <param name="syncStatus"></param>
        /// <param name="syncStatusColl"></param>
        /// <param name="entityName"></param>
        /// <param name="entityConfiguration"></param>
        /// <param name="connectorId"></param>
        /// <param name="syncStatusParent"></param>
        /// <param name="message"></param>
        /// <param name="executionContext"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        private void WorkOnSyncStatusData(ref DateTime runDate, ref int proccessedRecords, ref int numberofRecordProcessed, ref int currentIteration, ref int totalIteration, ref int maxAllowedIteration, ref string pageCookie, ref string fetchXml , ref string actionDetails, ref EntityReference syncStatus, ref EntityCollection syncStatusColl, ref string entityName, ref EntityReference entityConfiguration, ref string connectorId, ref EntityReference syncStatusParent, ref OptionSetValue message, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Loads the step inputs, then reads the sync status record named by the
            // SyncStatusRecord input and extracts the fields that steer dispatch and the handlers.
            // Only Entities[0] is read; the query filters on the record's primary key, so at most
            // one row comes back.
            string logMethodName = "WorkOnSyncStatusData";
            int status = 966620002;
            int statusCode = 1;
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                // Inputs are read first because syncStatus, needed for the query below, comes from
                // them.
                WorkOnReadBatchingEntity(ref runDate, ref proccessedRecords, ref numberofRecordProcessed, ref currentIteration, ref totalIteration, ref maxAllowedIteration, ref pageCookie, ref fetchXml , ref actionDetails, ref syncStatus, executionContext, config, ref traceLog);
                Utility.SetTrace("All attributes got succesfully", config, ref traceLog);
                Utility.SetTrace($"Inside {logMethodName} proccessedRecords {proccessedRecords}", config, ref traceLog);
                Utility.SetTrace($"syncStatus {SyncStatusRecord.Get(executionContext)} {syncStatus} {syncStatus.Id}", config, ref traceLog);
                syncStatusColl = RetrieveSyncStatusRecord(syncStatus.Id, config, ref traceLog);
                Utility.SetTrace($"Inside {logMethodName} {syncStatusColl.Entities.Count}", config, ref traceLog);
                // The platform leaves empty columns out of retrieved rows, so each field is
                // checked with Contains and falls back: entityName to an empty string, which makes
                // the dispatcher do nothing, and the references and message to null.
                entityName = syncStatusColl.Entities[0].Contains("lorleza_entityname") ? syncStatusColl.Entities[0].GetAttributeValue<string>("lorleza_entityname") : string.Empty;
                Utility.SetTrace($"entityName {logMethodName} {entityName}", config, ref traceLog);
                entityConfiguration = syncStatusColl.Entities[0].Contains("lorleza_entityconfiguration") ? syncStatusColl.Entities[0].GetAttributeValue<EntityReference>("lorleza_entityconfiguration") : null;
                // connectorId is the connector's Guid as a string, or null; only the systemuser
                // and team handlers use this value, while the other handlers read a connector id
                // from the ActionDetails JSON.
                connectorId = syncStatusColl.Entities[0].Contains("lorleza_connector") ? syncStatusColl.Entities[0].GetAttributeValue<EntityReference>("lorleza_connector").Id.ToString() : null;
                // Parent sync status reference; only the child document location handler reads it,
                // to decide whether it may proceed.
                syncStatusParent = syncStatusColl.Entities[0].Contains("lorleza_syncstatus") ? syncStatusColl.Entities[0].GetAttributeValue<EntityReference>("lorleza_syncstatus") : null;
                Utility.SetTrace("syncStatusParent", config, ref traceLog);
                // message stays null when the option set is empty; the role, team and share-record
                // handlers read message.Value and therefore need it present.
                message = syncStatusColl.Entities[0].Attributes.Contains("lorleza_message") ? syncStatusColl.Entities[0].GetAttributeValue<OptionSetValue>("lorleza_message") : null;
                Utility.SetTrace($"Inside {logMethodName}: Message : {message} {message?.Value}", config, ref traceLog);

            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work for update child document location
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="syncStatusParent">parent syncstatus record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="fetchXml">fetchxml</param>
        /// <param name="syncStatusColl">syncstatus rec</param>
        /// <param name="entityConfiguration">record on which rule applied</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="message">message</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnChildDocumentLocation
        private void WorkOnChildDocumentLocation(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, EntityReference syncStatus, EntityReference syncStatusParent, string actionDetails, string fetchXml, EntityCollection syncStatusColl, EntityReference entityConfiguration, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, OptionSetValue message, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Handles one child document location run. Work happens only after
            // RetrieveParentSyncStatusReason confirms the parent sync status carries the 966620003
            // status reason; otherwise this record is set to pausedStatusCode with state 0, and
            // neither HasMoreRecords nor OutParProccessRecords is set on that path.
            string logMethodName = "WorkOnChildDocumentLocation";
            bool pausedStatusReason = false;
            int activeCode = default(int);
            // The codes pair up as (status reason, state) for UpdateSyncStatusEntityRecord:
            // statusRunning with activeCode 0 while working, completedReasonCode with
            // completedStatusCode 1 when done, pausedStatusCode with activeCode 0 while waiting.
            // completedReasonCode is the same value the parent check filters on.
            int completedStatusCode = 1;
            int pausedStatusCode = 966620001;
            int completedReasonCode = 966620003;
            int stoppedStatusCode = 966620002;
            int statusRunning = 966620000;
            bool hasMoreRecord = false;
            ActionDetails actionDetailsJson = null;
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                pausedStatusReason = RetrieveParentSyncStatusReason(syncStatusParent.Id, config, ref traceLog);
                if (pausedStatusReason)
                {
                    // The record is marked as running before the call to AssignGroupToFolderInSP;
                    // if that call throws, ReadAttributesOfBatching overwrites this with its
                    // failure pair.
                    UpdateSyncStatusEntityRecord(syncStatus.Id, statusRunning, activeCode, config, ref traceLog);
                    actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                    Utility.SetTrace($"Inside {logMethodName} actionDetailsJson {actionDetailsJson.entityName}", config, ref traceLog);
                    Utility.SetTrace($"entityConfiguration {entityConfiguration} ", config, ref traceLog);
                    Utility.SetTrace($"entityConfiguration id {entityConfiguration.Id} ", config, ref traceLog);
                    Guid entityConfigurationId = entityConfiguration.Id;
                    Utility.SetTrace($"entityConfiguration got {_batchingAction}", config, ref traceLog);
                    // A new PerformBatchingAction replaces the shared instance for this call and
                    // for UpdateBatchingRecordWithCurrentItreation below.
                    _batchingAction = new PerformBatchingAction();
                    // Unlike the counter-based handlers, HasMoreRecords here is exactly what
                    // AssignGroupToFolderInSP returns; proccessedRecords, the entity configuration
                    // id and message are forwarded to it.
                    hasMoreRecord = _batchingAction.AssignGroupToFolderInSP(actionDetailsJson, syncStatusColl, entityConfigurationId, fetchXml, proccessedRecords, message, config);
                    Utility.SetTrace($"hasMoreRecord 1 {hasMoreRecord} ", config, ref traceLog);
                    HasMoreRecords.Set(executionContext, hasMoreRecord);
                    Utility.SetTrace($"hasMoreRecord {hasMoreRecord} ", config, ref traceLog);
                    #region Logic To complete and start another batching process
                    // Completion check. Example: 4 of 4 sets the record to completedReasonCode
                    // with state 1, then the else below outputs 4; HasMoreRecords still comes from
                    // the call above, not from this comparison.
                    if (proccessedRecords == numberofRecordProcessed)
                    {
                        UpdateSyncStatusEntityRecord(syncStatus.Id, completedReasonCode, completedStatusCode, config, ref traceLog);
                    }

                    // To Continue the process for multiple records
                    if (proccessedRecords < numberofRecordProcessed)
                    {
                        // Example: 2 of 4 outputs 3 for the next run and calls
                        // UpdateBatchingRecordWithCurrentItreation, which happens only on this
                        // advancing path.
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                        Utility.SetTrace($" depth {config.WorkflowContext.Depth}", config, ref traceLog);
                        _batchingAction.UpdateBatchingRecordWithCurrentItreation(config, ref traceLog);

                    }
                    else
                    {
                        Utility.SetTrace($"proccessedRecords 1 {proccessedRecords} ", config, ref traceLog);
                        // Reached for the final item and also when proccessedRecords already
                        // exceeds numberofRecordProcessed, for example 5 of 4; the index is
                        // returned unchanged, and in the latter case no completion update is made.
                        OutParProccessRecords.Set(executionContext, proccessedRecords);
                    }
                }
                else
                {
                    Utility.SetTrace($"pausedStatusCode 1 {pausedStatusCode} ", config, ref traceLog);
                    // Waiting path: only the sync status record changes.
                    UpdateSyncStatusEntityRecord(syncStatus.Id, pausedStatusCode, activeCode, config, ref traceLog);
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                // Unlike most helpers, these catch blocks also copy the message into the trace
                // before rethrowing, so it reaches the error log's trace text as well as its
                // message.
                Utility.SetTrace(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message, config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                Utility.SetTrace(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message, config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                Utility.SetTrace(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message, config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work On Parent Document Location
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="currentIteration">current iteration</param>
        /// <param name="pageCookie">paging cookie</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="fetchXml">fetchxml</param>
        /// <param name="entityConfiguration">record on which rule applied</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnParentDocumentLocation
        private void WorkOnParentDocumentLocation(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, int currentIteration, string pageCookie, EntityReference syncStatus, string actionDetails, string fetchXml, EntityReference entityConfiguration, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Handles one page of business units for the entity configuration on the sync status
            // record. ProccessRecords is the page number and the page size is three, set in
            // GetBusinessUnits; a group is created for each business unit returned, and the step
            // advances only when this page was full and the query reported more rows.
            string logMethodName = "WorkOnParentDocumentLocation";
            // Used as (reason, state) pairs for UpdateSyncStatusEntityRecord: 'stopped' is passed
            // as the status reason and 'completed' as state 1.
            int completed = 1;
            int stopped = 966620003;
            int active = 966620002;
            string connectorId = string.Empty;
            EntityCollection businessUnits = null;
            ActionDetails actionDetailsJson = null;
            string[] accessRights = { "read", "write" };
            #region Last Iteration of process 
            string testRecord = string.Empty;

            #endregion
            #region Get Business Unit and set groups and permission to Folder in SP along with creation of entity record in CRM
            try
            {
                Utility.SetTrace($"Inside {logMethodName} For Parent Document Location", config, ref traceLog);
                actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                Utility.SetTrace($" deserialize actionDetails {actionDetailsJson}", config, ref traceLog);
                // The connector here comes from the JSON, not from the sync status record's
                // connector field.
                connectorId = actionDetailsJson.connectorId;
                // GetBusinessUnits also sets PageCookies and HasMoreRecords as side effects, and
                // the condition below reads HasMoreRecords back, so this call must come first.
                businessUnits = GetBusinessUnits(fetchXml, proccessedRecords, currentIteration, pageCookie, executionContext, config, ref traceLog);
                if (businessUnits != null)
                {
                    for (int i = 0; i < businessUnits.Entities.Count; i++)
                    {
                        // i is the business unit's position within this page, 0 to 2, passed
                        // together with the page number.
                        _batchingAction.CreateGroupForBusinessUnit(businessUnits.Entities[i].Id, entityConfiguration.Id, proccessedRecords, connectorId, i, config, ref traceLog);
                    }
                    // Both branches do the same thing: advance when the page was full and more
                    // rows exist. Example: page 1 returns 3 with more, so OutParProccessRecords
                    // becomes 2; page 2 returns 1, so the status is set to completion and
                    // OutParProccessRecords is not set. With exactly 3 business units, page 1 is
                    // full but reports no more, so the job completes at once.
                    if (proccessedRecords == 1 && businessUnits.Entities.Count == 3 && HasMoreRecords.Get(executionContext))
                    {
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                    }
                    else if (proccessedRecords != 1 && businessUnits.Entities.Count == 3 && HasMoreRecords.Get(executionContext))
                    {
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                    }
                    else
                    {
                        // A short page, or a full page with no further rows, ends the job.
                        UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                    }
                }
                else
                {
                    Guid currentRecordId = config.WorkflowContext.PrimaryEntityId;
                    // Reached only if GetBusinessUnits hands back null; treated as the end of the
                    // job.
                    UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Work On Parent Document Location
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="currentIteration">current iteration</param>
        /// <param name="pageCookie">paging cookie</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="fetchXml">fetchxml</param>
        /// <param name="entityConfiguration">record on which rule applied</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnParentDocumentLocation
        private void WorkOnParentDocumentLocationModifyRole(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, int currentIteration, string pageCookie, EntityReference syncStatus, string actionDetails, string fetchXml, EntityReference entityConfiguration, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Walks a JSON list of entity configurations, running every page of business units for
            // one entry before moving to the next. ProccessRecords selects the entry, 1-based, and
            // the page number lives on the lorleza_sss_batching record keyed by the workflow's
            // primary entity. Example with two entries and four business units: page 1 returns 3
            // with more, so page 2 is stored and entry 1 is output again; page 2 returns 1, so
            // entry 2 is output and the page reset to 1.
            string logMethodName = "WorkOnParentDocumentLocationModifyRole";
            int completed = 1;
            int stopped = 966620003;
            int active = 966620002;
            string connectorId = string.Empty;
            EntityCollection businessUnits = null;
            List<ActionDetails> listActionDetails = new List<ActionDetails>();
            string[] accessRights = { "read", "write" };
            #region Last Iteration of process 
            string testRecord = string.Empty;

            #endregion
            #region Get Business Unit and set groups and permission to Folder in SP along with creation of entity record in CRM
            try
            {
                Utility.SetTrace($"Inside {logMethodName} For Parent Document Location", config, ref traceLog);
                // Here ActionDetails must be a JSON array; the other handlers expect a single
                // object.
                listActionDetails = WorkFlowExtensions.Deserialize<List<ActionDetails>>(actionDetails);
                Utility.SetTrace($"Inside {logMethodName} got actiondetails", config, ref traceLog);
                // proccessedRecords must lie between 1 and the list length; outside that range the
                // indexer throws and the catch rethrows it as InvalidPluginExecutionException.
                connectorId = listActionDetails[proccessedRecords-1].connectorId;
                Utility.SetTrace($"Inside {connectorId} connectorId", config, ref traceLog);
                // Reads the stored page number, or 1 when no batching row is found.
                int pageNo = GetNextPageNumber(config.WorkflowContext.PrimaryEntityId, ref traceLog, config);
                // The stored page number, not ProccessRecords, is used as the page here, because
                // ProccessRecords already serves as the entry index.
                businessUnits = GetBusinessUnits(fetchXml, pageNo, currentIteration, pageCookie, executionContext, config, ref traceLog);
                if (businessUnits != null)
                {
                    for (int i = 0; i < businessUnits.Entities.Count; i++)
                    {
                        // The entry's entityConfigurationId string is parsed as a Guid and must be
                        // in Guid format; pageNo, not proccessedRecords, is passed as the page.
                        _batchingAction.CreateGroupForBusinessUnit(businessUnits.Entities[i].Id, new Guid(listActionDetails[proccessedRecords-1].entityConfigurationId), pageNo, connectorId, i, config, ref traceLog);
                    }
                    Utility.SetTrace($"has more record : {HasMoreRecords.Get(executionContext)}", config, ref traceLog);
                    // HasMoreRecords was just set by GetBusinessUnits from the query's MoreRecords
                    // flag; the branches below may overwrite it to steer the workflow through the
                    // entry list.
                    if (!HasMoreRecords.Get(executionContext))
                    {
                        // Last entry done: the loop stops. recordCountProcessed keeps the value
                        // the dispatcher passed in, 0, and that is what is output below; the sync
                        // status record is not changed on this path.
                        if(numberofRecordProcessed == proccessedRecords)
                            HasMoreRecords.Set(executionContext, false);
                        else
                        { 
                            // More entries remain although this one has no further pages, so
                            // HasMoreRecords is forced true, the next entry is selected and the
                            // stored page goes back to 1 so that entry starts from its first page.
                            HasMoreRecords.Set(executionContext, true);
                            recordCountProcessed = proccessedRecords + 1;
                            UpdateNextPageNumber(config.WorkflowContext.PrimaryEntityId, 1, ref traceLog, config);
                        }
                    }
                        
                    else
                    {
                        // More pages for the same entry: the index stays and the stored page
                        // number moves on by one.
                        recordCountProcessed = proccessedRecords;
                        pageNo = pageNo + 1;
                        UpdateNextPageNumber(config.WorkflowContext.PrimaryEntityId, pageNo, ref traceLog, config);
                    }
                    Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                    Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                    // Written on all three paths through the non-null branch.
                    OutParProccessRecords.Set(executionContext, recordCountProcessed);
                }
                else
                {
                    Utility.SetTrace($"proccessedRecords : {proccessedRecords}", config, ref traceLog);
                    Utility.SetTrace($"listActionDetails.Count : {listActionDetails.Count}", config, ref traceLog);
                    // Null result: completion is decided by the list length instead of
                    // NumberOfRecordProcessed.
                    if (proccessedRecords == listActionDetails.Count)
                    {
                        Utility.SetTrace($"inside final : {listActionDetails.Count}", config, ref traceLog);
                        HasMoreRecords.Set(executionContext, false);
                        UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                    }
                    else
                    {
                        // Same advance as above: next entry, stored page reset to 1, loop
                        // continues.
                        Utility.SetTrace($"inside loop : {listActionDetails.Count}", config, ref traceLog);
                        HasMoreRecords.Set(executionContext, true);
                        UpdateNextPageNumber(config.WorkflowContext.PrimaryEntityId, 1, ref traceLog, config);
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                    }                    
                }
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            #endregion
        }
        #endregion

        #region GetBusinessUnit
        /// <summary>
        /// Returns all Business Units that have Status = Active.
        /// </summary>
        /// <param name="traceLog"></param>
        /// <param name="config">Workflow Config.</param>
        protected EntityCollection GetBusinessUnit(ref StringBuilder traceLog, WorkflowConfig config)
        {
            // Retrieves enabled business units, isdisabled equal to 0, in creation order. The
            // query has no page or count attributes and only one RetrieveMultiple call is made, so
            // the result is just the first page the platform returns.
            string logMethodName = "GetBusinessUnit : ";
            string xmlToFetchData = "";
            EntityCollection records = null;
            DataTable recordAccessRights = null;
            try
            {
                Utility.SetTrace($"Function inside {logMethodName}.", config, ref traceLog);
                xmlToFetchData = @"<fetch version='1.0' output-format='xml - platform' mapping = 'logical' distinct='false'>
                            <entity name='businessunit'>
                            <attribute name='businessunitid' />
                            <order attribute='createdon' descending='false' />
                            <filter type='and'>
                            <condition attribute='isdisabled' operator='eq' value='0' />
                            </filter>
                            </entity>
                            </fetch>";
                records = config.Service.RetrieveMultiple(new FetchExpression(xmlToFetchData));
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return records;
        }

        #endregion

        /// <summary>
        /// Reads the page counter the modify-role handler keeps on the lorleza_sss_batching record
        /// whose id is batchingId. When no row matches, 1 is returned so a first run starts at page
        /// 1. When a row exists its lorleza_nextpagenumber must hold a value: the platform omits
        /// empty columns, and the Attributes indexer then throws KeyNotFoundException, rethrown as
        /// InvalidPluginExecutionException.
        /// </summary>
        protected int GetNextPageNumber(Guid batchingId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string logMethodName = "GetNextPageNumber : ";
            string xmlToFetchData = "";
            EntityCollection records = null;
            int pageNo = 1;
            try
            {
                Utility.SetTrace($"Function inside {logMethodName}.", config, ref traceLog);
                xmlToFetchData = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='lorleza_sss_batching'>
                    <attribute name='lorleza_nextpagenumber' />
                    <order attribute='lorleza_syncstatus' descending='false' />
                    <filter type='and'>
                    <condition attribute='lorleza_sss_batchingid' operator='eq' value='{batchingId}' />
                    </filter>
                    </entity>
                    </fetch>";
                records = config.Service.RetrieveMultiple(new FetchExpression(xmlToFetchData));
                // At most one row can match, since the filter is on the record's primary key.
                if (records.Entities.Count > 0)
                    pageNo = Convert.ToInt32(records.Entities[0].Attributes["lorleza_nextpagenumber"]);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return pageNo;
        }

        /// <summary>
        /// Stores the next page number for the modify-role handler's following run. The Entity
        /// carries only its id and this one column, so Update changes lorleza_nextpagenumber and
        /// leaves the record's other columns as they are; the platform rejects the update if no
        /// batching record has that id.
        /// </summary>
        protected void UpdateNextPageNumber(Guid batchingId, int pageNo, ref StringBuilder traceLog, WorkflowConfig config)
        {
            string logMethodName = "UpdateNextPageNumber : ";
            string xmlToFetchData = "";
            EntityCollection records = null;
            Entity batchingRecord = null;
            try
            {
                Utility.SetTrace($"Function inside {logMethodName}.", config, ref traceLog);
                batchingRecord = new Entity("lorleza_sss_batching");
                batchingRecord.Id = batchingId;
                batchingRecord["lorleza_nextpagenumber"] = pageNo;
                config.Service.Update(batchingRecord);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }

        /// <summary>
        /// Work On Add/ Remove Role
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnSecurityRole
        private void WorkOnSecurityRole(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, OptionSetValue message, EntityReference syncStatus, string actionDetails, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Handles one security role item. The lorleza_message value picks delete or
            // assign-roles handling; any other value does no role work but still runs the counter
            // logic below, so the loop moves past it.
            string logMethodName = "WorkOnSecurityRole";
            int completed = 1;
            int inProgress = 0;
            int stopped = 966620003;
            int active = 966620002;
            ActionDetails actionDetailsJson = null;
            string entityName = string.Empty;
            string documentLocationId = string.Empty;
            // The sub-handlers receive statusRunning as their inProgressStatusCode, used as status
            // reason, and inProgress, 0, as their activeCode, used as state.
            int statusRunning = 966620000;

            #region Process to add or remove user to/from folder depending on the SyncStatus-'Message' param value
            try
            {
                Utility.SetTrace("Inside role ", config, ref traceLog);
                Utility.SetTrace($"Inside {logMethodName} proccessedRecords {proccessedRecords}", config, ref traceLog);
                Utility.SetTrace($" deserialize actionDetails {actionDetails}", config, ref traceLog);
                // Deserialized once here and passed to whichever sub-handler runs.
                actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                Utility.SetTrace($" deserialize actionDetails {actionDetailsJson.connectorId}", config, ref traceLog);
                // A sync status record without lorleza_message leaves message null, and reading
                // Value here then throws into the failure path.
                if (message.Value == (int)MessageType.Delete)
                {
                    WorkOnDeleteOfSecurityRole(actionDetailsJson, proccessedRecords, statusRunning, inProgress, syncStatus, _batchingAction, config, ref traceLog);
                }
                if (message.Value == (int)MessageType.AssignRoles)
                {
                    WorkOnModifyOfSecurityRole(actionDetailsJson, proccessedRecords, statusRunning, inProgress, syncStatus, _batchingAction, config, ref traceLog);
                }
                #endregion
                #region Complete Batching And Set Params
                // At the end both this block and the else below run. Example: 3 of 3 sets
                // HasMoreRecords false, writes 'stopped' as reason with state 1, then outputs 3.
                if (proccessedRecords == numberofRecordProcessed)
                {
                    HasMoreRecords.Set(executionContext, false);
                    UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                }
                // Example: 1 of 3 sets HasMoreRecords true and outputs 2 for the next run.
                if (proccessedRecords < numberofRecordProcessed)
                {
                    HasMoreRecords.Set(executionContext, true);
                    recordCountProcessed = proccessedRecords + 1;
                    Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                    Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                    OutParProccessRecords.Set(executionContext, recordCountProcessed);
                }
                else
                {
                    // Also covers proccessedRecords above numberofRecordProcessed, which stops the
                    // loop without a completion update.
                    HasMoreRecords.Set(executionContext, false);
                    OutParProccessRecords.Set(executionContext, proccessedRecords);
                }
                #endregion
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work On Delete Of Security Role
        /// </summary>
        /// <param name="actionDetailsJson">action given as per message</param>
        /// <param name="proccessedRecords">processed records</param>
        /// <param name="inProgressStatusCode">in progress status</param>
        /// <param name="activeCode">active status</param>
        /// <param name="syncStatus">SyncStatus Id</param>
        /// <param name="_batchingAction">object of batching class</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnDeleteOfSecurityRole
        private void WorkOnDeleteOfSecurityRole(ActionDetails actionDetailsJson, int proccessedRecords, int inProgressStatusCode, int activeCode, EntityReference syncStatus, PerformBatchingAction _batchingAction, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Handles one entry of entityAndRoles.EntityRoles, chosen by proccessedRecords minus
            // one. An entry with an empty EntityName does nothing, not even the status update;
            // otherwise the record is marked in progress and every user in the entry's userList
            // goes to CheckUserIsHavingSameSecurityPrivileges with that user's ids, depth mask and
            // name plus the entry's entity name and the JSON's connectorId.
            string logMethodName = "WorkOnDeleteOfSecurityRole";
            string entityName = String.Empty;
            try
            {
                Utility.SetTrace($"Inside {logMethodName}.", config, ref traceLog);
                entityName = actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].EntityName;
                Utility.SetTrace($"Inside {logMethodName} entityName {entityName}", config, ref traceLog);

                if (!string.IsNullOrEmpty(entityName))
                {
                    #region Add Sync Status
                    // Status is updated before the per-user calls so it shows the run as in
                    // progress while they execute.
                    UpdateSyncStatusEntityRecord(syncStatus.Id, inProgressStatusCode, activeCode, config, ref traceLog);

                    // An empty userList means only the status update happens.
                    for (int j = 0; j < actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords-1].userList.Count; j++)
                    {
                        _batchingAction.CheckUserIsHavingSameSecurityPrivileges(actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].userList[j].UserId, actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].userList[j].PrivilegeId, actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].userList[j].RoleId, actionDetailsJson.connectorId, actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].userList[j].BusinessUnitId, actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].EntityName, actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].userList[j].DepthMask, actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].userList[j].Name, config, ref traceLog);
                    }
                    #endregion
                }
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work On Modify Of Security Role
        /// </summary>
        /// <param name="actionDetailsJson">action given as per message</param>
        /// <param name="proccessedRecords">processed records</param>
        /// <param name="inProgressStatusCode">in progress status</param>
        /// <param name="activeCode">active status</param>
        /// <param name="syncStatus">SyncStatus Id</param>
        /// <param name="_batchingAction">object of batching class</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnModifyOfSecurityRole
        private void WorkOnModifyOfSecurityRole(ActionDetails actionDetailsJson, int proccessedRecords, int inProgressStatusCode, int activeCode, EntityReference syncStatus, PerformBatchingAction _batchingAction, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Handles one team member for the AssignRoles message. It builds a fresh ActionDetails
            // for that user alone, holding the team's role entry at the same position, and
            // associates each of that entry's roles with the user, always passing the Associate
            // message whatever the sync status record's message is.
            string logMethodName = "WorkOnModifyOfSecurityRole";
            string entityName = string.Empty;
            ActionDetails actionDetailsJsonSystemUser = new ActionDetails();
            UserDetails userDetails = new UserDetails();
            Guid businessId = Guid.Empty;
            try
            {
                // An empty EntityRoles list skips everything, including the status update.
                if (actionDetailsJson.teamDetails.EntityRoles.Count > 0)
                {
                    // entityName receives the entry's ConnectorId; it fills the argument slot that
                    // WorkOnSystemUser fills with connectorId.
                    entityName = actionDetailsJson.teamDetails.EntityRoles[proccessedRecords-1].ConnectorId;

                    #region Add Sync Status
                    UpdateSyncStatusEntityRecord(syncStatus.Id, inProgressStatusCode, activeCode, config, ref traceLog);
                    #endregion
                    #region Loop to Share On Team to User

                    Utility.SetTrace("ActionDetials users > 0.", config, ref traceLog);
                    List<EntityAndRoles> entityRoles = new List<EntityAndRoles>();
                    // The list holds exactly one entry, so the outer loop below runs once.
                    entityRoles.Add(actionDetailsJson.teamDetails.EntityRoles[proccessedRecords - 1]);
                    Utility.SetTrace(" Entity roles added", config, ref traceLog);
                    userDetails.EntityRoles = entityRoles;
                    // users and EntityRoles are indexed with the same proccessedRecords minus one,
                    // so item N in one list must belong with item N in the other; a shorter users
                    // list makes this indexer throw.
                    userDetails.UserId = actionDetailsJson.teamDetails.users[proccessedRecords - 1].Id;
                    actionDetailsJsonSystemUser.entityAndRoles = userDetails;
                    actionDetailsJsonSystemUser.entityName = "systemuser";
                    // Order matters: evaluating this format call runs RetrieveUserNameBasedOnId,
                    // which writes the user's business unit into businessId by ref, and the next
                    // line reads businessId. If the user isn't found, businessId keeps its initial
                    // value. The action name itself is only traced.
                    string actionNameUser = string.Format("Add user {0} to team {1}", RetrieveUserNameBasedOnId(ref businessId, actionDetailsJson.teamDetails.users[proccessedRecords-1].Id, ref traceLog, config), RetrieveTeamsToSetTeamName(actionDetailsJson.teamDetails.TeamId, ref traceLog, config));
                    actionDetailsJsonSystemUser.entityAndRoles.BusinessUnit = businessId.ToString();

                    // The serialized JSON is used only for the trace.
                    string serializedJson = WorkFlowExtensions.Serialize(actionDetailsJsonSystemUser);
                    Utility.SetTrace($" Action details {serializedJson}", config, ref traceLog);
                    Utility.SetTrace($" Action Name {actionNameUser}", config, ref traceLog);
                    for (int i = 0; i < actionDetailsJsonSystemUser.entityAndRoles.EntityRoles.Count; i++)
                    {
                        for (int j = 0; j < actionDetailsJsonSystemUser.entityAndRoles.EntityRoles[i].roles.Count; j++)
                        {
                            // The user id string is parsed as a Guid for each call and must be in
                            // Guid format.
                            _batchingAction.AssociateSecurityRoleToUser(actionDetailsJsonSystemUser, actionDetailsJsonSystemUser.entityAndRoles.EntityRoles[i].EntityName, actionDetailsJsonSystemUser.entityAndRoles.EntityRoles[i].roles[j], new Guid(actionDetailsJsonSystemUser.entityAndRoles.UserId), entityName, new OptionSetValue((int)MessageType.Associate), config, ref traceLog);
                        }
                    }
                    Utility.SetTrace(" SyncStatus Record Created ", config, ref traceLog);

                    #endregion
                }
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work On System User
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="message">message</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="connectorId">connector id</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnSystemUser
        private void WorkOnSystemUser(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, OptionSetValue message, EntityReference syncStatus, string actionDetails, string connectorId, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Associates each role in one entityAndRoles entry with the user named by the JSON's
            // UserId, the entry chosen by proccessedRecords minus one, using the connector read
            // from the sync status record and the incoming message.
            string logMethodName = "WorkOnSystemUser";
            ActionDetails actionDetailsJson = null;
            string entityName = string.Empty;
            int completed = 1;
            int inProgress = 0;
            int stopped = 966620003;
            int statusRunning = 966620000;
            int statusStopped = 966620002;
            try
            {
                Utility.SetTrace("Inside systemuser ", config, ref traceLog);
                Utility.SetTrace($" deserialize actionDetails {actionDetails}", config, ref traceLog);
                actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                Utility.SetTrace($" deserialize actionDetails {actionDetailsJson}", config, ref traceLog);
                // An empty EntityRoles list yields null and takes the else branch, which only
                // stops the loop.
                entityName = actionDetailsJson.entityAndRoles.EntityRoles.Count > 0 ? actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].EntityName : null;
                if (!string.IsNullOrEmpty(entityName))
                {
                    // Marked with statusRunning as reason and state 0 before any association.
                    UpdateSyncStatusEntityRecord(syncStatus.Id, statusRunning, inProgress, config, ref traceLog);
                    Utility.SetTrace($"Inside {logMethodName} proccessedRecords {proccessedRecords}", config, ref traceLog);
                    Utility.SetTrace($"Inside {logMethodName} entityName {entityName}", config, ref traceLog);
                    Utility.SetTrace($"Inside {logMethodName} roles count {actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].roles?.Count}", config, ref traceLog);
                    // A null roles list skips association; the counter logic still runs.
                    if (actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].roles != null)
                    {
                        for (int j = 0; j < actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].roles.Count; j++)
                        {
                            // Set inside the loop, so HasMoreRecords is true here only when at
                            // least one role was processed; with no roles, the advancing branch
                            // below leaves it unset.
                            HasMoreRecords.Set(executionContext, true);
                            _batchingAction.AssociateSecurityRoleToUser(actionDetailsJson, entityName, actionDetailsJson.entityAndRoles.EntityRoles[proccessedRecords - 1].roles[j], new Guid(actionDetailsJson.entityAndRoles.UserId), connectorId, message, config, ref traceLog);
                        }
                    }
                    // Example: 2 of 2 stops the loop, writes completion, then the else outputs 2;
                    // 1 of 2 outputs 2 and relies on the true set in the role loop.
                    if (proccessedRecords == numberofRecordProcessed)
                    {
                        HasMoreRecords.Set(executionContext, false);
                        UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                    }
                    if (proccessedRecords < numberofRecordProcessed)
                    {
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                    }
                    else
                    {
                        OutParProccessRecords.Set(executionContext, proccessedRecords);
                    }
                }
                else
                {
                    // No entity name: stop, with no index output and no status update.
                    HasMoreRecords.Set(executionContext, false);
                }
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work On update users
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnUpdateUsers
        private void WorkOnUpdateUsers(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, OptionSetValue message, EntityReference syncStatus, string actionDetails, int currentIteration, string pageCookie, string fetchXml, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Pages through users 200 per run with ProccessRecords as the page number, handing
            // each non-empty page to UpdateUsersRecord. A page of exactly 200 always advances, so
            // the job ends on the first short or empty page. Example with 450 users: pages 1 and 2
            // output 2 and 3, page 3 returns 50 and completes; with 400, page 3 returns none and
            // completes through the empty branch.
            string logMethodName = "WorkOnUpdateUsers";
            ActionDetails actionDetailsJson = null;
            string entityName = string.Empty;
            int completed = 1;
            int inProgress = 0;
            int stopped = 966620003;
            string connectorId = string.Empty;
            int statusRunning = 966620000;
            int statusStopped = 966620002;
            EntityCollection userCollection = null;
            #region Process to add or remove user to/from folder depending on the SyncStatus-'Message' param value
            try
            {
                Utility.SetTrace("Inside updateusers ", config, ref traceLog);
                actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                Utility.SetTrace("ActionDetials Deserialized.", config, ref traceLog);
                connectorId = actionDetailsJson.connectorId;
                // GetAllUsers also sets PageCookies and HasMoreRecords for the workflow; this
                // handler's own decision below uses only the row count.
                userCollection = GetAllUsers(fetchXml, proccessedRecords, currentIteration, pageCookie, executionContext, config, ref traceLog);
                Utility.SetTrace($"Processed recod {proccessedRecords} usersCount {userCollection.Entities.Count}.", config, ref traceLog);
                if (userCollection != null && userCollection.Entities.Count > 0)
                {
                    // The connector id from the JSON is parsed as a Guid and must be in Guid
                    // format.
                    _batchingAction.UpdateUsersRecord(new Guid(connectorId), userCollection, ref traceLog, config);
                    // Both branches advance identically on a full page of 200, matching the count
                    // GetAllUsers requests.
                    if (proccessedRecords == 1 && userCollection.Entities.Count == 200)
                    {
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"userCollection.Entities.Count : {userCollection.Entities.Count}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                    }
                    else if (proccessedRecords != 1 && userCollection.Entities.Count == 200)
                    {
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"userCollection.Entities.Count : {userCollection.Entities.Count}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                    }
                    else
                    {
                        // Short page: this is the last one, so the job is completed with 'stopped'
                        // as reason and state 1, and no index is output.
                        UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                    }
                }
                else
                {
                    // Empty page, reached when the previous page held exactly 200 rows.
                    UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                }
                    #endregion
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work On update users Conn details
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnSystemUserConnDetails
        private void WorkOnUpdateUsersConnectionDetails(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, OptionSetValue message, EntityReference syncStatus, string actionDetails, int currentIteration, string pageCookie, string fetchXml, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Does its whole job in one run: UpdateUsersRecordConnectionDetails gets the connector
            // and the full JSON, the index is advanced and the sync status is completed at once.
            // HasMoreRecords is not set here.
            string logMethodName = "WorkOnUpdateUsersConnectionDetails";
            ActionDetails actionDetailsJson = null;
            string entityName = string.Empty;
            int completed = 1;
            int inProgress = 0;
            int stopped = 966620003;
            string connectorId = string.Empty;
            int statusRunning = 966620000;
            int statusStopped = 966620002;
            EntityCollection userCollection = null;
            #region Process to add or remove user to/from folder depending on the SyncStatus-'Message' param value
            try
            {
                Utility.SetTrace("Inside updateusers conn details "+syncStatus.Id, config, ref traceLog);
                actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                Utility.SetTrace("ActionDetials Deserialized.", config, ref traceLog);
                connectorId = actionDetailsJson.connectorId;
                _batchingAction.UpdateUsersRecordConnectionDetails(new Guid(connectorId), actionDetailsJson, ref traceLog, config);
                recordCountProcessed = proccessedRecords + 1;
                Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                OutParProccessRecords.Set(executionContext, recordCountProcessed);
                // Completion is written after the output is set, regardless of
                // numberofRecordProcessed.
                UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
            }
            #endregion
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion
        /// <summary>
        /// Work On Teams
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnTeam
        private void WorkOnTeams(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, OptionSetValue message, EntityReference syncStatus, string actionDetails, string connectorId, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Handles one team member per run, chosen by proccessedRecords minus one from
            // teamDetails.users. For the listed message types the member receives every role in
            // every team entity entry, with the incoming message and the connector from the sync
            // status record passed through; the counter logic then stops or advances the loop.
            string logMethodName = "WorkOnTeams";
            ActionDetails actionDetailsJson = null;
            string entityName = string.Empty;
            int completed = 1;
            int inProgress = 0;
            int stopped = 966620003;
            int statusRunning = 966620000;
            int statusStopped = 966620002;
            #region Process to add or remove user to/from folder depending on the SyncStatus-'Message' param value
            try
            {
                Utility.SetTrace("Inside team ", config, ref traceLog);
                Guid businessId = Guid.Empty;
                actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                Utility.SetTrace("ActionDetials Deserialized.", config, ref traceLog);
                ActionDetails actionDetailsJsonSystemUser = new ActionDetails();
                UserDetails userDetails = new UserDetails();
                // A team with no users only stops the loop; the status is left unchanged.
                if (actionDetailsJson.teamDetails.users.Count > 0)
                {
                    #region Add Sync Status
                    // Marked with statusRunning as reason and state 0 before any association.
                    UpdateSyncStatusEntityRecord(syncStatus.Id, statusRunning, inProgress, config, ref traceLog);
                    #endregion
                    #region Loop to Share On user and on Team
                    Utility.SetTrace("ActionDetials users > 0.", config, ref traceLog);
                    // Any other message value skips the association but still runs the counter
                    // logic, so the loop still moves through the users.
                    if (
                        message.Value == Convert.ToInt32(MessageType.AddMembers)
                        || message.Value == Convert.ToInt32(MessageType.RemoveMembers)
                        || message.Value == Convert.ToInt32(MessageType.Delete)
                        || message.Value == Convert.ToInt32(MessageType.Associate)
                        || message.Value == Convert.ToInt32(MessageType.Disassociate)
                        )
                    {
                        Utility.SetTrace("get the userDetails Json and Create Sync Record.", config, ref traceLog);
                        Utility.SetTrace($"userId {actionDetailsJson.teamDetails.users[proccessedRecords - 1].Id}.", config, ref traceLog);
                        userDetails.UserId = actionDetailsJson.teamDetails.users[proccessedRecords - 1].Id;
                        Utility.SetTrace($"userId {userDetails.UserId}.", config, ref traceLog);
                        // All of the team's entity entries go to the user, unlike
                        // WorkOnModifyOfSecurityRole, which takes one entry by index.
                        userDetails.EntityRoles = actionDetailsJson.teamDetails.EntityRoles;
                        actionDetailsJsonSystemUser.entityAndRoles = userDetails;
                        // As in WorkOnModifyOfSecurityRole, this call fills businessId by ref
                        // before the next line reads it; the action name is only traced.
                        string actionNameUser = string.Format("Add user {0} to team {1}", RetrieveUserNameBasedOnId(ref businessId, actionDetailsJson.teamDetails.users[proccessedRecords - 1].Id, ref traceLog, config), RetrieveTeamsToSetTeamName(actionDetailsJson.teamDetails.TeamId, ref traceLog, config));
                        actionDetailsJsonSystemUser.entityAndRoles.BusinessUnit = businessId.ToString();
                        string serializedJson = WorkFlowExtensions.Serialize(actionDetailsJsonSystemUser);
                        Utility.SetTrace($" Action details {serializedJson}", config, ref traceLog);
                        Utility.SetTrace($" Action Name {actionNameUser}", config, ref traceLog);
                        for (int i = 0; i < actionDetailsJsonSystemUser.entityAndRoles.EntityRoles.Count; i++)
                        {
                            // Entries with a null roles list are skipped.
                            if (actionDetailsJsonSystemUser.entityAndRoles.EntityRoles[i].roles != null)
                            {
                                for (int j = 0; j < actionDetailsJsonSystemUser.entityAndRoles.EntityRoles[i].roles.Count; j++)
                                {
                                    // Set true per role; the counter logic below overrides it on
                                    // the final user.
                                    HasMoreRecords.Set(executionContext, true);
                                    _batchingAction.AssociateSecurityRoleToUser(actionDetailsJsonSystemUser, actionDetailsJsonSystemUser.entityAndRoles.EntityRoles[i].EntityName, actionDetailsJsonSystemUser.entityAndRoles.EntityRoles[i].roles[j], new Guid(actionDetailsJsonSystemUser.entityAndRoles.UserId), connectorId, message, config, ref traceLog);
                                }
                            }
                        }
                    }
                    #endregion

                    #region Migrate of Team for set RM on all records
                    // Final user: stop and complete; the else below then outputs the same index.
                    if (proccessedRecords == numberofRecordProcessed)
                    {
                        HasMoreRecords.Set(executionContext, false);
                        UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                    }
                    #endregion

                    #region Migrate of Team for set RM on all records
                    // Example: user 1 of 3 outputs 2 and keeps the loop going.
                    if (proccessedRecords < numberofRecordProcessed)
                    {
                        HasMoreRecords.Set(executionContext, true);
                        recordCountProcessed = proccessedRecords + 1;
                        Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                        Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                        OutParProccessRecords.Set(executionContext, recordCountProcessed);
                    }
                    else
                    {
                        OutParProccessRecords.Set(executionContext, proccessedRecords);
                    }
                    #endregion
                }
                else
                {
                    HasMoreRecords.Set(executionContext, false);
                }
            }
            #endregion
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Work On Share Record
        /// </summary>
        /// <param name="proccessedRecords">records processed</param>
        /// <param name="numberofRecordProcessed">total number of records to be processed</param>
        /// <param name="recordCountProcessed">records processed</param>
        /// <param name="currentIteration">current iteration</param>
        /// <param name="pageCookie">paging cookie</param>
        /// <param name="syncStatus">sync status record</param>
        /// <param name="actionDetails">json to send</param>
        /// <param name="fetchXml">fetchxml</param>
        /// <param name="_batchingAction">batching action</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">Workflow config</param>
        /// <param name="traceLog">trace</param>
        #region WorkOnShareRecord
        private void WorkOnShareRecord(int proccessedRecords, int numberofRecordProcessed, int recordCountProcessed, OptionSetValue message, EntityReference syncStatus, string actionDetails, int currentIteration, string pageCookie, string fetchXml, PerformBatchingAction _batchingAction, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Handles one entry of the JSON's relatedEntity list per run, passing the message
            // value, the entry's entity name and record id, and the whole JSON to
            // WorkOnAssignOrRemoveUserToFolder. Completion follows the list's length, not
            // NumberOfRecordProcessed.
            string logMethodName = "WorkOnShareRecord";
            ActionDetails actionDetailsJson = null;
            int completed = 1;
            int stopped = 966620003;
            int statusStopped = 966620002;

            #region Process to add or remove user to/from folder depending on the SyncStatus-'Message' param value
            try
            {
                Utility.SetTrace("Inside sharerecord ", config, ref traceLog);
                actionDetailsJson = WorkFlowExtensions.Deserialize<ActionDetails>(actionDetails);
                // proccessedRecords must be 1 to the list length; otherwise the indexer throws
                // before any work, and message must be non-null for the call below.
                Utility.SetTrace($"recordId {actionDetailsJson.relatedEntity[proccessedRecords-1].recordId} entity {actionDetailsJson.relatedEntity[proccessedRecords-1].entityName}", config, ref traceLog);
                _batchingAction.WorkOnAssignOrRemoveUserToFolder(message.Value, actionDetailsJson.relatedEntity[proccessedRecords-1].entityName, actionDetailsJson.relatedEntity[proccessedRecords-1].recordId, actionDetailsJson, config, ref traceLog);
                // Example with 3 related records: runs 1 and 2 output 2 and 3 with HasMoreRecords
                // true; run 3 stops and completes, and OutParProccessRecords is not set on that
                // run.
                if (proccessedRecords < actionDetailsJson.relatedEntity.Count)
                {
                    recordCountProcessed = proccessedRecords + 1;
                    Utility.SetTrace($"numberofRecordProcessed : {numberofRecordProcessed}", config, ref traceLog);
                    Utility.SetTrace($"userCollection.Entities.Count : {actionDetailsJson.relatedEntity.Count}", config, ref traceLog);
                    Utility.SetTrace($"recordCountProcessed : {recordCountProcessed}", config, ref traceLog);
                    HasMoreRecords.Set(executionContext, true);
                    OutParProccessRecords.Set(executionContext, recordCountProcessed);
                }
                else if (proccessedRecords == actionDetailsJson.relatedEntity.Count)
                {
                    HasMoreRecords.Set(executionContext, false);
                    UpdateSyncStatusEntityRecord(syncStatus.Id, stopped, completed, config, ref traceLog);
                }

                Utility.SetTrace($"User Added/Removed for all Related Records", config, ref traceLog);
            }
            #endregion
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Retreive user from the user based on the entity
        /// </summary>
        /// <param name="fetchXml"></param>
        /// <param name="traceLog"></param>
        /// <param name="config">Workflow Config.</param>
        /// <param name="proccessedRecords">process record</param>
        /// <param name="currentIteration">current iteration</param>
        /// <param name="pageCookie">paging cookie</param>
        /// <param name="executionContext">context</param>
        private EntityCollection GetAllUsers(string fetchXml, int proccessedRecords, int currentIteration, string pageCookie, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Fetches one page of users from the workflow's FetchXML with page size 200, using
            // proccessedRecords as the page number and the incoming paging cookie. Besides
            // returning the rows, it sets HasMoreRecords and, when more exist, PageCookies for the
            // next run.
            string logMethodName = "GetAllUsers : ";
            string xmlToFetchData = "";
            EntityCollection records = null;
            try
            {
                Utility.SetTrace($"Function inside {logMethodName}.", config, ref traceLog);
                // Size 200 must stay equal to the full-page check in WorkOnUpdateUsers, which
                // advances only on exactly 200 rows.
                string fetchXmlCreated=CreateXml(fetchXml, pageCookie, proccessedRecords, 200);
                Utility.SetTrace($"Function inside {logMethodName} Xml {fetchXmlCreated}.", config, ref traceLog);
                records = config.Service.RetrieveMultiple(new FetchExpression(fetchXmlCreated));
                // On a last page the cookie output is not written, so PageCookies keeps the value
                // the workflow passed in.
                if (records.MoreRecords)
                {
                    pageCookie = records.PagingCookie;
                    Utility.SetTrace($"pageCookie{pageCookie}", config, ref traceLog);
                    PageCookies.Set(executionContext, pageCookie);
                    HasMoreRecords.Set(executionContext, true);
                }
                else
                {
                    Utility.SetTrace("Return if no record found", config, ref traceLog);
                    HasMoreRecords.Set(executionContext, false);
                }
                Utility.SetTrace($"Got User collection. {records.Entities.Count}", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return records;
        }

        #region UpdateSyncStatusEntityRecord
        /// <summary>
        /// Update SyncStatus Entity Status and Reason Status.
        /// </summary>
        /// <param name="SyncStatusId"></param>
        /// <param name="statusReasonCode"></param>
        /// <param name="statecode"></param>
        /// <param name="config"></param>
        /// <param name="traceLog"></param>
        private void UpdateSyncStatusEntityRecord(Guid SyncStatusId, int statusReasonCode, int statecode, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Sets the state and status reason of a sync status record in one Update. Argument
            // order is (id, status reason, state), the reverse of the order the two columns are
            // assigned below; the platform checks that the reason belongs to the state, so callers
            // must pass a matching pair.
            string logMethodName = "UpdateSyncStatusEntityRecord";
            Entity _syncStatus = null;
            try
            {
                Utility.SetTrace($"Function inside {logMethodName}.", config, ref traceLog);
                _syncStatus = new Entity("lorleza_sss_syncstatus");
                _syncStatus.Id = SyncStatusId;
                _syncStatus["statecode"] = new OptionSetValue(statecode);
                _syncStatus["statuscode"] = new OptionSetValue(statusReasonCode);
                config.Service.Update(_syncStatus);
                Utility.SetTrace($"Sync Status record is updated.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Retrieving the SyncStatus Entity Record by ID
        /// </summary>
        /// <param name="syncStatusId">SyncStatus Id</param>
        /// <param name="config">Workflow Config.</param>
        private EntityCollection RetrieveSyncStatusRecord(Guid syncStatusId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Fetches the sync status record by id with the columns the dispatcher reads. Returns
            // null when no row matches, otherwise the collection with its single row.
            string logMethodName = "RetrieveSyncStatusRecord";
            string xmlToFetchData = "";
            EntityCollection records = null;
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                xmlToFetchData = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_sss_syncstatus'>
                                <attribute name='lorleza_name' />
                                <attribute name='lorleza_message' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_entityconfiguration' />
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_actiondetails' />
                                <attribute name='lorleza_sss_syncstatusid' />
                                <attribute name='lorleza_syncstatus' />
                                <order attribute='lorleza_name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='lorleza_sss_syncstatusid' operator='eq' value='{syncStatusId}' />
                                </filter>
                              </entity>
                            </fetch>";
                records = config.Service.RetrieveMultiple(new FetchExpression(xmlToFetchData));
                Utility.SetTrace($"Inside {logMethodName} {records.Entities.Count}", config, ref traceLog);
                // The early return inside try hands null to the caller instead of an empty
                // collection.
                if (records.Entities.Count == 0)
                    return null;
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return records;
        }

        /// <summary>
        /// Retrieve Parent Sync Status Reason
        /// </summary>
        /// <param name="syncStatusId">reference id</param>
        /// <param name="config">workflow config</param>
        /// <returns>true or false</returns>
        private bool RetrieveParentSyncStatusReason(Guid syncStatusId, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // True only when the sync status record with this id exists and its statuscode equals
            // 966620003, the value the completion paths in this class write as status reason; a
            // missing record, or one holding any other reason such as the failure pair from
            // ReadAttributesOfBatching, gives false.
            string logMethodName = "RetrieveParentSyncStatusReason";
            string xmlToFetchData = "";
            EntityCollection records = null;
            bool hasRecords = false;
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                xmlToFetchData = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='lorleza_sss_syncstatus'>
                                <attribute name='lorleza_name' />
                                <order attribute='lorleza_name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='lorleza_sss_syncstatusid' operator='eq' value='{syncStatusId}' />
                                  <condition attribute='statuscode' operator='eq' value='966620003' />
                                </filter>
                              </entity>
                            </fetch>";
                records = config.Service.RetrieveMultiple(new FetchExpression(xmlToFetchData));
                Utility.SetTrace($"Inside {logMethodName} {records.Entities.Count}", config, ref traceLog);
                if (records.Entities.Count > 0)
                    hasRecords = true;
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return hasRecords;
        }

        /// <summary>
        /// Get BusinessUnits
        /// </summary>
        /// <param name="fetchXml">fetchxml</param>
        /// <param name="proccessedRecords">processedRecords</param>
        /// <param name="currentIteration">current iteration</param>
        /// <param name="pageCookie">paging cookie</param>
        /// <param name="executionContext">context</param>
        /// <param name="config">workflow config</param>
        /// <param name="traceLog">trace</param>
        /// <returns>EntityCollection</returns>
        private EntityCollection GetBusinessUnits(string fetchXml, int proccessedRecords, int currentIteration, string pageCookie, CodeActivityContext executionContext, WorkflowConfig config, ref StringBuilder traceLog)
        {
            // Fetches one page of business units from the workflow's FetchXML with page size 3 and
            // the given page number and cookie. Sets HasMoreRecords from the result and, when more
            // exist, PageCookies.
            string logMethodName = "GetBusinessUnits : ";
            bool isMore = false;
            string xmlToFetchData = "";
            EntityCollection records = null;
            Guid businessUnitId = Guid.Empty;
            try
            {
                Utility.SetTrace($"Function inside {logMethodName}.", config, ref traceLog);
                Utility.SetTrace($"pageCookie old {pageCookie}", config, ref traceLog);
                // Page size 3 matches the full-page count the parent document location handler
                // compares against.
                string fetchXmlChanged = CreateXml(fetchXml, pageCookie, proccessedRecords, 3);
                Utility.SetTrace($"Function inside {logMethodName} Xml {fetchXmlChanged}.", config, ref traceLog);
                records = config.Service.RetrieveMultiple(new FetchExpression(fetchXmlChanged));
                // When the query reports no more rows, PageCookies is left as received.
                if (records.MoreRecords)
                {
                    pageCookie = records.PagingCookie;
                    Utility.SetTrace($"pageCookie{pageCookie}", config, ref traceLog);
                    PageCookies.Set(executionContext, pageCookie);
                    HasMoreRecords.Set(executionContext, true);
                }
                else
                {
                    Utility.SetTrace("Return if no record found", config, ref traceLog);
                    HasMoreRecords.Set(executionContext, false);
                }
                Utility.SetTrace($"Got BU collection. {records.Entities.Count}", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from: {logMethodName}.", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return records;
        }

        /// <summary>
        /// Converting Fetch XML into organized XML
        /// </summary>
        /// <param name="xml">xml format</param>
        /// <param name="cookie">cookie</param>
        /// <param name="page">page number</param>
        /// <param name="count">count</param>
        /// <returns>XML string</returns>
        public string CreateXml(string xml, string cookie, int page, int count)
        {
            // Parses the FetchXML with DTD processing prohibited, so input containing a DTD throws
            // XmlException instead of being processed.
            StringReader stringReader = new StringReader(xml);
            XmlTextReader reader = new XmlTextReader(stringReader);
            reader.DtdProcessing = DtdProcessing.Prohibit;

            // Load document
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            // Delegates to the overload that edits the parsed document.
            return CreateXml(doc, cookie, page, count);
        }

        /// <summary>
        /// Converting Fetch XML into organized XML
        /// </summary>
        /// <param name="doc">xml document</param>
        /// <param name="cookie">cookie</param>
        /// <param name="page">page number</param>
        /// <param name="count">count</param>
        /// <returns>XML string</returns>
        public string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            // Edits the given document in place by adding attributes to its root element, then
            // serializes it. XmlAttributeCollection.Append replaces any attribute of the same
            // name, so page, count or paging-cookie already present in the input are overwritten
            // rather than duplicated.
            XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

            // A null cookie leaves the attribute out, and the query then pages by the page number
            // alone.
            if (cookie != null)
            {
                XmlAttribute pagingAttr = doc.CreateAttribute("paging-cookie");
                pagingAttr.Value = cookie;
                attrs.Append(pagingAttr);
            }

            // Example: page 2 and count 3 give the root fetch element page and count attributes
            // with values 2 and 3.
            XmlAttribute pageAttr = doc.CreateAttribute("page");
            pageAttr.Value = System.Convert.ToString(page);
            attrs.Append(pageAttr);

            XmlAttribute countAttr = doc.CreateAttribute("count");
            countAttr.Value = System.Convert.ToString(count);
            attrs.Append(countAttr);

            StringBuilder sb = new StringBuilder(1024);
            StringWriter stringWriter = new StringWriter(sb);

            // The writer escapes the cookie's markup characters inside the attribute value, so the
            // cookie is carried as text.
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            doc.WriteTo(writer);
            writer.Close();

            return sb.ToString();
        }

        #region CreateSyncStatusRecord
        /// <summary>
        /// Create SyncStatus Record
        /// </summary>
        internal Guid CreateSyncStatusRecord(string actionName, string actionDetails, int message, string entityName, string connectorId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            // Creates a sync status record with name, action details, connector, message and
            // entity name and returns its new id. connectorId is parsed with new Guid and must be
            // in Guid format; statecode and statuscode are not set, so the platform's defaults
            // apply.
            Entity syncStatus = null;
            string logMethodName = "CreateSyncStatusRecord";
            Guid _syncStatus = Guid.Empty;
            try
            {
                Utility.SetTrace($"Function inside {logMethodName} {message} {connectorId}.", config, ref traceLog);
                syncStatus = new Entity("lorleza_sss_syncstatus");
                syncStatus["lorleza_name"] = actionName;
                syncStatus["lorleza_actiondetails"] = actionDetails;
                syncStatus["lorleza_connector"] = new EntityReference("lorleza_connector", new Guid(connectorId));
                syncStatus["lorleza_message"] = new OptionSetValue(message);
                syncStatus["lorleza_entityname"] = entityName;
                _syncStatus = config.Service.Create(syncStatus);
                Utility.SetTrace($"Sync Status record created.", config, ref traceLog);
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return _syncStatus;
        }
        #endregion
        /// <summary>
        /// Retrieve Team Name
        /// </summary>
        /// <param name="teamId">teamid to set</param>
        /// <param name="config">Workflow Config Object</param>
        /// <returns>team name</returns>
        private string RetrieveTeamsToSetTeamName(Guid teamId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            // Returns the team's name, or an empty string when no team has this id.
            string logMethodName = "RetrieveTeamsToSetTeamName :";
            string xmlToFetchData = "";
            EntityCollection records = null;
            string teamName = string.Empty;
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                xmlToFetchData = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='team'>
                                <attribute name='name' />
                                <attribute name='businessunitid' />
                                <attribute name='teamid' />
                                <attribute name='teamtype' />
                                <order attribute='name' descending='false' />
                                <filter type='and'>
                                  <condition attribute='teamid' operator='eq' value='{teamId}' />
                                </filter>
                              </entity>
                            </fetch>";
                records = config.Service.RetrieveMultiple(new FetchExpression(xmlToFetchData));
                if (records != null && records.Entities.Count > 0)
                {
                    teamName = records.Entities[0].GetAttributeValue<string>("name");
                    Utility.SetTrace($"Got Team Name {teamName}", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }

            return teamName;
        }
        /// <summary>
        /// Retrieve User Name when no name is passed
        /// </summary>
        /// <param name="businessUnitid">businessunit Id</param>
        /// <param name="userId">user id</param>
        /// <param name="config">Workflow Config Object</param>
        /// <returns>user name</returns>
        private string RetrieveUserNameBasedOnId(ref Guid businessUnitid, string userId, ref StringBuilder traceLog, WorkflowConfig config)
        {
            // Returns the full name of the user with this id and writes the user's business unit
            // into businessUnitid by ref, but only for a user matching all filters: accessmode 0,
            // enabled, with an azureactivedirectoryobjectid, and joined to a
            // lorleza_connectiondetail row whose lorleza_sharepointuserid is set. With no match,
            // the name is an empty string and businessUnitid keeps the caller's value.
            string logMethodName = "RetrieveUserNameBasedOnId";
            string xmlToFetchData = "";
            string userName = "";
            EntityCollection records = null;
            try
            {
                Utility.SetTrace($"Inside {logMethodName}", config, ref traceLog);
                // userId is passed through SecurityElement.Escape, so quotes, ampersands and angle
                // brackets in it are written as XML entities inside the value attribute.
                xmlToFetchData = $@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='systemuser'>
                                <attribute name='fullname' />
                                <attribute name='businessunitid' />
                                <attribute name='title' />
                                <attribute name='systemuserid' />
                                <order attribute='fullname' descending='false' />
                                <filter type='and'>
                                  <condition attribute='systemuserid' operator='eq'  value='{System.Security.SecurityElement.Escape(userId)}' />
                                <condition attribute='accessmode' operator='eq' value='0' />
                                <condition attribute='azureactivedirectoryobjectid' operator='not-null' />
                                <condition attribute='isdisabled' operator='eq' value='0' />
                                </filter>
                            <link-entity name='lorleza_connectiondetail' from='lorleza_user' to='systemuserid' link-type='inner' alias='SPUser'>
                            <filter type='and'>
                            <condition attribute='lorleza_sharepointuserid' operator='not-null' />
                            </filter>
                            </link-entity>
                              </entity>
                            </fetch>";
                records = config.Service.RetrieveMultiple(new FetchExpression(xmlToFetchData));
                Utility.SetTrace($"Team Collection Count {records}", config, ref traceLog);
                if (records != null && records.Entities.Count > 0)
                {
                    userName = records.Entities[0].GetAttributeValue<string>("fullname");
                    Utility.SetTrace($"Got User Name {userName}", config, ref traceLog);
                    // Read only after the count check, and only from the first row.
                    businessUnitid = records.Entities[0].GetAttributeValue<EntityReference>("businessunitid").Id;
                    Utility.SetTrace($"Got user BUID  {userName}", config, ref traceLog);
                }
            }
            catch (FaultException<OrganizationServiceFault> exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (InvalidPluginExecutionException exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            catch (Exception exc)
            {
                Utility.SetTrace($"Exited from {logMethodName}", config, ref traceLog);
                throw new InvalidPluginExecutionException(exc.InnerException != null && exc.InnerException.Message != null
                          ? exc.InnerException.Message : exc.Message);
            }
            return userName;
        }

    }
    #endregion
}
