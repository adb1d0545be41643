using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
using Solralia.Attach2Dynamics.WorkFlows.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Activities;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace Solralia.Attach2Dynamics.WorkFlows
{
    public partial class MoveAttachments : CodeActivity
    {
        #region DeleteEmailAttachments
        private void DeleteEmailAttachments(WorkflowConfig config, Guid _currentRecordId, string _currentEntityName, EntityCollection emailColl, CodeActivityContext executionContext)
        {

            string mName = "DeleteEmailAttachments : ";
            try
            {
                config.Tracing.Trace(string.Format("Inside function: {0}.", mName));
                // Loop through the email attachments and delete them.
                if (emailColl.Entities.Count > 0)
                {
                    emailColl.Entities.ToList().ForEach(attchment =>
                    {
                        config.Service.Delete("activitymimeattachment", attchment.Id);
                    });
                }
                config.Tracing.Trace("Deleted successfully");

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion DeleteEmailAttachments

        #region CallFunctionMoveAttachments
        private void CallFunctionMoveAttachments(WorkflowConfig config, EntityReference regardingObject, string documentBody, string fileName, Guid _currentRecordId, string _noteText, string _currentEntityName, Entity entityConfiguration, Connector connector, int fileSize, string recordURL, string bmjId, int moveAttachments, string crmURL, string title = "")
        {
            string mName = "CallFunctionMoveAttachments : ";

            bool isBlockedExtension = false;
            string statusReason = string.Empty;
            Guid bmjStatusId = Guid.Empty;
            string CheckGuidSetting = "true";
            try
            {
                OptionSetValue connectorType = new OptionSetValue();
                if (entityConfiguration.Attributes.Contains("conn.lorleza_connectortype"))
                    connectorType = (OptionSetValue)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_connectortype").Value;

                string fileExtension = fileName.Substring(fileName.LastIndexOf(".") + 1);
                config.Tracing.Trace(string.Format("{0}: fileExtension : {1}", mName, fileExtension));

                string blockedExtension = entityConfiguration.Contains("conn.lorleza_blockedfileextensions") ? Convert.ToString(entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_blockedfileextensions").Value) : string.Empty;
                isBlockedExtension = CheckBlockedExtension(config, fileExtension, blockedExtension);

                config.Tracing.Trace(string.Format("{0}: Is blocked {1}.", mName, isBlockedExtension));

                int configFileSize = entityConfiguration.Contains("conn.lorleza_filesize") ? Convert.ToInt32(entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_filesize").Value) : 0;
                config.Tracing.Trace(string.Format("file size: {0}", fileSize));
                config.Tracing.Trace(string.Format("configFileSize: {0}", configFileSize));

                if (!string.IsNullOrEmpty(bmjId))
                {
                    bmjStatusId = CreateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _currentRecordId, recordURL, 0, 966620004, bmjId, string.Empty);
                }
                if (isBlockedExtension)
                {
                    statusReason = "This file is ignored because file is blocked in configured blocked extension.";
                }
                else if (fileSize > configFileSize * 1024)
                {
                    statusReason = "This file is ignored because the file size is greater than configured file size.";
                }
                else if (fileSize == 0)
                {
                    statusReason = "This file is ignored because the file size is 0.";
                }

                // check given values
                if (fileSize <= configFileSize * 1024 && fileSize != 0 && !isBlockedExtension)
                {
                    switch ((ConnectorType)connectorType.Value)
                    {
                        case ConnectorType.Dropbox:
                            CallMoveAttachmentsToDropBox(config, entityConfiguration, regardingObject, documentBody, fileName, _currentRecordId, _noteText, _currentEntityName, fileSize, recordURL, bmjId, moveAttachments, bmjStatusId, title, connector);
                            break;
                        case ConnectorType.SharePoint:
                            CheckGuidSetting = CheckGuidSettingForSPFolder(config);
                            MoveAttachmentsToSharePoint(entityConfiguration, documentBody, fileName, regardingObject, config, _currentRecordId, _noteText, _currentEntityName, connector, fileSize, recordURL, bmjId, moveAttachments, bmjStatusId, title, crmURL, CheckGuidSetting);
                            break;
                        case ConnectorType.AzureBlobStorage:
                            CallMoveAttachmentsToAzureBlob(entityConfiguration, documentBody, fileName, regardingObject, config, _currentRecordId, _noteText, _currentEntityName, connector, fileSize, recordURL, bmjId, moveAttachments, bmjStatusId, title);
                            break;
                    }
                }
                else
                {
                    config.Tracing.Trace(string.Format("{0}: bmjId New : {1}", mName, bmjId));
                    config.Tracing.Trace(string.Format("{0}: Guid.Empty : {1}", mName, Guid.Empty));

                    if (!string.IsNullOrEmpty(bmjId))
                    {
                        UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _currentRecordId, recordURL, 0, 966620002, bmjId, statusReason, bmjStatusId);
                    }
                    else
                    {
                        CreateErrorLogRecord(config, fileName, Convert.ToString(_currentRecordId), recordURL, statusReason, entityConfiguration);
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion CallFunctionMoveAttachments

        #region CallMoveAttachmentsToDropBox
        private void CallMoveAttachmentsToDropBox(WorkflowConfig config, Entity entityConfiguration, EntityReference regardingObject, string documentBody, string fileName, Guid _currentRecordId, string _noteText, string _currentEntityName, int fileSize, string recordURL, string bmjId, int moveAttachments, Guid bmjStatusId, string title, Connector connector)
        {
            string mName = "CallMoveAttachmentsToDropBox : ";
            string accessToken = string.Empty;
            string folderPath = string.Empty;

            try
            {
                accessToken = entityConfiguration.Contains("conn.lorleza_accesstoken") ? Convert.ToString(entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_accesstoken").Value) : "";
                folderPath = entityConfiguration.Contains("lorleza_folderpath") ? entityConfiguration.GetAttributeValue<string>("lorleza_folderpath") : "";
                bool isOverwriteFile = entityConfiguration.Contains("lorleza_overridefiles") ? entityConfiguration.GetAttributeValue<bool>("lorleza_overridefiles") : false;
                config.Tracing.Trace(string.Format("{0}:isOverwriteFile : {1}", mName, isOverwriteFile));
                if (!string.IsNullOrEmpty(accessToken))
                {
                    // Get a folder name
                    string primaryFieldName = entityConfiguration.GetAttributeValue<string>("lorleza_primaryname");
                    config.Tracing.Trace("{0}: Primary Field Name: {1}", mName, primaryFieldName);

                    if (regardingObject.LogicalName.ToLower() == "email")
                    {
                        folderPath = "/Email Attachments";
                    }
                    else
                    {
                        string folderName = RetrieveFolderName(primaryFieldName, regardingObject, config, _currentEntityName, "true");
                        folderName = Utility.RemoveSpecialCharacters(folderName, config, false);
                        config.Tracing.Trace("{0}: Folder Name: {1}", mName, folderName);

                        folderPath = _currentEntityName.ToLower() != "email" ? folderPath + "/" + folderName : folderPath + "/" + folderName + "/Emails";
                    }

                    // set the workspace and teamfolder from dropbox config
                    if (connector.workspace == 1)
                    {
                        folderPath = "/" + connector.teamfolder + folderPath;
                    }
                    MoveAttachmentsToDropBox(config, regardingObject, documentBody, fileName, folderPath, accessToken, isOverwriteFile, _currentRecordId, _noteText, _currentEntityName, fileSize, recordURL, bmjId, moveAttachments, bmjStatusId, title);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion CallMoveAttachmentsToDropBox

        #region CheckBlockedExtension
        private bool CheckBlockedExtension(WorkflowConfig config, string fileExtension, string blockedExtension)
        {
            string mName = "CheckBlockedExtension : ";
            bool isBlocked = false;
            String[] blockedFileExtension = new string[] { };
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));
                blockedFileExtension = blockedExtension.Split(';');
                config.Tracing.Trace(string.Format("blockecextension : {0}", blockedFileExtension[0].ToString().ToLower()));
                for (int i = 0; i < blockedFileExtension.Length; i++)
                {
                    if (fileExtension.ToLower() == blockedFileExtension[i].ToString().ToLower())
                    {
                        isBlocked = true;
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return isBlocked;
        }
        #endregion CheckBlockedExtension

        #region CreateBulkMigrationJobStatusRecord
        private Guid CreateBulkMigrationJobStatusRecord(WorkflowConfig config, string fileName, decimal fileSize, Guid recordId, string recordUrl, int statecode, int status, string bmjId, string reason)
        {
            string mName = "CreateBulkMigrationJobStatusRecord : ";
            Entity bulkMigrationJobStatusEntity = null;
            Guid bmjStatusId = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));

                bulkMigrationJobStatusEntity = new Entity("lorleza_bulkmigrationjobstatus");
                bulkMigrationJobStatusEntity["lorleza_name"] = fileName + "-" + (fileSize / 1000);
                bulkMigrationJobStatusEntity["lorleza_filename"] = fileName;
                bulkMigrationJobStatusEntity["lorleza_filesize"] = fileSize / 1000;
                bulkMigrationJobStatusEntity["lorleza_reason"] = reason;
                bulkMigrationJobStatusEntity["lorleza_recordid"] = Convert.ToString(recordId);
                bulkMigrationJobStatusEntity["lorleza_recordurl"] = recordUrl;
                bulkMigrationJobStatusEntity["statecode"] = new OptionSetValue(statecode);
                bulkMigrationJobStatusEntity["statuscode"] = new OptionSetValue(status);
                bulkMigrationJobStatusEntity["lorleza_bulkmigrationjobid"] = new EntityReference("lorleza_bulkmigrationjob", new Guid(bmjId));
                bmjStatusId = config.Service.Create(bulkMigrationJobStatusEntity);
                config.Tracing.Trace("Status record created successfully");

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return bmjStatusId;
        }
        #endregion CreateBulkMigrationJobStatusRecord

        #region UpdateBulkMigrationJobStatusRecord
        private void UpdateBulkMigrationJobStatusRecord(WorkflowConfig config, string fileName, decimal fileSize, Guid recordId, string recordUrl, int statecode, int status, string bmjId, string reason, Guid bmjStatusId)
        {
            string mName = "UpdateBulkMigrationJobStatusRecord : ";
            Entity bulkMigrationJobStatusEntity = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));

                bulkMigrationJobStatusEntity = new Entity("lorleza_bulkmigrationjobstatus");
                bulkMigrationJobStatusEntity.Id = bmjStatusId;
                bulkMigrationJobStatusEntity["lorleza_filename"] = fileName;
                bulkMigrationJobStatusEntity["lorleza_filesize"] = fileSize / 1000;
                bulkMigrationJobStatusEntity["lorleza_reason"] = reason;
                bulkMigrationJobStatusEntity["lorleza_recordid"] = Convert.ToString(recordId);
                bulkMigrationJobStatusEntity["lorleza_recordurl"] = recordUrl;
                bulkMigrationJobStatusEntity["statecode"] = new OptionSetValue(statecode);
                bulkMigrationJobStatusEntity["statuscode"] = new OptionSetValue(status);
                bulkMigrationJobStatusEntity["lorleza_bulkmigrationjobid"] = new EntityReference("lorleza_bulkmigrationjob", new Guid(bmjId));
                config.Service.Update(bulkMigrationJobStatusEntity);

                config.Tracing.Trace("Status record updated successfully");
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion UpdateBulkMigrationJobStatusRecord

        #region CreateErrorLogRecord
        private void CreateErrorLogRecord(WorkflowConfig config, string fileName, string recordId, string recordUrl, string error, Entity entityConfiguration)
        {
            string mName = "CreateErrorLogRecord : ";
            Entity errorLogEntity = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));

                errorLogEntity = new Entity("lorleza_errorlog");
                errorLogEntity["lorleza_filename"] = fileName;
                if (entityConfiguration != null)
                {
                    errorLogEntity["lorleza_entityconfiguration"] = new EntityReference("lorleza_entityconfiguration", entityConfiguration.Id);
                }
                errorLogEntity["lorleza_recordid"] = recordId;
                errorLogEntity["lorleza_recordurl"] = recordUrl;
                errorLogEntity["lorleza_error"] = error;
                Guid errorLogId = config.Service.Create(errorLogEntity);
                config.Tracing.Trace("Error Log record created successfully");
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion CreateErrorLogRecord

        #region RetrieveNote
        private EntityCollection RetrieveNote(WorkflowConfig config, Guid _currentRecordId)
        {
            string mName = "RetrieveNote : ";
            EntityCollection attachments = null;
            string FetchXml = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));

                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
                            <entity name='annotation'>
                            <attribute name='subject' />
                            <attribute name='documentbody' />
                            <attribute name='objectid' />
                            <attribute name='notetext' />
                            <attribute name='filename' />
                            <attribute name='filesize' />
                            <attribute name='annotationid' />
                            <order attribute='subject' descending='false' />
                            <filter type='and'>
                            <condition attribute='annotationid' operator='eq' value='{0}' />
                            </filter>
                            </entity>
                            </fetch>", _currentRecordId);
                attachments = config.Service.RetrieveMultiple(new FetchExpression(FetchXml));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return attachments;
        }
        #endregion RetrieveNote

        #region RetrieveSalesLiteratureAttachments
        private EntityCollection RetrieveSalesLiteratureAttachments(WorkflowConfig config, Guid _currentRecordId)
        {
            string mName = "RetrieveSalesLiteratureAttachments : ";
            EntityCollection attachments = null;
            string FetchXml = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));

                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                              <entity name='salesliteratureitem'>
                              <attribute name='title' />
                              <attribute name='documentbody' />
                              <attribute name='salesliteratureid' />
                              <attribute name='filename' />
                              <attribute name='filesize' />
                              <attribute name='salesliteratureitemid' />
                              <order attribute='title' descending='false' />
                              <filter type='and'>
                              <condition attribute='salesliteratureitemid' operator='eq' value='{0}' />
                              </filter>
                              </entity>
                              </fetch>", _currentRecordId);
                config.Tracing.Trace(string.Format("RetrieveSalesLiteratureAttachments Fetch XML{0}", FetchXml));
                attachments = config.Service.RetrieveMultiple(new FetchExpression(FetchXml));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return attachments;
        }
        #endregion RetrieveSalesLiteratureAttachments

        #region RetrieveEmailAttachment
        private EntityCollection RetrieveEmailAttachment(WorkflowConfig config, Guid _currentRecordId)
        {
            string mName = "RetrieveEmailAttachment : ";
            EntityCollection attachments = null;
            string FetchXml = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));

                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'>
                            <entity name='activitymimeattachment'>
                            <attribute name='subject' />                    
                            <attribute name='body' />
                            <attribute name='objectid' />
                            <attribute name='filename' />
                            <attribute name='activitymimeattachmentid' />
                            <attribute name='filesize' />
                            <order attribute='filename' descending='false' />
                            <filter type='and'>
                            <condition attribute='objectid' operator='eq' value='{0}' />
                            </filter>
                            </entity>
                            </fetch>", _currentRecordId);
                config.Tracing.Trace(string.Format("RetrieveEmailAttachment Fetch XML{0}", FetchXml));
                attachments = config.Service.RetrieveMultiple(new FetchExpression(FetchXml));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return attachments;
        }
        #endregion RetrieveEmailAttachment

        #region RetrieveEntityConfiguration
        private EntityCollection RetrieveEntityConfiguration(WorkflowConfig config, EntityReference regardingObject, string bmjId, EntityReference connectorBMJ)
        {
            string mName = "RetrieveEntityConfiguration : ";
            EntityCollection collEntityConfiguration = null;
            string FetchXml = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", mName));
                config.Tracing.Trace(string.Format("Inside {0}", regardingObject.LogicalName));

                FetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' top='1' no-lock='true'>
                                <entity name='lorleza_entityconfiguration'>
                                <attribute name='lorleza_folderpath' />
                                <attribute name='lorleza_entityname' />
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_overridefiles' />
                                <attribute name='lorleza_primaryname' />
                                <attribute name='lorleza_automoveattachments' />
                                <attribute name='lorleza_hierarchytype' />
                                <attribute name='lorleza_hierarchyfield' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                    <condition attribute='lorleza_entityname' operator='like' value='{0}' />
                                    <condition attribute='statecode' operator='eq' value='0' />", regardingObject.LogicalName);

                if (string.IsNullOrEmpty(bmjId))
                    FetchXml += @"<condition attribute='lorleza_automoveattachments' operator='not-null' />";

                FetchXml += @" </filter>
                                <link-entity name='lorleza_connector' from='lorleza_connectorid' to='lorleza_connector' visible='false' link-type='inner' alias='conn'>
                                    <attribute name='lorleza_connectorid' />
                                    <attribute name='lorleza_storagename' />
                                    <attribute name='lorleza_name' />
                                    <attribute name='lorleza_sharepointsite' />
                                    <attribute name='lorleza_connectortype' />
                                    <attribute name='lorleza_authtype' />
                                    <attribute name='lorleza_accesstoken' />
                                    <attribute name='lorleza_id' />
                                    <attribute name='lorleza_passwordsecret' />
                                    <attribute name='lorleza_filesize' />
                                    <attribute name='lorleza_blockedfileextensions' />
                                    <attribute name='lorleza_workspace' />
                                    <attribute name='lorleza_teamfolder' />
                                    <attribute name='lorleza_authenticatedby' />
                                    <filter type='and'>
                                        <condition attribute='statecode' operator='eq' value='0' />";

                if (!string.IsNullOrEmpty(bmjId))
                {
                    FetchXml += string.Format(@"<condition attribute='lorleza_connectorid' operator='eq' value='{0}'/>", connectorBMJ.Id);
                }
                FetchXml += @" </filter>
                                    <link-entity name='sharepointsite' from='sharepointsiteid' to='lorleza_sharepointsite' alias='ah' link-type='outer'> 
                                        <attribute name='absoluteurl' /> 
                                        <attribute name='sharepointsiteid' /> 
                                    </link-entity> 
                                </link-entity>
                                </entity>
                                </fetch>";
                collEntityConfiguration = config.Service.RetrieveMultiple(new FetchExpression(FetchXml));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + mName);
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return collEntityConfiguration;

        }
        #endregion RetrieveEntityConfiguration
    }
}
