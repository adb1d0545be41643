/*
 * Runs as a workflow step on an email, sales literature item or note, checks licensing, decides
 * how attachments are handled, and passes each attachment body to CallFunctionMoveAttachments
 * together with a matching entity configuration and its connector. Execute builds a WorkflowConfig
 * and hands the primary entity id and name to InitiateProcess. InitiateProcess reads the CRM URL
 * and the optional bulk migration job, builds a record link, validates the license and branches on
 * the entity's logical name. The attachment action comes from the job when it sets one, otherwise
 * from the configuration's automove option. For emails, DeleteAttachments also removes the
 * attachments once they have been moved. Every helper traces its steps and rethrows errors as
 * InvalidPluginExecutionException; Execute catches them and writes an error log record instead of
 * rethrowing.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
using Solralia.Attach2Dynamics.WorkFlows.Helper;

namespace Solralia.Attach2Dynamics.WorkFlows
{
    /// <summary>
    /// Custom Workflow activity that moves attachments of CRM records to the configured document storage
    /// </summary>
    public partial class MoveAttachments : CodeActivity
    {
        #region Parameter Definition

        [Input("Email Record")]
        [ReferenceTarget("email")]
        [RequiredArgument]
        public InArgument<EntityReference> rEmail { get; set; }

        #endregion

        /// <summary>
        /// Entry point called by the workflow runtime. The record it processes is the context's
        /// primary entity, and its id and logical name are passed on unchanged to InitiateProcess.
        /// Both catch blocks reduce the error to a single message and record it through
        /// CreateErrorLogRecord, filling in only the record id. Execute itself does not rethrow, so
        /// a failure is recorded in an error log record rather than raised by this step.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            #region Variable Declaration

            // Used only as a label in the exit trace written by the catch blocks.
            string strLogMessage = "Execute ";
            WorkflowConfig config = null;
            // Declared outside the try block so that both catch blocks can put the record id into
            // the error log.
            Guid _contextRecordId = Guid.Empty;

            #endregion Variable Declaration

            try
            {
                #region Initiated Variables

                config = new WorkflowConfig(executionContext);
                // The primary entity id and name identify the email, sales literature item or note
                // that triggered the workflow; InitiateProcess switches on the name.
                _contextRecordId = config.WorkflowContext.PrimaryEntityId;
                string _contextEntityName = config.WorkflowContext.PrimaryEntityName;

                config.Tracing.Trace(string.Format("contextRecordId- {0}", _contextRecordId));
                config.Tracing.Trace(string.Format("contextEntityName- {0}", _contextEntityName));
                InitiateProcess(config, _contextRecordId, _contextEntityName, executionContext);

                #endregion Initiated Variables
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                // The inner exception's text is preferred, because every helper rethrows with the
                // innermost message it saw, so by this point it is usually the original error
                // text.
                string message = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                // The file name, record URL and configuration arguments are left empty or null
                // because a failure here can happen before any of them is known.
                CreateErrorLogRecord(config, "", _contextRecordId.ToString(), "", message, null);

            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + strLogMessage);

                string message = (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message;
                // This is the same handling as above, but for exceptions that were not already
                // turned into InvalidPluginExecutionException.
                CreateErrorLogRecord(config, "", _contextRecordId.ToString(), "", message, null);

            }
        }
        /// <summary>
        /// This Method Validates if client has entered their license key
        /// </summary>
        /// <param name="config"></param>
        /// <param name="bmjId"></param>
        private void ValidateLicense(WorkflowConfig config, string bmjId)
        {
            #region Variable Declaration

            // Asks LicenseValidations about each license record name returned by
            // Utility.GetLicenseRecords and counts how many return a non-empty result dictionary.
            // The method fails only when every record returned one: it first updates the bulk
            // migration job if an id was given, then throws that result's Message. Example: with
            // three records whose results have 1, 0 and 1 entries, licenseCount ends at 2 and the
            // method returns normally; with 1, 1 and 1 it throws on the third. With no license
            // records the loop never runs.
            string strLogMessage = "ValidateLicense : ";
            Dictionary<string, string> result = null;
            // Counts the license records whose validation returned a non-empty result; it is
            // compared against the total number of records.
            int licenseCount = 0; // to maintain the total license count.

            #endregion Variable Declaration

            #region Try code

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", strLogMessage));

                result = new Dictionary<string, string>();

                // An empty organization name is passed on when the context has none, so
                // LicenseValidation always receives a non-null string.
                string orgName = !string.IsNullOrEmpty(config.WorkflowContext.OrganizationName) ? config.WorkflowContext.OrganizationName : string.Empty;

                //get all license records names
                List<string> licnseRecordNames = Utility.GetLicenseRecords(config);

                SharePointSecuritySync.Workflows.Helper.LicenseValidations licenseObj = new SharePointSecuritySync.Workflows.Helper.LicenseValidations();
                for (int i = 0; i < licnseRecordNames.Count; i++)
                {
                    // result is overwritten on each pass, so the message that is thrown comes from
                    // the last record checked.
                    result = licenseObj.LicenseValidation(config.Service, orgName, config.Tracing, licnseRecordNames[i]);

                    if (result.Count > 0)
                    {
                        licenseCount++;
                        // This assumes that any non-empty result contains the key "Message"; if
                        // the key is missing, the KeyNotFoundException is caught below and
                        // rethrown as InvalidPluginExecutionException.
                        config.Tracing.Trace(string.Format("License Message : [{0}] : {1}", licnseRecordNames[i], result["Message"]));
                        // licenseCount can never exceed i + 1, so equality with the total is
                        // possible only on the last index, and only when every earlier record also
                        // returned a result.
                        if (licnseRecordNames.Count == licenseCount)
                        {
                            if (!string.IsNullOrEmpty(bmjId))
                            {
                                // The job is updated before the throw because the throw ends the
                                // method; a single-record run (empty bmjId) skips this step.
                                UpdateBulkMigrationJobRecord(config, bmjId);
                            }
                            throw new InvalidPluginExecutionException(result["Message"]);
                        }
                    }
                }

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                // The rethrown exception carries only the message text, preferring the inner
                // exception's message when there is one.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            #endregion Try Code
        }

        /// <summary>
        /// This method updates the Bulk Migration Job record's fields.
        /// </summary>
        internal static void UpdateBulkMigrationJobRecord(WorkflowConfig config, string bmjId)
        {
            #region Variable Declaration

            // Writes statecode 1 and statuscode 2 to the lorleza_bulkmigrationjob record with id
            // bmjId in one Update call. bmjId must be a Guid string; new Guid throws
            // FormatException otherwise, and that is rethrown as InvalidPluginExecutionException.
            // The method is internal static, so it needs only a WorkflowConfig and not an
            // instance.
            string strLogMessage = "UpdateBulkMigrationJobRecord : ";

            Entity bmjEntity = null;
            int statusCode = 2;
            int stateCode = 1;

            #endregion Variable Declaration

            #region Try code

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", strLogMessage));

                // The entity holds only its id and the two status attributes, so Update changes
                // just those columns on the existing record.
                bmjEntity = new Entity("lorleza_bulkmigrationjob");
                bmjEntity.Id = new Guid(bmjId);
                bmjEntity["statecode"] = new OptionSetValue(stateCode);
                bmjEntity["statuscode"] = new OptionSetValue(statusCode);
                config.Service.Update(bmjEntity);
                config.Tracing.Trace("BMJ record updated successfully");

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            #endregion Try Code
        }
        #region Private Methods

        /// <summary>
        /// This method is used to initiate process for copy attachments from CRM Records to Drive or SharePoint
        /// </summary>
        /// <param name="config"></param>
        /// <param name="_currentRecordId"></param>
        /// <param name="_currentEntityName"></param>
        private void InitiateProcess(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, CodeActivityContext executionContext)
        {
            #region Variable Declaration

            // Prepares the values that all three attachment paths share: the CRM base URL without
            // its query string, the bulk migration job id, a link to the current record, and the
            // attachment action and connector taken from the job. It then runs the license check
            // and dispatches on the entity name. Values left empty or zero here mean "not given",
            // and the later methods fill them in from the entity configuration.
            string strLogMessage = "InitiateProcess : ";
            string InCrmUrlString = string.Empty;
            string recordURL = string.Empty;
            string bmjId = string.Empty;
            Entity entityBulkJob = null;
            int moveAttachments = 0;
            EntityReference connectorBMJ = null;
            string crmURL = string.Empty;

            #endregion Variable Declaration

            #region Try code

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", strLogMessage));

                InCrmUrlString = InCrmUrl.Get(executionContext);
                config.Tracing.Trace(string.Format("Crm Url : {0}", InCrmUrlString));
                // Drops everything from the first '?', so a URL of the form base/?param=x becomes
                // base/ before main.aspx is appended.
                InCrmUrlString = InCrmUrlString.Split('?')[0];

                crmURL = InCrmUrlString.Split('?')[0].Split(':')[0];

                //we get BMJ id from SP workflow, hence checking for null. We will log the error on error log entity.
                if (BulkMigrationJobRecord.Get(executionContext) != null)
                {
                    config.Tracing.Trace(string.Format("inside Bulk migration job : {0}", bmjId));
                    // bmjId stays an empty string when no job reference is passed; later steps use
                    // IsNullOrEmpty on it to tell bulk runs apart from single-record runs.
                    bmjId = Convert.ToString(BulkMigrationJobRecord.Get(executionContext).Id);
                }
                config.Tracing.Trace(string.Format("Bulk migration job : {0}", bmjId));

                //checking if url entered by user has '/' at the end or not.
                InCrmUrlString = InCrmUrlString.EndsWith("/") ? string.Format("{0}main.aspx", InCrmUrlString) : string.Format("{0}/main.aspx", InCrmUrlString);

                {
                    // Example: for the base main.aspx URL, entity email and id G, recordURL
                    // becomes that URL followed by ?etn=email&extraqs=&id=G&pagetype=entityrecord.
                    // Because of the trailing-slash check above, exactly one '/' comes before
                    // main.aspx.
                    recordURL = string.Format("{0}?etn={1}&extraqs=&id={2}&pagetype=entityrecord", InCrmUrlString, _currentEntityName, _currentRecordId);
                }

                // The license check runs before any attachment is read, so a failed check stops
                // all processing; it receives bmjId so that it can update the job first.
                ValidateLicense(config, bmjId);

                if (!string.IsNullOrEmpty(bmjId))
                {
                    // Only the attachment action and connector columns are requested, which is all
                    // the rest of this method needs from the job.
                    entityBulkJob = config.Service.Retrieve("lorleza_bulkmigrationjob", new Guid(bmjId), new ColumnSet("lorleza_attachmentaction", "lorleza_connectorid"));
                    config.Tracing.Trace(string.Format("entitybulkJob count: {0}", entityBulkJob.Attributes.Count()));

                    // Zero means the job did not set an action; each InitiateMove method then
                    // falls back to the configuration's lorleza_automoveattachments value.
                    moveAttachments = (entityBulkJob != null && entityBulkJob.Contains("lorleza_attachmentaction")) ?
                     entityBulkJob.GetAttributeValue<OptionSetValue>("lorleza_attachmentaction").Value : 0;

                    // The job's connector, if any, is passed to every RetrieveEntityConfiguration
                    // call so that the configuration lookup can take it into account.
                    connectorBMJ = (entityBulkJob != null && entityBulkJob.Contains("lorleza_connectorid")) ? entityBulkJob.GetAttributeValue<EntityReference>("lorleza_connectorid") : null;
                }
                config.Tracing.Trace(string.Format("moveAttachments: {0}", moveAttachments));

                // The name is matched in lower case; any entity other than these three falls
                // through without any action.
                switch (_currentEntityName.ToLower())
                {
                    case "email":

                        InitiateMoveEmailAttachments(config, _currentRecordId, _currentEntityName, executionContext, recordURL, bmjId, moveAttachments, connectorBMJ, crmURL);

                        break;
                    case "salesliteratureitem":

                        InitiateMoveSalesLiteratureAttachments(config, _currentRecordId, _currentEntityName, recordURL, bmjId, moveAttachments, connectorBMJ, crmURL);
                        break;

                    case "annotation":
                        InitiateMoveNotes(config, _currentRecordId, _currentEntityName, recordURL, bmjId, moveAttachments, connectorBMJ, crmURL);

                        break;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            #endregion Try Code
        }

        /// <summary>
        /// This method initiates process to move CRM notes attachments
        /// </summary>
        /// <param name="config"></param>
        /// <param name="_currentRecordId"></param>
        /// <param name="_currentEntityName"></param>
        private void InitiateMoveNotes(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, string recordURL, string bmjId, int moveAttachments, EntityReference connectorBMJ, string crmURL)
        {
            #region Variable Declaration

            // Reads the first row from RetrieveNote and returns early if its subject or note text
            // contains the marker Ignore#Ignore. Otherwise, when the note has a document body, it
            // looks up the entity configuration for the note's regarding record (objectid). It
            // then passes the body, cleaned file name, note text and size to
            // CallFunctionMoveAttachments with an empty title. A note with no body, or with no
            // matching configuration, is left untouched.
            string strLogMessage = "InitiateMoveNotes : ";
            EntityReference regardingObject = null;
            string documentBody = "";
            EntityCollection entityConfigurations = null;
            EntityCollection annotationCollection = null;
            string noteText = string.Empty;
            string fileName = string.Empty;
            int fileSize = 0;
            string strSubject = "", strNoteText = "";

            #endregion Variable Declaration

            #region Try Code

            try
            {
                #region Retreive Note and get values from response

                annotationCollection = RetrieveNote(config, _currentRecordId);
                // This relies on RetrieveNote returning at least one row; indexing an empty
                // collection throws, and that error is caught and rethrown below.
                Entity entNote = annotationCollection[0];

                strSubject = entNote.Contains("subject") ? entNote.GetAttributeValue<string>("subject") : "";
                strNoteText = entNote.Contains("notetext") ? entNote.GetAttributeValue<string>("notetext") : "";

                // The marker is checked before anything else is read, so a note whose subject or
                // text contains Ignore#Ignore is never moved.
                if (strSubject.Contains("Ignore#Ignore") || strNoteText.Contains("Ignore#Ignore")) return;

                documentBody = entNote.Contains("documentbody") ? entNote.GetAttributeValue<string>("documentbody") : "";
                regardingObject = entNote.Contains("objectid") ? entNote.GetAttributeValue<EntityReference>("objectid") : null;

                fileName = entNote.Contains("filename") ? entNote.GetAttributeValue<string>("filename") : "";
                // The file name is cleaned by Utility.RemoveSpecialCharacters before it is traced
                // or passed on, so the name used downstream is the cleaned one.
                fileName = Utility.RemoveSpecialCharacters(fileName, config, true);
                config.Tracing.Trace(string.Format("filename: {0}", fileName));

                noteText = entNote.Contains("notetext") ? entNote.GetAttributeValue<string>("notetext") : string.Empty;
                // A missing filesize attribute is passed on as 0.
                fileSize = entNote.Contains("filesize") ? entNote.GetAttributeValue<int>("filesize") : 0;
                config.Tracing.Trace(string.Format("file size: {0}", fileSize));
                config.Tracing.Trace(string.Format("Logical Name: {0}, Id: {1}", regardingObject.LogicalName, regardingObject.Id));


                #endregion Retreive Note and get values from response

                if (!string.IsNullOrEmpty(documentBody))
                {
                    entityConfigurations = RetrieveEntityConfiguration(config, regardingObject, bmjId, connectorBMJ);
                    config.Tracing.Trace(string.Format("{0}: entity configuration count{1}.", strLogMessage, entityConfigurations.Entities.Count));

                    if (entityConfigurations != null && entityConfigurations.Entities.Count > 0)
                    {
                        // When several configurations match, the first row returned is used.
                        Entity entityConfiguration = entityConfigurations[0]; //getting the first entity configuration for regarding object.

                        config.Tracing.Trace(string.Format("{0}: Before creating Connector.", strLogMessage));

                        Connector connector = GenerateConnectorCollection(entityConfiguration, config);

                        config.Tracing.Trace(string.Format("{0}: After creating Connector.", strLogMessage));

                        // The job's action takes precedence; the configuration's automove option
                        // is used only when the job gave 0 or there was no job.
                        if (moveAttachments == 0)
                            moveAttachments = entityConfiguration.Contains("lorleza_automoveattachments") ?
                        (entityConfiguration.GetAttributeValue<OptionSetValue>("lorleza_automoveattachments")).Value : 0;

                        config.Tracing.Trace(string.Format("moveAttachments: {0}", moveAttachments));

                        // The note text goes into the descriptive text parameter, and the title
                        // parameter is an empty string.
                        CallFunctionMoveAttachments(config, regardingObject, documentBody, fileName, _currentRecordId, noteText, _currentEntityName, entityConfiguration, connector, fileSize, recordURL, bmjId, moveAttachments, crmURL, "");
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            #endregion Try Code
        }

        /// <summary>
        /// This method initiates process to move CRM sales literature attachments
        /// </summary>
        /// <param name="config"></param>
        /// <param name="_currentRecordId"></param>
        /// <param name="_currentEntityName"></param>
        private void InitiateMoveSalesLiteratureAttachments(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, string recordURL, string bmjId, int moveAttachments, EntityReference connectorBMJ, string crmURL)
        {
            #region Variable Declaration

            // Works like the note path but on the first row from
            // RetrieveSalesLiteratureAttachments. The parent sales literature record
            // (salesliteratureid) is used as the regarding record, the abstract as the descriptive
            // text, and the attachment's title is passed as the last argument. There is no
            // ignore-marker check. Nothing is moved when the attachment has no document body or no
            // configuration matches.
            string strLogMessage = "InitiateMoveSalesLiteratureAttachments : ";
            EntityReference regardingObject = null;
            string documentBody = string.Empty;
            EntityCollection entityConfigurations = null;
            EntityCollection salesLiteratureItemAttachmentCollection = null;
            string abstractText = string.Empty;
            string fileName = string.Empty;
            string title = string.Empty;
            int fileSize = 0;

            #endregion Variable Declaration

            #region Try Code

            try
            {
                #region Retreive Sales Literature Attachments and get values from response

                salesLiteratureItemAttachmentCollection = RetrieveSalesLiteratureAttachments(config, _currentRecordId);
                // This relies on the retrieve returning at least one attachment row; only that
                // first row is processed.
                Entity salesLiteratureItemAttachment = salesLiteratureItemAttachmentCollection[0];

                documentBody = salesLiteratureItemAttachment.Contains("documentbody") ? salesLiteratureItemAttachment.GetAttributeValue<string>("documentbody") : "";
                // The regarding record for configuration lookup is the parent sales literature,
                // not the attachment row itself.
                regardingObject = salesLiteratureItemAttachment.Contains("salesliteratureid") ? salesLiteratureItemAttachment.GetAttributeValue<EntityReference>("salesliteratureid") : null;
                abstractText = salesLiteratureItemAttachment.Contains("abstract") ? salesLiteratureItemAttachment.GetAttributeValue<string>("abstract") : string.Empty;
                fileName = salesLiteratureItemAttachment.Contains("filename") ? salesLiteratureItemAttachment.GetAttributeValue<string>("filename") : "";
                title = salesLiteratureItemAttachment.Contains("title") ? salesLiteratureItemAttachment.GetAttributeValue<string>("title") : "";
                // The cleaned file name replaces the original before it is passed on; title is
                // passed through unchanged.
                fileName = Utility.RemoveSpecialCharacters(fileName, config, true);

                fileSize = salesLiteratureItemAttachment.Contains("filesize") ? salesLiteratureItemAttachment.GetAttributeValue<int>("filesize") : 0;
                config.Tracing.Trace(string.Format("file size: {0}", fileSize));

                config.Tracing.Trace(string.Format("Name: {0}, Logical Name: {1}, Id: {2}", regardingObject.Name, regardingObject.LogicalName, regardingObject.Id));

                #endregion Retreive Sales Literature Attachments and get values from response

                if (!string.IsNullOrEmpty(documentBody))
                {
                    entityConfigurations = RetrieveEntityConfiguration(config, regardingObject, bmjId, connectorBMJ);
                    config.Tracing.Trace(string.Format("{0}: entity configuration count{1}.", strLogMessage, entityConfigurations.Entities.Count));

                    if (entityConfigurations != null && entityConfigurations.Entities.Count > 0)
                    {
                        Entity entityConfiguration = entityConfigurations[0]; //getting the first entity configuration for regarding object.

                        config.Tracing.Trace(string.Format("{0}: Before creating Connector.", strLogMessage));

                        Connector connector = GenerateConnectorCollection(entityConfiguration, config);

                        config.Tracing.Trace(string.Format("{0}: After creating Connector.", strLogMessage));

                        if (moveAttachments == 0)
                            moveAttachments = entityConfiguration.Contains("lorleza_automoveattachments") ?
                         (entityConfiguration.GetAttributeValue<OptionSetValue>("lorleza_automoveattachments")).Value : 0;

                        config.Tracing.Trace(string.Format("moveAttachments: {0}", moveAttachments));

                        // Unlike the note path, the attachment's title is passed as the final
                        // argument.
                        CallFunctionMoveAttachments(config, regardingObject, documentBody, fileName, _currentRecordId, abstractText, _currentEntityName, entityConfiguration, connector, fileSize, recordURL, bmjId, moveAttachments, crmURL, title);

                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            #endregion Try Code
        }

        /// <summary>
        /// This method initiates process to move attachments of emails
        /// </summary>
        /// <param name="config"></param>
        /// <param name="_currentRecordId"></param>
        /// <param name="_currentEntityName"></param>
        /// <param name="executionContext"></param>
        private void InitiateMoveEmailAttachments(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, CodeActivityContext executionContext, string recordURL, string bmjId, int moveAttachments, EntityReference connectorBMJ, string crmURL)
        {
            #region Variable Declaration

            // Reads all attachments of the email and works out the regarding record, falling back
            // to the email itself when the email has none. The connector comes from the
            // configuration found for the email, and that connector is used to create an Email
            // Attachments library when needed. The configuration found for the regarding record is
            // used to move each attachment. If the action is DeleteAttachments, the email's
            // attachments are deleted after all of them have been passed on. If no configuration
            // exists for the regarding record, an error log entry is written instead.
            string strLogMessage = "InitiateMoveEmailAttachments : ";
            EntityReference regardingObject = null;
            EntityCollection entityConfigurations = null;
            EntityCollection emailColl = null;
            Entity email = null;
            string SPFolder = string.Empty;

            EntityReference bmj = null;
            EntityCollection bmjEntityColl = null;


            #endregion Variable Declaration

            #region Try

            try
            {
                // The attachments are read first so that the same collection can be used both for
                // moving and for deleting.
                emailColl = this.RetrieveEmailAttachment(config, _currentRecordId);
                config.Tracing.Trace(string.Format("Attachment Count: {0}", emailColl.Entities.Count));

                email = config.Service.Retrieve(_currentEntityName, _currentRecordId, new ColumnSet("regardingobjectid"));
                config.Tracing.Trace(string.Format("Email Entity: {0}", _currentEntityName));

                // An email without a regarding record is treated as its own regarding record, so
                // configuration lookup and folder naming still have an entity to work with.
                if (email == null || !(email.Attributes.Contains("regardingobjectid")))
                {
                    regardingObject = new EntityReference("email", _currentRecordId);
                }
                else
                {
                    regardingObject = email.GetAttributeValue<EntityReference>("regardingobjectid");
                }
                config.Tracing.Trace(string.Format("Regarding Entity ID: {0}, Regarding entity name: {1}", regardingObject.Id, regardingObject.LogicalName));

                // Despite its name, this reference points to the current email. The first
                // configuration lookup uses it, while the later lookup uses the regarding record.
                bmj = new EntityReference(_currentEntityName, _currentRecordId);

                entityConfigurations = RetrieveEntityConfiguration(config, bmj, bmjId, connectorBMJ);

                if (entityConfigurations != null && entityConfigurations.Entities.Count > 0)
                {
                    // This first configuration supplies the connector and connector type used for
                    // library creation and for every move.
                    Entity entityConfiguration = entityConfigurations[0]; //getting the first entity configuration for regarding object.

                    config.Tracing.Trace(string.Format("{0}: Before creating Connector.", strLogMessage));

                    Connector connector = GenerateConnectorCollection(entityConfiguration, config);

                    config.Tracing.Trace(string.Format("{0}: After creating Connector.", strLogMessage));
                    config.Tracing.Trace(string.Format("{0}: Connector.{1}", strLogMessage, connector.name));

                    #region Call Create SharePoint Folder Structure
                    // This stays a default OptionSetValue when the aliased
                    // conn.lorleza_connectortype column is absent, and
                    // CallCreateSharePointDocumentLibrary acts only when the value matches the
                    // SharePoint connector type.
                    OptionSetValue connectorType = new OptionSetValue();
                    if (entityConfiguration.Attributes.Contains("conn.lorleza_connectortype"))
                        connectorType = (OptionSetValue)(entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_connectortype")).Value;
                    // The Email Attachments library is ensured only when the regarding record is
                    // an email, which includes the case where the email had no regarding record
                    // and fell back to itself.
                    if (regardingObject.LogicalName == "email")
                    {
                        SPFolder = "Email Attachments";
                        this.CallCreateSharePointDocumentLibrary(config, connectorType, connector, entityConfiguration, SPFolder, crmURL);
                    }
                    #endregion

                    if (moveAttachments == 0)
                        moveAttachments = entityConfiguration.Contains("lorleza_automoveattachments") ?
                     (entityConfiguration.GetAttributeValue<OptionSetValue>("lorleza_automoveattachments")).Value : 0;

                    config.Tracing.Trace(string.Format("moveAttachments: {0}", moveAttachments));
                    config.Tracing.Trace(string.Format("Time: {0}", DateTime.Now));

                    config.Tracing.Trace(string.Format("Attachments Uploaded. Time: {0}", DateTime.Now));

                    // This second lookup uses the regarding record, and its first row is the
                    // configuration passed with each attachment; the connector still comes from
                    // the email's configuration.
                    bmjEntityColl = RetrieveEntityConfiguration(config, regardingObject, bmjId, connectorBMJ);

                    //call function to read attachments of email to move them to either document or sharepoint.
                    if (bmjEntityColl != null && bmjEntityColl.Entities.Count > 0)
                    {
                        // Each attachment with a body is passed on before the switch runs, so
                        // deletion never starts until every move call has returned.
                        this.ReadEmailAttachmentAndCallMoveAttachment(config, _currentRecordId, _currentEntityName, connector, bmjEntityColl[0], emailColl, recordURL, bmjId, moveAttachments, regardingObject, crmURL);

                        // KeepAttachments does nothing, DeleteAttachments removes the email's
                        // attachments, and any other value, including 0, leaves them in place.
                        switch (moveAttachments)
                        {
                            case (int)Helper.AttachmentAction.KeepAttachments:
                                //Keep Attachments
                                break;
                            case (int)Helper.AttachmentAction.DeleteAttachments:
                                //Delete Attachments
                                DeleteEmailAttachments(config, _currentRecordId, _currentEntityName, emailColl, executionContext);
                                break;
                        }
                    }
                    else
                    {
                        //generating error log if attachment does not have any configured attachments
                        if (emailColl != null && emailColl.Entities.Count > 0)
                        {
                            Entity emailAttachment = emailColl[0];
                            string fileName = (emailAttachment != null && emailAttachment.Attributes.Contains("filename")) ? emailAttachment.GetAttributeValue<string>("filename") : "";
                            // The email's own configuration is attached to the log entry, since
                            // the regarding record has none.
                            this.CreateErrorLogRecord(config, fileName, _currentRecordId.ToString(), recordURL, "Entity configuration for regarding object does not exists", entityConfiguration);
                        }
                    }
                }
            }
            #endregion Try
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This method is to read email attachment collection by iterating it.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="_currentRecordId"></param>
        /// <param name="_currentEntityName"></param>
        /// <param name="connector"></param>
        /// <param name="entityConfiguration"></param>
        /// <param name="emailColl"></param>
        /// <param name="recordURL"></param>
        private void ReadEmailAttachmentAndCallMoveAttachment(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, Connector connector, Entity entityConfiguration, EntityCollection emailColl, string recordURL, string bmjId, int moveAttachments, EntityReference regardingObject, string crmURL)
        {
            #region Variable Declaration

            // Walks the email attachment collection in order, reading each row's body, cleaned
            // file name and size. Every row with a non-empty body is passed to
            // CallFunctionMoveAttachments with empty note text and an empty title. Rows without a
            // body are skipped. An exception on any row stops the loop, and the remaining
            // attachments are not processed.
            string strLogMessage = "ReadEmailAttachmentAndCallMoveAttachment : ";
            string documentBody = string.Empty;
            string noteText = string.Empty;
            string fileName = string.Empty;
            int fileSize = 0;


            #endregion Variable Declaration
            #region Try
            try
            {
                //Note: Email Attachment

                for (int i = 0; i < emailColl.Entities.Count; i++)
                {
                    config.Tracing.Trace(string.Format("Iteration: {0}, Time: {1}", i, DateTime.Now));
                    config.Tracing.Trace(string.Format("Logical Name: {0}, Id: {1}", regardingObject.LogicalName, regardingObject.Id));

                    Entity emailAttachment = emailColl[i];

                    // Email attachment rows keep their content in "body", unlike notes and sales
                    // literature attachments, which use "documentbody".
                    documentBody = emailAttachment.Contains("body") ? emailAttachment.GetAttributeValue<string>("body") : "";
                    fileName = emailAttachment.Contains("filename") ? emailAttachment.GetAttributeValue<string>("filename") : "";
                    fileName = Utility.RemoveSpecialCharacters(fileName, config, true);

                    // This is reset on every pass, and email attachments never carry descriptive
                    // text.
                    noteText = string.Empty;
                    // All three values are reassigned on each pass, so nothing from the previous
                    // attachment carries over.
                    fileSize = emailAttachment.Contains("filesize") ? emailAttachment.GetAttributeValue<int>("filesize") : 0;

                    if (!string.IsNullOrEmpty(documentBody))
                    {
                        config.Tracing.Trace(string.Format("documentBody: , yes"));


                        CallFunctionMoveAttachments(config, regardingObject, documentBody, fileName, _currentRecordId, noteText, _currentEntityName, entityConfiguration, connector, fileSize, recordURL, bmjId, moveAttachments, crmURL, "");
                    }
                }

            }
            #endregion Try
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This method is call to create SharePoint Document Library if not already existed.
        /// </summary>
        /// <param name="connectorType"></param>
        /// <param name="folderPath"></param>
        private void CallCreateSharePointDocumentLibrary(WorkflowConfig config, OptionSetValue connectorType, Connector connector, Entity entityConfiguration, string folderPath, string crmURL)
        {
            #region Variable Declaration

            // Acts only when the connector type is SharePoint. It loads the connection details for
            // the connector's authenticated_by and connector_id values, using the first row as the
            // graph setting or null when there is none. It builds an SPService that matches the
            // connector's auth type, then creates the library at folderPath only when
            // DoesPathExist reports that the path is missing. For any other connector type, the
            // method returns without doing anything.
            string strLogMessage = "CallCreateSharePointDocumentLibrary : ";
            SPService spService = null;
            bool doesFolderPathExist = false;
            Entity graphSetting = null;
            #endregion Variable Declaration
            #region Try
            try
            {
                if (connectorType.Value == (int)Utility.ConnectorType.SharePoint)
                {
                    // The connection details are loaded before the switch because the App branch
                    // and both path calls below need the first row.
                    EntityCollection connectionDetails = this.RetrieveConnectionDetails(config, connector.authenticated_by, connector.connector_id);
                    if (connectionDetails.Entities.Count == 0)
                    {
                        graphSetting = null;
                    }
                    else
                    {
                        graphSetting = connectionDetails.Entities[0];
                    }


                    //Connect with SharePoint : Start

                    switch ((AuthType)connector.auth_type_value)
                    {
                        case AuthType.Credential:
                            // Credential authentication reads the user id and password secret from
                            // aliased conn columns on the entity configuration, not from the
                            // connection details.
                            spService = new SPService((string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_id").Value, (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_passwordsecret").Value);
                            break;
                        case AuthType.App:
                            // App authentication assumes that at least one connection details row
                            // exists; its access and refresh tokens, the connector's absolute URL
                            // and crmURL are all passed to SPService.
                            var graphDetails = connectionDetails.Entities[0];
                            spService = new SPService(
                                                        (string)graphDetails.Attributes["lorleza_accesstoken"],
                                                        (string)graphDetails.Attributes["lorleza_refreshtoken"],
                                                        connector.absolute_url,
                                                        crmURL,
                                                        connector,
                                                        graphDetails,
                                                        config);
                            // For an auth type other than Credential or App, spService stays null
                            // and is passed on as is.
                            break;
                    }
                    //Connect with SharePoint : End

                    doesFolderPathExist = DoesPathExist(connector, folderPath, spService, graphSetting, config);

                    // Because the library is created only when the path is missing, running the
                    // step again for the same folder does not try to create it twice.
                    if (!doesFolderPathExist)
                    {
                        CreateSharePointDocumentLibrary(connector, folderPath, spService, graphSetting, config);
                    }
                }
            }
            #endregion Try
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);

            }
            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + strLogMessage);

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion

    }
}
