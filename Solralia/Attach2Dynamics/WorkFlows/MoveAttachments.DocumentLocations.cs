/*
 * Files one attachment into SharePoint under a folder tree that mirrors a record hierarchy, and
 * records the same tree as sharepointdocumentlocation rows in CRM. FollowHierarchySettings reads
 * its inputs from a shared parameter dictionary. It looks up which document locations already
 * exist for the parent ("hierarchy") record and for the current record's entity, and picks one of
 * four branches. Each branch creates the missing folders and locations top-down through
 * CreateEntityLocation and CreateRecordLocation, which both go through CreateDocumentLibraryinCRM.
 * It then uploads the file, optionally marks a bulk migration job row as successful, and hands the
 * folder path on through the same dictionary to UpdateDocumentBody.
 */
using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
using Solralia.Attach2Dynamics.WorkFlows.Helper;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Linq;

namespace Solralia.Attach2Dynamics.WorkFlows
{
    public partial class MoveAttachments : CodeActivity
    {
        #region "Methods"
        /// <summary>
        /// Makes sure the record's own SharePoint folder exists, then creates the record-level CRM
        /// document location beneath an existing entity-level location. Two paths are passed
        /// because they differ: pathOfRecordDocLocSP is the full folder path used against
        /// SharePoint, while pathOfRecordDocLocCRM is only the last segment, stored as the
        /// location's relative URL. Callers chain the returned id as the parent of the next level
        /// down.
        /// </summary>
        private Guid CreateRecordLocation(SPService spService, string recordLogicalName, Guid recordId, string pathOfRecordDocLocSP, string pathOfRecordDocLocCRM, Guid recordEntityDocLocId, WorkflowConfig config, Connector connector, Entity connectionDetails)
        {
            string methodName = "CreateRecordLocation";
            Guid recordDocLocId = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // The SharePoint folder is ensured before the CRM row is created, so a failure
                // here leaves no CRM location that points at a missing folder. The CRM row that
                // follows gets the entity location as parent and the record as regarding, and its
                // relative URL is kept in its original case.
                if (!DoesPathExist(connector, pathOfRecordDocLocSP, spService, connectionDetails, config))
                {
                    CreateSharePointFolder(connector, pathOfRecordDocLocSP, spService, connectionDetails, config);
                }

                // regarding
                recordDocLocId = CreateDocumentLibraryinCRM(connector, config, new EntityReference("sharepointdocumentlocation", recordEntityDocLocId), pathOfRecordDocLocCRM, false, new EntityReference(recordLogicalName, recordId));

            }
            catch (InvalidPluginExecutionException ipeEx)
            {
                // Every exception is traced and then replaced by a new
                // InvalidPluginExecutionException that carries only a message. That message is the
                // inner exception's message when there is one, otherwise the exception's own
                // message, so the original stack and exception type are not passed upward.
                config.Tracing.Trace(string.Format("error message- {0}", ipeEx.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ipeEx.InnerException != null && ipeEx.InnerException.Message != null) ? ipeEx.InnerException.Message : ipeEx.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            // Reached only after the create call returned. Any failure leaves through one of the
            // throws above, so callers never see a Guid.Empty from a failed create.
            return recordDocLocId;
        }

        /// <summary>
        /// Makes sure an entity-level SharePoint folder exists, then creates the matching CRM
        /// document location with no regarding record. The parent is named by the logical name and
        /// id pair. Callers pass either "sharepointdocumentlocation" with a parent record location
        /// id, or the connector's site logical name and site id for a top-level entity location.
        /// pathOfEntityDocLocCRM is stored as the relative URL, and callers pass the bare entity
        /// logical name for it.
        /// </summary>
        private Guid CreateEntityLocation(SPService spService, string pathOfEntityDocLocSP, string pathOfEntityDocLocCRM, string parentRecordEntityLogicalName, Guid parentRecordDocLocId, Connector connector, Entity connectionDetails, WorkflowConfig config)
        {
            string methodName = "CreateEntityLocation";
            Guid entityDocLocId = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // Same ensure-then-create order as in CreateRecordLocation, so the CRM location is
                // created only after its folder has been checked or made.
                if (!DoesPathExist(connector, pathOfEntityDocLocSP, spService, connectionDetails, config))
                {
                    CreateSharePointFolder(connector, pathOfEntityDocLocSP, spService, connectionDetails, config);
                }

                // shouldBeLower is false, so the relative URL keeps the case of the logical name
                // that was passed in. No regarding is set because an entity-level location stands
                // for a whole entity folder, not for a single record.
                entityDocLocId = CreateDocumentLibraryinCRM(connector, config, new EntityReference(parentRecordEntityLogicalName, parentRecordDocLocId), pathOfEntityDocLocCRM, false);

            }
            catch (InvalidPluginExecutionException ipeEx)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ipeEx.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ipeEx.InnerException != null && ipeEx.InnerException.Message != null) ? ipeEx.InnerException.Message : ipeEx.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return entityDocLocId;
        }
        /// <summary>
        /// Builds and creates one sharepointdocumentlocation row and returns its new id. The parent
        /// and regarding references are added only when supplied. relativeurl is lowercased only
        /// when shouldBeLower is true, and every caller shown here passes false. A null
        /// relativePath fails at the Substring call and comes out as an
        /// InvalidPluginExecutionException through the catch blocks.
        /// </summary>
        private Guid CreateDocumentLibraryinCRM(Connector connector, WorkflowConfig config, EntityReference sharepointSite, string relativePath, bool shouldBeLower = true,
            EntityReference regarding = null)
        {
            string methodName = "CreateDocumentLibraryinCRM";
            Entity documentLibrary = null;
            Guid documentLocId = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                documentLibrary = new Entity("sharepointdocumentlocation");
                // The display name is the relative path cut to at most 158 characters: a
                // 200-character path keeps its first 158, a 12-character path is used whole, and
                // an empty path gives an empty name.
                string nameOfDoc = relativePath.Substring(0, Math.Min(relativePath.Length, 158));
                documentLibrary.Attributes.Add("name", nameOfDoc);
                
                string msg = string.Empty;
                msg = string.Format("relativePath: {0} ", relativePath);

                // A null reference or one with an empty id adds no parentsiteorlocation attribute,
                // so the location is created without a parent rather than with an invalid one.
                if (sharepointSite != null && sharepointSite.Id != Guid.Empty)
                {
                    documentLibrary.Attributes.Add("parentsiteorlocation", sharepointSite);
                    msg += string.Format("| sharepointSite.LogicalName {0} | sharepointSite.Id {1} |sharepointSite.Name {2}", sharepointSite.LogicalName, sharepointSite.Id, sharepointSite.Name);
                }
                // The relative URL keeps the full relativePath even when the display name above
                // was truncated.
                documentLibrary.Attributes.Add("relativeurl", shouldBeLower ? relativePath.ToLower() : relativePath);
                // locationtype is always written as option value 0 for every location this method
                // creates.
                documentLibrary.Attributes.Add("locationtype", new OptionSetValue(0));

                // Only record-level locations pass a regarding reference. Entity-level locations
                // leave regardingobjectid unset.
                if (regarding != null)
                {

                    documentLibrary.Attributes.Add("regardingobjectid", regarding);
                    msg += string.Format("| regarding: {0} | regarding.LogicalName {1} | regarding.Id {2} | regarding.Name {3}",
                        regarding, regarding.LogicalName, regarding.Id, regarding.Name);
                }

                // The organization service returns the id of the new row. Platform rejections,
                // such as a duplicate or an invalid parent, land in the catch blocks below.
                documentLocId = config.Service.Create(documentLibrary);
            }
            catch (InvalidPluginExecutionException ipeEx)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ipeEx.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ipeEx.InnerException != null && ipeEx.InnerException.Message != null) ? ipeEx.InnerException.Message : ipeEx.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return documentLocId;
        } 

        /// <summary>
        /// Chooses one of four paths from which CRM locations already exist. (1) Parent record
        /// location and record-entity location both exist: only the record location is created. (2)
        /// Parent record location exists but the entity location does not: the entity location and
        /// then the record location are created. (3) No parent record location, but the parent
        /// entity's location exists: parent record, entity and record locations are created. (4)
        /// Neither exists: the whole chain is created, starting from the site. addGuidToFolderName
        /// is compared to the exact string "false"; any other value, including "False" or null,
        /// appends the id to folder names.
        /// </summary>
        private void FollowHierarchySettings(WorkflowConfig config, Connector connector, SPService spService, Dictionary<string, object> parameterDetails, Entity connectionDetails, string addGuidToFolderName)
        {
            string methodName = "FollowHierarchySettings";
            string parentRecordDocLoc = string.Empty;
            string parentRecordDocLocRel = string.Empty;
            string recordDocLoc = string.Empty;
            string recordEntityDocLoc = string.Empty;
            string recordDocLocSec = string.Empty;
            string serverRelativePathRecord = string.Empty;
            Guid recordDocLocId = Guid.Empty;
            bool isParentRecordEntityDocLocFound = false;
            bool isRecordEntityDocLocFound = false;
            bool isParentRecordDocLocFound = false;
            EntityCollection entityDocumentLocation = null;
            EntityCollection parentRecordDocumentLocation = null;
            EntityCollection parentEntityDocumentLocation = null;
            
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                config.Tracing.Trace(string.Format("{0}: Before Reading parameterDetails", methodName));
                // Missing keys in parameterDetails throw KeyNotFoundException at these reads.
                // Convert.ToString turns a present null value into an empty string rather than
                // failing. The file name is cleaned with the third argument true, while folder
                // names below use false.
                string primaryFieldName = Convert.ToString(parameterDetails["primaryFieldName"]);
                string _currentEntityName = Convert.ToString(parameterDetails["_currentEntityName"]);
                string fileBody = Convert.ToString(parameterDetails["fileBody"]);
                string fileName = Utility.RemoveSpecialCharacters(Convert.ToString(parameterDetails["fileName"]), config, true);
                string recordUrl = Convert.ToString(parameterDetails["recordUrl"]);
                string bmjId = Convert.ToString(parameterDetails["bmjId"]);
                string noteText = Convert.ToString(parameterDetails["_noteText"]);
                string title = Convert.ToString(parameterDetails["title"]);
                // Convert.ToInt32 maps a null value to 0, so an absent size or flag stored as null
                // reads as zero.
                int moveAttachments = Convert.ToInt32(parameterDetails["moveAttachments"]);
                int fileSize = Convert.ToInt32(parameterDetails["fileSize"]);

                int activeStateCode = Convert.ToInt32(parameterDetails["ACTIVESTATECODE"]);
                int successStateCode = Convert.ToInt32(parameterDetails["SUCCESSSTATUSCODE"]);
                // Unlike the Convert calls, these direct casts throw on a null or wrongly typed
                // value, and the catch blocks below turn that into an
                // InvalidPluginExecutionException.
                Guid statusId = (Guid)parameterDetails["bmjStatusId"];

                Guid _recordId = (Guid)parameterDetails["_recordId"];
                Entity recordEntity = (Entity)parameterDetails["recordEntity"];
                EntityReference regardingReference = (EntityReference)parameterDetails["regardingReference"];
                EntityReference hierarchyRecordEntityReference = (EntityReference)parameterDetails["hierarchyRecordEntityReference"];
                config.Tracing.Trace(string.Format("{0}: After Reading parameterDetails", methodName));

                config.Tracing.Trace(string.Format("{0}: Before Retrieve of parentRecordDocumentLocation", methodName));
                // Looks up the parent record's document location for the connector's site. The
                // branch below is chosen from the returned collection being non-null and
                // non-empty, not from the out flag, and only the first match is used.
                parentRecordDocumentLocation = RetrieveRecordDocumentLocation(hierarchyRecordEntityReference.LogicalName, Convert.ToString(hierarchyRecordEntityReference.Id), connector.sharepoint_site_id, out isParentRecordDocLocFound, config);
                config.Tracing.Trace(string.Format("{0}: After Retrieve of parentRecordDocumentLocation", methodName));


                // Branches 1 and 2: the parent record already has a CRM location, so its id is the
                // parent for the record-entity level.
                if (parentRecordDocumentLocation != null && parentRecordDocumentLocation.Entities.Count > 0)
                {
                    config.Tracing.Trace(string.Format("{0}: parentRecordDocumentLocation Found",methodName));
                    Guid parentRecordDocLocId = parentRecordDocumentLocation.Entities[0].Id;
                    
                    config.Tracing.Trace(string.Format("{0}: Before Retrieve of entityDocumentLocation", methodName));
                    // Searches for the current record's entity location under the parent record's
                    // location, not under the site.
                    entityDocumentLocation = RetrieveEntityDocumentLocation(recordEntity.LogicalName, Convert.ToString(recordEntity.Id), Convert.ToString(parentRecordDocLocId), out isRecordEntityDocLocFound, config);
                    config.Tracing.Trace(string.Format("{0}: After Retrieve of entityDocumentLocation", methodName));

                    // Branch 1: both upper levels exist in CRM, so only SharePoint folders and the
                    // record-level location are filled in.
                    if (entityDocumentLocation != null && entityDocumentLocation.Entities.Count > 0)
                    {
                        config.Tracing.Trace(string.Format("{0}: entityDocumentLocation Found", methodName));

                        // create folder with name
                        parentRecordDocLoc = addGuidToFolderName == "false" ? (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name, config, false)) : (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(),config, false));
                        // Each name gets the id appended, with dashes removed and in upper case,
                        // unless addGuidToFolderName is exactly "false". For a parent named
                        // "Alpha" with id 0f8fad5b-d9cb-469f-a165-70867728950e this gives
                        // "Alpha_0F8FAD5BD9CB469FA16570867728950E" before special characters are
                        // removed.
                        parentRecordDocLocRel = addGuidToFolderName == "false" ? (Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name , config, false)) :( Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(), config, false));
                        recordEntityDocLoc = parentRecordDocLoc + "/" + recordEntity.LogicalName;
                        recordDocLoc = recordEntity.LogicalName;
                        recordDocLocSec = addGuidToFolderName == "false" ? Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false) : Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);
                        // Worked example with addGuidToFolderName "false": parent account "Alpha"
                        // and a contact whose primary field is "Sam" give parentRecordDocLoc
                        // "account/Alpha", recordEntityDocLoc "account/Alpha/contact",
                        // serverRelativePathRecord "account/Alpha/contact/Sam" and recordDocLocSec
                        // "Sam". Reading recordEntity[primaryFieldName] throws when the attribute
                        // is absent from recordEntity.
                        serverRelativePathRecord = addGuidToFolderName == "false" ? (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false)) : (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false));

                        // if site exists, then check for folder path
                        if (!DoesPathExist( connector, parentRecordDocLoc, spService, connectionDetails,  config))
                        {
                            // Folders are ensured top-down, parent record folder before entity
                            // folder, so each level is checked before the one beneath it.
                            CreateSharePointFolder(connector, parentRecordDocLoc, spService, connectionDetails, config);
                        }

                        // if site exists, then check for folder path
                        if (!DoesPathExist(connector, recordEntityDocLoc, spService, connectionDetails, config))
                        {
                            // This branch calls no CreateEntityLocation, so the entity-level
                            // folder has to be ensured here directly.
                            CreateSharePointFolder(connector, recordEntityDocLoc, spService, connectionDetails, config);
                        }

                        // The existing entity location, the first match found above, becomes the
                        // parent of the new record location.
                        Guid recordEntityDocLocId = entityDocumentLocation.Entities[0].Id;

                        // The full SharePoint path is used for the folder check and upload, and
                        // only the last segment (recordDocLocSec) becomes the CRM relative URL.
                        // This works because the CRM parent chain already supplies the upper
                        // levels.
                        recordDocLocId = CreateRecordLocation(spService, recordEntity.LogicalName, recordEntity.Id, serverRelativePathRecord,recordDocLocSec, recordEntityDocLocId, config, connector, connectionDetails);

                        // upload file on that folder path
                        config.Tracing.Trace(string.Format("{0}: Before Upload on SharePoint",methodName));
                        // Email attachments go into an "Emails" subfolder of the record folder.
                        // This happens after the record location was created, so the CRM location
                        // still points at the record folder, while the upload and the folderPath
                        // below use the subfolder.
                        if (_currentEntityName.ToLower() == "email")
                        {
                            serverRelativePathRecord = _currentEntityName.ToLower() == "email" ? String.Format("{0}/Emails", serverRelativePathRecord) : String.Format("{0}", serverRelativePathRecord);
                            if (!DoesPathExist( connector, serverRelativePathRecord, spService, connectionDetails, config))
                            {
                                CreateSharePointFolder(connector, serverRelativePathRecord, spService, connectionDetails, config);
                            }
                        }
                        // The upload always targets serverRelativePathRecord as adjusted above.
                        // The label passed ("ONE" to "FOUR") tells the four branches apart in
                        // traces.
                        UploadFileToSharePoint(connector, serverRelativePathRecord, fileBody, fileName, spService, config, methodName + " ONE", connectionDetails);

                        config.Tracing.Trace(string.Format("{0}: After Upload on SharePoint ONE", methodName));
                        // The migration job row is updated only when a job id was supplied. It is
                        // marked "Success" only after the upload call returned.
                        if (!string.IsNullOrEmpty(bmjId))
                        {
                            UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, activeStateCode, successStateCode, bmjId, "Success", statusId);
                        }

                        // folderPath gets a leading slash and is written back into the shared
                        // dictionary before UpdateDocumentBody is called, which receives the same
                        // dictionary.
                        if (recordDocLocId != Guid.Empty)
                        {
                            parameterDetails["folderPath"] = @"/" + serverRelativePathRecord;
                            UpdateDocumentBody(config, connector, spService, parameterDetails);
                        }
                    }
                    else
                    {
                        // Branch 2: the parent record location exists but the record entity has no
                        // location under it yet, so the entity level is created here.
                        config.Tracing.Trace(string.Format("{0}: entityDocumentLocation Not Found", methodName));
                        // create folder with name
                        parentRecordDocLoc = addGuidToFolderName == "false" ? (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name, config, false)) : (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(), config, false));
                        parentRecordDocLocRel = addGuidToFolderName == "false" ? (Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name, config, false)) : (Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(), config, false));
                        recordEntityDocLoc = parentRecordDocLoc + "/" + recordEntity.LogicalName;
                        recordDocLoc = recordEntity.LogicalName;
                        recordDocLocSec = addGuidToFolderName == "false" ? Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false) : Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);
                        serverRelativePathRecord = addGuidToFolderName == "false" ? (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false)) : (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false));

                        // if site exists, then check for folder path
                        if (!DoesPathExist( connector, parentRecordDocLoc, spService, connectionDetails, config))
                        {
                            // Only the parent record folder is ensured here, because
                            // CreateEntityLocation below checks and creates the entity folder
                            // itself.
                            CreateSharePointFolder(connector, parentRecordDocLoc, spService, connectionDetails, config);
                        }

                        // create record entity doc location
                        config.Tracing.Trace(string.Format("{0}: Before Create of recordEntityDocLocId", methodName));
                        // Arguments go in the order SharePoint path, then CRM relative URL (the
                        // bare logical name), then the parent's logical name
                        // "sharepointdocumentlocation" with the parent record location's id.
                        Guid recordEntityDocLocId = CreateEntityLocation(spService, recordEntityDocLoc, recordEntity.LogicalName, "sharepointdocumentlocation", parentRecordDocLocId, connector, connectionDetails, config);
                        config.Tracing.Trace(string.Format("{0}: After Create of recordEntityDocLocId", methodName));

                        // create record doc location
                        config.Tracing.Trace(string.Format("{0}: Before Create of recordDocLocId", methodName));
                        // The record location hangs under the entity location just created,
                        // completing parent record, then entity, then record.
                        recordDocLocId = CreateRecordLocation(spService, recordEntity.LogicalName, recordEntity.Id, serverRelativePathRecord, recordDocLocSec, recordEntityDocLocId, config, connector, connectionDetails);
                        config.Tracing.Trace(string.Format("{0}: After Create of recordDocLocId", methodName));

                        // upload file on that folder path
                        config.Tracing.Trace(string.Format("{0}: Before Upload on SharePoint", methodName));
                        // Same Emails subfolder handling as in branch 1, applied after the CRM
                        // record location exists.
                        if (_currentEntityName.ToLower() == "email")
                        {
                            serverRelativePathRecord = _currentEntityName.ToLower() == "email" ? String.Format("{0}/Emails", serverRelativePathRecord) : String.Format("{0}", serverRelativePathRecord);
                            if (!DoesPathExist( connector, serverRelativePathRecord, spService, connectionDetails, config))
                            {
                                CreateSharePointFolder(connector, serverRelativePathRecord, spService, connectionDetails, config);
                            }
                        }
                        // Same upload step as branch 1, with its own trace label.
                        UploadFileToSharePoint(connector, serverRelativePathRecord, fileBody, fileName, spService, config, methodName + " TWO", connectionDetails);
                        config.Tracing.Trace(string.Format("{0}: After Upload on SharePoint TWO", methodName));
                        if (!string.IsNullOrEmpty(bmjId))
                        {
                            UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, activeStateCode, successStateCode, bmjId, "Success", statusId);
                        }

                        // Guid.Empty is not expected here, because CreateRecordLocation throws
                        // rather than returning an empty id on failure.
                        if (recordDocLocId != Guid.Empty)
                        {
                            parameterDetails["folderPath"] = @"/" + serverRelativePathRecord;
                            UpdateDocumentBody(config, connector, spService, parameterDetails);
                        }
                    }
                }
                else
                {
                    // Branches 3 and 4: the parent record has no CRM location, so the entity-level
                    // location of the parent's type is looked up next.
                    config.Tracing.Trace(string.Format("{0}: parentRecordDocumentLocation Not Found", methodName));
                    config.Tracing.Trace(string.Format("{0}: Before Retrieve of parentEntityDocumentLocation", methodName));
                    // The connector's site id is passed as the parent, so this finds the parent
                    // entity's location directly under the site.
                    parentEntityDocumentLocation = RetrieveEntityDocumentLocation(hierarchyRecordEntityReference.LogicalName, Convert.ToString(hierarchyRecordEntityReference.Id), connector.sharepoint_site_id, out isParentRecordEntityDocLocFound, config);
                    config.Tracing.Trace(string.Format("{0}: After Retrieve of parentEntityDocumentLocation", methodName));


                    // Branch 3: the parent entity location exists, so the chain is built from the
                    // parent record level down.
                    if (parentEntityDocumentLocation != null && parentEntityDocumentLocation.Entities.Count > 0)
                    {
                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation Found",methodName));

                        // if site exists, then check for folder path
                        if (!DoesPathExist(connector, hierarchyRecordEntityReference.LogicalName, spService, connectionDetails, config))
                        {
                            // The top-level SharePoint container for the parent entity is a
                            // document library named after its logical name, not a folder.
                            CreateSharePointDocumentLibrary(connector, hierarchyRecordEntityReference.LogicalName, spService, connectionDetails, config);
                        }

                        // The first match is used as parent for the hierarchy record's location.
                        // The two traces below log its type and id.
                        Guid parentEntityLocId = parentEntityDocumentLocation.Entities[0].Id;
                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation.Entities[0].LogicalName {1}",methodName, parentEntityDocumentLocation.Entities[0].LogicalName));
                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation.Entities[0].Id {1}", methodName, parentEntityDocumentLocation.Entities[0].Id));

                        parentRecordDocLoc = addGuidToFolderName == "false" ? (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name, config, false)) : (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(), config, false));
                        parentRecordDocLocRel = addGuidToFolderName == "false" ? (Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name, config, false)) : (Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(), config, false));

                        recordEntityDocLoc = parentRecordDocLoc + "/" + recordEntity.LogicalName;
                        recordDocLoc = recordEntity.LogicalName;
                        recordDocLocSec = addGuidToFolderName == "false" ? Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false) : Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);
                        serverRelativePathRecord = addGuidToFolderName == "false" ? (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false)) : (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false));

                        // The parent record location uses the full path "entity/name" as the
                        // SharePoint path but only the name part as the CRM relative URL, with the
                        // parent record as regarding. The entity location and the record location
                        // are then created beneath it in that order.
                        Guid hierarchyRecordDocLocId = CreateRecordLocation(spService, hierarchyRecordEntityReference.LogicalName, hierarchyRecordEntityReference.Id, parentRecordDocLoc, parentRecordDocLocRel, parentEntityLocId, config, connector, connectionDetails);

                        // create record entity doc location
                        Guid recordEntityDocLocId = CreateEntityLocation(spService, recordEntityDocLoc, recordEntity.LogicalName, "sharepointdocumentlocation", hierarchyRecordDocLocId, connector, connectionDetails, config);

                        // create record doc location
                        recordDocLocId = CreateRecordLocation(spService, recordEntity.LogicalName, recordEntity.Id, serverRelativePathRecord, recordDocLocSec, recordEntityDocLocId, config, connector, connectionDetails);

                        // upload file on that folder path
                        config.Tracing.Trace(string.Format("{0}: Before Upload on SharePoint", methodName));
                        // Same Emails subfolder handling as the other branches.
                        if (_currentEntityName.ToLower() == "email")
                        {
                            serverRelativePathRecord = _currentEntityName.ToLower() == "email" ? String.Format("{0}/Emails", serverRelativePathRecord) : String.Format("{0}", serverRelativePathRecord);
                            if (!DoesPathExist( connector, serverRelativePathRecord, spService, connectionDetails, config))
                            {
                                CreateSharePointFolder(connector, serverRelativePathRecord, spService, connectionDetails, config);
                            }
                        }
                        // Upload for branch 3, after the full location chain exists.
                        UploadFileToSharePoint(connector, serverRelativePathRecord, fileBody, fileName, spService, config, methodName + " THREE", connectionDetails);

                        config.Tracing.Trace(string.Format("{0}: After Upload on SharePoint THREE", methodName));

                        // Success is recorded for the migration job only when a job id was given.
                        if (!string.IsNullOrEmpty(bmjId))
                        {
                            UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, activeStateCode, successStateCode, bmjId, "Success", statusId);
                        }

                        // Passes the final folder path, including any Emails suffix, on to
                        // UpdateDocumentBody.
                        if (recordDocLocId != Guid.Empty)
                        {
                            parameterDetails["folderPath"] = @"/" + serverRelativePathRecord;
                            UpdateDocumentBody(config, connector, spService, parameterDetails);
                        }
                    }
                    else
                    {
                        // Branch 4: nothing exists in CRM for the parent, so all four levels are
                        // created, starting from the site.
                        config.Tracing.Trace(string.Format("{0}: parentEntityDocumentLocation Not Found",methodName));

                        // create folder with name
                        parentRecordDocLoc = addGuidToFolderName == "false" ? (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name, config, false)) : (hierarchyRecordEntityReference.LogicalName + "/" + Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(), config, false));
                        parentRecordDocLocRel = addGuidToFolderName == "false" ? (Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name, config, false)) : (Utility.RemoveSpecialCharacters(hierarchyRecordEntityReference.Name + "_" + hierarchyRecordEntityReference.Id.ToString().Replace("-", "").ToUpper(), config, false));

                        // if site exists, then check for folder path
                        if (!DoesPathExist( connector, hierarchyRecordEntityReference.LogicalName, spService, connectionDetails, config))
                        {
                            config.Tracing.Trace(string.Format("{0}: {1} does not exist!!", methodName, hierarchyRecordEntityReference.LogicalName));
                            // The parent entity's document library is created only when the path
                            // check fails.
                            CreateSharePointDocumentLibrary(connector, hierarchyRecordEntityReference.LogicalName, spService, connectionDetails, config);
                        }
                        // Logged whether the library already existed or was just created.
                        config.Tracing.Trace(string.Format("{0}: {1} exists!!", methodName, hierarchyRecordEntityReference.LogicalName));

                        config.Tracing.Trace(string.Format("{0}: Before Create of parentEntityDocLocId", methodName));
                        // Creates the parent entity location directly under the SharePoint site
                        // row named by the connector. new Guid throws a FormatException if the
                        // site id string is not a valid GUID, and the catch blocks below rewrap
                        // it.
                        Guid parentEntityLocId = CreateEntityLocation(spService, hierarchyRecordEntityReference.LogicalName, hierarchyRecordEntityReference.LogicalName, connector.sharepoint_site_logical_name, new Guid(connector.sharepoint_site_id), connector, connectionDetails, config);
                        config.Tracing.Trace(string.Format("{0}: After Create of parentEntityDocLocId", methodName));

                        config.Tracing.Trace(string.Format("{0}: Before Create of parentRecordDocLocId", methodName));
                        // The parent record location is created under the entity location just
                        // made, with the parent record as regarding.
                        Guid hierarchyRecordDocLocId = CreateRecordLocation(spService, hierarchyRecordEntityReference.LogicalName, hierarchyRecordEntityReference.Id, parentRecordDocLoc, parentRecordDocLocRel, parentEntityLocId, config, connector, connectionDetails);
                        config.Tracing.Trace(string.Format("{0}: After Create of parentRecordDocLocId", methodName));

                        // create record entity doc location
                        recordEntityDocLoc = parentRecordDocLoc + "/" + recordEntity.LogicalName;
                        recordDocLoc = recordEntity.LogicalName;
                        // The record folder name is built the same way as in the other branches:
                        // the primary field value, plus the upper-case id without dashes unless
                        // the flag is "false".
                        recordDocLocSec = addGuidToFolderName == "false" ? Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false) : Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false);
                        serverRelativePathRecord = addGuidToFolderName == "false" ? (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]), config, false)) : (parentRecordDocLoc + "/" + recordEntity.LogicalName + "/" + Utility.RemoveSpecialCharacters(Convert.ToString(recordEntity[primaryFieldName]) + "_" + recordEntity.Id.ToString().Replace("-", "").ToUpper(), config, false));

                        config.Tracing.Trace(string.Format("{0}: Before Create of recordEntityDocLocId", methodName));
                        // The record entity level is created under the newly created parent record
                        // location.
                        Guid recordEntityDocLocId = CreateEntityLocation(spService, recordEntityDocLoc, recordEntity.LogicalName, "sharepointdocumentlocation", hierarchyRecordDocLocId, connector, connectionDetails, config);
                        config.Tracing.Trace(string.Format("{0}: After Create of recordEntityDocLocId", methodName));

                        // create record doc location
                        config.Tracing.Trace(string.Format("{0}: Before Create of recordDocLocId", methodName));
                        // The last level of the chain; its id decides below whether the document
                        // body update runs.
                        recordDocLocId = CreateRecordLocation(spService, recordEntity.LogicalName, recordEntity.Id, serverRelativePathRecord, recordDocLocSec, recordEntityDocLocId, config, connector, connectionDetails);
                        config.Tracing.Trace(string.Format("{0}: After Create of recordDocLocId", methodName));

                        // upload file on that folder path
                        config.Tracing.Trace(string.Format("{0}: Before Upload on SharePoint",methodName));
                        // Emails subfolder handling, as in the other branches.
                        if (_currentEntityName.ToLower() == "email")
                        {
                            serverRelativePathRecord = _currentEntityName.ToLower() == "email" ? String.Format("{0}/Emails", serverRelativePathRecord) : String.Format("{0}", serverRelativePathRecord);
                            if (!DoesPathExist( connector, serverRelativePathRecord, spService, connectionDetails, config))
                            {
                                CreateSharePointFolder(connector, serverRelativePathRecord, spService, connectionDetails, config);
                            }
                        }
                        // Upload for branch 4.
                        UploadFileToSharePoint(connector, serverRelativePathRecord, fileBody, fileName, spService, config, methodName + " FOUR", connectionDetails);
                        config.Tracing.Trace(string.Format("{0}: After Upload on SharePoint FOUR", methodName));

                        if (!string.IsNullOrEmpty(bmjId))
                        {
                            // Marks the migration job row as successful after the upload.
                            UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, activeStateCode, successStateCode, bmjId, "Success", statusId);
                        }

                        if (recordDocLocId != Guid.Empty)
                        {
                            // Same folderPath hand-off as in the other three branches.
                            parameterDetails["folderPath"] = @"/" + serverRelativePathRecord;
                            UpdateDocumentBody(config, connector, spService, parameterDetails);
                        }
                    }
                }
            }
            catch (InvalidPluginExecutionException ipeEx)
            {
                // Called methods already throw InvalidPluginExecutionException with only a message
                // and no inner exception, so a message such as "X" raised deep in
                // CreateDocumentLibraryinCRM reaches the caller unchanged. Nothing in this method
                // removes folders, locations or uploads made before the failure.
                config.Tracing.Trace(string.Format("error message- {0}", ipeEx.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ipeEx.InnerException != null && ipeEx.InnerException.Message != null) ? ipeEx.InnerException.Message : ipeEx.Message);
            }
            catch (Exception ex)
            {
                // Other exceptions, such as a missing dictionary key, a bad cast or a GUID format
                // error, are converted here in the same way.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }


        #endregion
    }
}
