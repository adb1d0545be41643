/*
 * Uploads a record's base64 attachment to Dropbox or Azure Blob Storage from a workflow activity,
 * then points the source record at the uploaded file and, when a bulk migration job id is given,
 * logs that file's outcome. For Dropbox, MoveAttachmentsToDropBox builds the upload arguments and
 * SendAPIRequest posts the bytes. For Azure, CallMoveAttachmentsToAzureBlob resolves the storage
 * name, key and folder, and MoveAttachmentsToAzureBlob prepares the container, checks for an
 * existing blob and PUTs the file. Both paths then use the same updaters: a new note for emails,
 * the item and its parent for sales literature items, and the note itself for annotations. Errors
 * surface as InvalidPluginExecutionException carrying only a message.
 */
namespace Solralia.Attach2Dynamics.WorkFlows
{
    #region using

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Solralia.Attach2Dynamics.WorkFlows.Helper;
    using System.Threading;
    using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
    using System.IO.Compression;
    using System.Net.Http;
    using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.DropBox;

    #endregion

    /// <summary>
    /// MoveAttachments
    /// </summary>
    public partial class MoveAttachments : CodeActivity
    {
        #region retrieve connection details

        #region RetrieveConnectionDetails

        /// <summary>
        /// This function retrieves the latest active connection detail with tokens for the given user
        /// </summary>
        /// <param name="config"></param>
        /// <param name="authenticatedBy"></param>
        /// <param name="connectorBMJ"></param>
        private EntityCollection RetrieveConnectionDetails(WorkflowConfig config, string authenticatedBy, string connectorBMJ)
        {
            string functionName = "RetrieveConnectionDetails : ";
            // Stays null only when an exception is thrown, and in that case the method rethrows
            // instead of returning.
            EntityCollection collection = null;
            string fetchRequest = "";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                // Asks for at most one active (statecode 0) connection detail for this user and
                // connector that has both tokens, newest createdon first, so the most recent
                // usable token pair wins. Both values go through SecurityElement.Escape, so a
                // quote, ampersand or angle bracket in them cannot break out of the value
                // attribute of the FetchXML.
                fetchRequest = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' top='1' no-lock='true'>
                                <entity name='lorleza_connectiondetail'>
                                <attribute name='lorleza_user' />
                                <attribute name='lorleza_sharepointuserid' />
                                <attribute name='lorleza_refreshtoken' />
                                <attribute name='lorleza_connector' />
                                <attribute name='lorleza_accesstoken' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                    <condition attribute='lorleza_user' operator='eq' value='{0}' />
                                    <condition attribute='lorleza_connector' operator='eq' value='{1}' />
                                    <condition attribute='statecode' operator='eq' value='0' />
                                <condition attribute='lorleza_accesstoken' operator='not-null' />
                                        <condition attribute='lorleza_refreshtoken' operator='not-null' />
                                </filter>
                                </entity>
                                </fetch>", System.Security.SecurityElement.Escape(authenticatedBy), System.Security.SecurityElement.Escape(connectorBMJ));
                // Tracing the full query lets the exact filter values be checked in the trace log
                // when no record comes back.
                config.Tracing.Trace(string.Format("fetchXML {0}", fetchRequest));
                // The result may hold zero entities when nothing matches. That is not treated as
                // an error here, so callers must check the count before reading tokens.
                collection = config.Service.RetrieveMultiple(new FetchExpression(fetchRequest));
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                // Rethrown with the inner exception's message when there is one, otherwise with
                // the exception's own message; the original type and stack are not carried along.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception type, such as an SDK error from RetrieveMultiple, is
                // converted here, so callers of this method only see
                // InvalidPluginExecutionException.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return collection;
        }

        #endregion

        #endregion

        #region dropbox

        #region move attachment to drop box

        /// <summary>
        /// Responsible for move attachment in drop box
        /// </summary>
        /// <param name="config"></param>
        /// <param name="regardingObject"></param>
        /// <param name="documentBody"></param>
        /// <param name="fileName"></param>
        /// <param name="folderPath"></param>
        /// <param name="accessToken"></param>
        /// <param name="isOverwriteFile"></param>
        private void MoveAttachmentsToDropBox(WorkflowConfig config, EntityReference regardingObject,
            string documentBody, string fileName, string folderPath, string accessToken,
            bool isOverwriteFile, Guid _noteId, string _noteText, string _currentEntityName, int fileSize,
            string recordUrl, string bmjId, int moveAttachments, Guid bmjStatusId, string title)
        {
            string functionName = "MoveAttachmentsToDropBox : ";
            System.Collections.Generic.Dictionary<string, string> headers = null;
            string body = "";
            try
            {
                if (!string.IsNullOrEmpty(folderPath))
                {
                    config.Tracing.Trace("Folder Path");

                    UploadFileParameter requestBody = new UploadFileParameter();
                    // The Dropbox path is folder plus name, e.g. folderPath "/Accounts/Acme" and
                    // fileName "a.pdf" give "/Accounts/Acme/a.pdf". folderPath has to carry its
                    // own leading slash because none is added here.
                    requestBody.path = string.Format("{0}/{1}", folderPath, fileName);
                    UploadFileMode mode = new UploadFileMode();

                    // Overwrite mode replaces a file already at the path. Add mode keeps the
                    // existing file, and autorename below then has Dropbox choose a new name
                    // instead of rejecting the upload with a conflict.
                    if (isOverwriteFile)
                    {
                        mode.tag = "overwrite";
                        requestBody.mode = mode;
                    }
                    else
                    {
                        mode.tag = "add";
                        requestBody.mode = mode;
                    }

                    // When autorename changes the name, the final name only appears in the
                    // response's path_display, which SendAPIRequest uses for the stored link.
                    requestBody.autorename = true;
                    body = requestBody.Serialize<UploadFileParameter>();
                    // The serialized mode object names its union key "tag", but the Dropbox API
                    // expects ".tag". Inserting a dot right after the opening quote turns
                    // {"tag":"add"} into {".tag":"add"}. IndexOf takes the first match, so "tag"
                    // must occur once, as that key; if it were absent, IndexOf would return -1 and
                    // the dot would be prepended to the whole string.
                    int indexTag = body.IndexOf("\"tag\"");
                    body = body.Insert(indexTag + 1, ".");

                    config.Tracing.Trace(string.Format("Complete folder path : {0}", body));
                    config.Tracing.Trace(string.Format("Mode : {0}", requestBody.mode));
                }
                // This is the Dropbox content upload endpoint: the file bytes travel as the
                // request body and the JSON arguments travel in the Dropbox-API-Arg header.
                string requestUrl = Hosts.Dropbox + "/2/files/upload";
                string requestMethod = "POST";
                headers = new System.Collections.Generic.Dictionary<string, string>();

                // The access token is sent as given; nothing here refreshes it if it has expired.
                headers.Add("Authorization", string.Format("Bearer {0}", accessToken));
                headers.Add("Dropbox-API-Arg", body);

                config.Tracing.Trace(string.Format("file size: {0}", Convert.ToDecimal(fileSize)));
                // SendAPIRequest uploads the file and also does the record updates and job status
                // logging, so nothing follows it here. The int fileSize is widened to decimal for
                // the job status record.
                SendAPIRequest(requestUrl, requestMethod, headers, documentBody, config, "application/octet-stream",
                    _noteId, _noteText, _currentEntityName, fileName, Convert.ToDecimal(fileSize), recordUrl,
                    bmjId, moveAttachments, bmjStatusId, regardingObject, title);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion

        #region Send request dropbox

        /// <summary>
        /// Method responsible for sending request and updating the records with the uploaded file link
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <param name="requestMethod"></param>
        /// <param name="requestHeaders"></param>
        /// <param name="fileBody"></param>
        /// <param name="config"></param>
        /// <param name="contentType"></param>
        private void SendAPIRequest(string requestUrl, string requestMethod, System.Collections.Generic.Dictionary<string, string> requestHeaders, string fileBody,
          WorkflowConfig config, string contentType, Guid _recordId, string _noteText, string _currentEntityName, string fileName, decimal fileSize,
          string recordUrl, string bmjId, int moveAttachments, Guid bmjStatusId, EntityReference regardingObject, string title)
        {
            string functionName = "SendAPIRequest : ";
            try
            {
                // KeepAlive false closes the connection after the response instead of keeping it
                // for reuse.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(requestUrl);
                request.KeepAlive = false;
                request.Method = requestMethod;
                request.ContentType = contentType;

                // ToList copies the header pairs before iterating. Content-Type is a restricted
                // header in HttpWebRequest and is set through the ContentType property above, so
                // it does not belong in this dictionary.
                foreach (var requestHeader in requestHeaders.ToList())
                {
                    request.Headers.Add(requestHeader.Key, requestHeader.Value);
                }

                Stream requestStream = request.GetRequestStream();
                // fileBody is the attachment as base64 text. A malformed string throws
                // FormatException, which the general catch below records as a failed job entry.
                var fileToByte = Convert.FromBase64String(fileBody);
                requestStream.Write(fileToByte, 0, fileToByte.Length);



                // GetResponse throws WebException for error statuses such as 401 or 409, so
                // reaching the next line means Dropbox accepted the upload.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                StreamReader reader = new StreamReader(response.GetResponseStream());
                var responseFromServer = reader.ReadToEnd();
                // path_display is the stored path as Dropbox reports it. It can differ from the
                // requested path after autorename, e.g. "/A/a (1).pdf". Appended to the Dropbox
                // home web address, it becomes the link written to the records.
                UploadFileResponse fileResponse = responseFromServer.Deserialize<UploadFileResponse>();
                string folderPath = "https://www.dropbox.com/home" + fileResponse.path_display;

                // The entity name is lower-cased before matching. Any other entity gets no record
                // update but still gets the success job status below.
                switch (_currentEntityName.ToLower())
                {
                    // For an email, _recordId is the email id, and a new note is created under it
                    // to hold the link.
                    case "email":
                        CreateNotes(config, folderPath, _recordId, _noteText, fileBody, fileName, moveAttachments);
                        break;
                    // The item is updated first. Then the parent sales literature named by
                    // regardingObject gets a new entry appended to its cloud storage link text.
                    case "salesliteratureitem":
                        UpdateSalesLiteratureItem(config, folderPath, _recordId, _noteText, fileBody, fileName, moveAttachments);
                        UpdateSalesLiterature(config, folderPath, _recordId, _noteText, fileBody, fileName, moveAttachments, regardingObject, title);
                        break;
                    case "annotation":
                        UpdateNotes(config, folderPath, _recordId, _noteText, fileBody, fileName, moveAttachments);
                        break;
                }

                // Job status is written only when a bulk migration job id is supplied. 1 is the
                // status value this file passes on success, and the 0 before it is the same on
                // every call here.
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 1,
                       bmjId, "Success", bmjStatusId);
                }
            }

            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                // On failure the job status gets 966620003, the value this file passes together
                // with an error message, before the exception is rethrown.
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 966620003,
                       bmjId, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message,
                       bmjStatusId);
                }
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Same handling for every other exception, including WebException from GetResponse
                // and FormatException from the base64 decode; the inner message is preferred when
                // present.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 966620003,
                       bmjId, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message,
                       bmjStatusId);
                }
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }


        #endregion

        #region update entity data

        #region updating data in notes
        /// <summary>
        /// Updating data in Notes entity
        /// </summary>
        /// <param name="config"></param>
        /// <param name="folderPath"></param>
        /// <param name="_noteId"></param>
        /// <param name="_noteText"></param>
        /// <param name="documentBody"></param>
        /// <param name="fileName"></param>
        /// <param name="moveAttachments"></param>
        private void UpdateNotes(WorkflowConfig config, string folderPath, Guid _noteId, string _noteText, string documentBody,
            string fileName, int moveAttachments)
        {
            string functionName = "UpdateNotes : ";
            try
            {
                Entity noteRecord = new Entity("annotation");
                // An update by id with only the attributes set below leaves every other column of
                // the note unchanged.
                noteRecord.Id = _noteId;
                // moveAttachments 1 keeps the attachment in place, since documentbody is not
                // touched. Any other value clears body and file name, so the note holds only the
                // link.
                if (moveAttachments == 1)
                {
                    noteRecord["filename"] = fileName;
                }
                else // move only
                {
                    noteRecord["documentbody"] = string.Empty;
                    noteRecord["filename"] = string.Empty;
                }
                // Replaces the note text with the caller's text, a newline, the label and an HTML
                // anchor. "?web=1" is appended to the link before both link and name are
                // HTML-encoded. Example: text "Quote" and file "a&b.pdf" give "Quote", a newline,
                // "File Name :", then a div whose anchor shows "a&amp;b.pdf".
                noteRecord["notetext"] = string.Format("{0}{1}" + "File Name :" + @"<div data-wrapper='true' style='font-size:14px;font-family:'Segoe UI','Helvetica Neue','sans-serif';'><div><a href='{2}' target='_blank'>{3}</a></div></div>", _noteText, Environment.NewLine, WebUtility.HtmlEncode(folderPath + "?web=1"), WebUtility.HtmlEncode(fileName));
                config.Service.Update(noteRecord);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion

        #region updating data in salesliterature
        /// <summary>
        /// Updating cloud storage link in Sales literature entity
        /// </summary>
        /// <param name="config"></param>
        /// <param name="folderPath"></param>
        /// <param name="_recordId"></param>
        /// <param name="_abstractText"></param>
        /// <param name="documentBody"></param>
        /// <param name="fileName"></param>
        /// <param name="moveAttachments"></param>
        /// <param name="regardingObject"></param>
        /// <param name="title"></param>
        private void UpdateSalesLiterature(WorkflowConfig config, string folderPath, Guid _recordId, string _abstractText, string documentBody,
            string fileName, int moveAttachments, EntityReference regardingObject, string title)
        {
            string functionName = "UpdateSalesLiterature : ";
            string saleslitCloudURL = string.Empty;
            try
            {
                config.Tracing.Trace("Inside: " + functionName);
                // The parent's current cloud storage link text is read first, so the new entry is
                // appended to it instead of replacing earlier entries.
                saleslitCloudURL = RetreiveSalesLiteratureRecord(config, regardingObject);
                Entity salesliteratureRecord = new Entity("salesliterature");
                // The record updated is the parent named by regardingObject, not _recordId, which
                // is the item.
                salesliteratureRecord.Id = regardingObject.Id;
                // Example: "Q3+Report.pdf" becomes "Q3 Report.pdf"; a plus sign that is really
                // part of the name is changed too.
                fileName = fileName.Replace("+", " "); // this is used instead of WebUtility.UrlDecode();
                config.Tracing.Trace("Cloud Storage Link : " + fileName + " ");
                // Each call adds four lines after the old text. Example: old text "L1", title
                // "Brochure", file "b.pdf" and link P give "L1", newline, "Attachment Name :
                // Brochure", newline, "File Name : b.pdf", newline, P, newline. The field grows
                // with every upload and is never trimmed here.
                salesliteratureRecord["lorleza_cloudstoragelink"] = string.Format("{0}{1}Attachment Name : {2}{3}File Name : {4}{5}{6}{7}", saleslitCloudURL, Environment.NewLine, title, Environment.NewLine, fileName, Environment.NewLine, folderPath, Environment.NewLine);

                config.Service.Update(salesliteratureRecord);

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion

        #region retreiving sales literature
        /// <summary>
        /// Returns the parent sales literature's current cloud storage link text. It returns an
        /// empty string when the column is absent from the retrieved record, which is how the
        /// platform returns a null column.
        /// </summary>
        private string RetreiveSalesLiteratureRecord(WorkflowConfig config, EntityReference regardingObject)
        {
            string functionName = "RetreiveSalesLiteratureRecord : ";
            Entity salesLitRecord;
            string saleslitCloudURL = string.Empty;
            try
            {
                config.Tracing.Trace("Inside :" + functionName);
                config.Tracing.Trace("regarding :" + regardingObject.Id);
                // Retrieve throws when no sales literature with this id exists; that error is
                // rewrapped below.
                salesLitRecord = config.Service.Retrieve("salesliterature", regardingObject.Id, new ColumnSet("lorleza_cloudstoragelink"));
                if (salesLitRecord.Attributes.Contains("lorleza_cloudstoragelink"))
                {
                    saleslitCloudURL = Convert.ToString(salesLitRecord["lorleza_cloudstoragelink"]);
                }
                config.Tracing.Trace("cloud storage link : " + saleslitCloudURL);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return saleslitCloudURL;
        }
        #endregion

        #region updating data in salesliteratureItem
        /// <summary>
        /// Updating data in Sales literature item entity
        /// </summary>
        /// <param name="config"></param>
        /// <param name="folderPath"></param>
        /// <param name="_recordId"></param>
        /// <param name="_abstractText"></param>
        /// <param name="documentBody"></param>
        /// <param name="fileName"></param>
        /// <param name="moveAttachments"></param>
        private void UpdateSalesLiteratureItem(WorkflowConfig config, string folderPath, Guid _recordId, string _abstractText, string documentBody, string fileName, int moveAttachments)
        {
            string functionName = "UpdateSalesLiteratureItem : ";
            try
            {
                config.Tracing.Trace("Inside: " + functionName);
                Entity salesliteratureitemRecord = new Entity("salesliteratureitem");
                salesliteratureitemRecord.Id = _recordId;
                // moveAttachments 1 writes back the same body and file name that were uploaded, so
                // the item keeps its attachment. Otherwise every file column is cleared, and only
                // the parent's link text refers to the file.
                if (moveAttachments == 1)
                {
                    salesliteratureitemRecord["documentbody"] = documentBody;
                    salesliteratureitemRecord["filename"] = fileName;
                }
                else
                {
                    config.Tracing.Trace("mode: " + functionName);
                    salesliteratureitemRecord["mode"] = null;
                    salesliteratureitemRecord["documentbody"] = string.Empty;
                    salesliteratureitemRecord["filename"] = string.Empty;
                    // The file size is set to 0, and mode and mimetype are set to null, together
                    // with the body and name, so the item shows no file after a move.
                    salesliteratureitemRecord["filesize"] = 0;
                    salesliteratureitemRecord["mimetype"] = null;
                }

                config.Service.Update(salesliteratureitemRecord);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion

        #region create data on notes
        /// <summary>
        /// Creating data in Notes entity
        /// </summary>
        /// <param name="config"></param>
        /// <param name="folderPath"></param>
        /// <param name="_currentRecordId"></param>
        /// <param name="_noteText"></param>
        /// <param name="documentBody"></param>
        /// <param name="fileName"></param>
        /// <param name="moveAttachments"></param>
        private void CreateNotes(WorkflowConfig config, string folderPath, Guid _currentRecordId, string _noteText, string documentBody, string fileName,
           int moveAttachments)
        {
            string functionName = "CreateNotes : ";
            try
            {
                //Notes will be created recursively according to the number of email attachments for an email.
                Entity noteRecord = new Entity("annotation");
                // The new note is attached to the email through objectid, so _currentRecordId has
                // to be an email id.
                noteRecord["objectid"] = new EntityReference("email", _currentRecordId);
                // With moveAttachments 1, only the file name is set and no documentbody, so the
                // created note carries the name and link but no file content.
                if (moveAttachments == 1)
                {
                    noteRecord["filename"] = fileName;
                }
                else // move only
                {
                    noteRecord["documentbody"] = string.Empty;
                    noteRecord["filename"] = string.Empty;
                }

                // Same note text layout as UpdateNotes: the caller's text, a newline, the label,
                // then an HTML-encoded anchor to the link with "?web=1" appended.
                noteRecord["notetext"] = string.Format("{0}{1}" + "File Name :" + @"<div data-wrapper='true' style='font-size:14px;font-family:'Segoe UI','Helvetica Neue','sans-serif';'><div><a href='{2}' target='_blank'>{3}</a></div></div>", _noteText, Environment.NewLine, WebUtility.HtmlEncode(folderPath + "?web=1"), WebUtility.HtmlEncode(fileName));

                // Create, not Update: each call adds one more note to the email, one per uploaded
                // attachment.
                config.Service.Create(noteRecord);

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion


        #endregion

        #endregion

        #region azure blob

        #region MoveAttachmentsToAzureBlob

        /// <summary>
        /// This function will call the azure update fuction
        /// </summary>
        /// <param name="entityConfiguration"></param>
        /// <param name="fileBody"></param>
        /// <param name="fileName"></param>
        /// <param name="config"></param>
        /// <param name="_currentRecordId"></param>
        /// <param name="_noteText"></param>
        /// <param name="_currentEntityName"></param>
        private void CallMoveAttachmentsToAzureBlob(Entity entityConfiguration, string fileBody, string fileName, EntityReference regardingObject,
            WorkflowConfig config, Guid _currentRecordId, string _noteText, string _currentEntityName, Connector connector,
            int fileSize, string recordUrl, string bmjId, int moveAttachments, Guid bmjStatusId, string title)
        {
            string functionName = "MoveAttachmentsToAzureBlob : ";
            string recordurl = string.Empty;
            string storageName = string.Empty;
            string accessKey = string.Empty;
            string folderPath = string.Empty;
            try
            {

                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                // Storage name and key are aliased values from a linked entity under the alias
                // "conn". entityConfiguration must therefore come from a query that joins the
                // connection with that alias; missing values fall back to empty strings.
                storageName = entityConfiguration.Contains("conn.lorleza_storagename") ? Convert.ToString(entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_storagename").Value) : "";
                accessKey = entityConfiguration.Contains("conn.lorleza_passwordsecret") ? Convert.ToString(entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_passwordsecret").Value) : "";
                var decryptObject = new Decryption();
                // The stored secret is decrypted here, and the resulting key is passed on to
                // MoveAttachmentsToAzureBlob for the Authorization header.
                accessKey = decryptObject.decryptKey(accessKey);
                folderPath = entityConfiguration.Contains("lorleza_folderpath") ? entityConfiguration.GetAttributeValue<string>("lorleza_folderpath") : "";
                // Overwrite defaults to false when the configuration has no value, so an existing
                // blob then makes the upload fail.
                bool isOverwriteFile = entityConfiguration.Contains("lorleza_overridefiles") ? entityConfiguration.GetAttributeValue<bool>("lorleza_overridefiles") : false;

                config.Tracing.Trace(string.Format("{0}:isOverwriteFile : {1}", functionName, isOverwriteFile));

                // With no storage name, nothing is uploaded and no job status is written; the
                // method simply returns.
                if (!string.IsNullOrEmpty(storageName))
                {
                    // The primary field name is used by RetrieveFolderName to name the per-record
                    // folder. It is read even for emails, although only the non-email branch uses
                    // it.
                    string primaryName = entityConfiguration.GetAttributeValue<string>("lorleza_primaryname"); // type string
                    config.Tracing.Trace(string.Format("{0}: Primary Field Name: {1}", functionName, primaryName));
                    // When the regarding record is an email, the attachment always goes to the
                    // fixed "emailattachments" container, and the configured folder path is
                    // ignored.
                    if (regardingObject.LogicalName.ToLower() == "email")
                    {
                        folderPath = "/emailattachments";
                    }
                    else
                    {
                        // Otherwise the folder is named from the regarding record's primary field,
                        // with special characters removed, and is placed under the configured
                        // path.
                        string folderName = RetrieveFolderName(primaryName, regardingObject, config, _currentEntityName, "true");
                        folderName = Utility.RemoveSpecialCharacters(folderName, config, false);
                        config.Tracing.Trace(string.Format("{0}: Folder Name: {1}", functionName, folderName));
                        // Example: configured "/docs", folder name "Acme" and current entity email
                        // give "/docs/Acme/Emails"; any other entity gives "/docs/Acme". The first
                        // segment after the leading slash later becomes the container name.
                        folderPath = _currentEntityName.ToLower() == "email" ? string.Format("{0}/{1}/Emails", folderPath, folderName) : string.Format("{0}/{1}", folderPath, folderName); // emails go into the Emails subfolder
                    }

                    MoveAttachmentsToAzureBlob(entityConfiguration, fileBody, fileName, regardingObject, config, _currentRecordId, _noteText, _currentEntityName,
                        connector, fileSize, recordUrl, bmjId, moveAttachments, bmjStatusId, storageName, folderPath, accessKey, title, isOverwriteFile);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Unlike the methods it calls, this catch neither traces the message nor writes a
                // job status. Errors from MoveAttachmentsToAzureBlob have already written the job
                // status before they arrive here.
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }


        #endregion

        #region move attachment to azure blob

        /// <summary>
        /// Method which will save the document in the Azure repository
        /// </summary>
        /// <param name="fileBody"></param>
        /// <param name="fileName"></param>
        /// <param name="folderPath"></param>
        private void MoveAttachmentsToAzureBlob(Entity entityConfiguration, string fileBody, string fileName, EntityReference regardingReference,
             WorkflowConfig config, Guid _recordId, string _noteText, string _currentEntityName, Connector connector,
             int fileSize, string recordUrl, string bmjId, int moveAttachments, Guid bmjStatusId, string storageName,
            string folderPath, string accessKey, string title, bool isOverwriteFile)
        {
            var functionName = "MoveAttachmentsToAzureBlob";
            string recordurl = string.Empty;
            string blobURL = string.Empty;
            string saleslitURL = string.Empty;
            string uri = string.Empty;
            string accountPath = string.Empty;
            string[] subFolderPath = new string[] { };

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                //if folder path contains subfolder
                subFolderPath = folderPath.Split('/');
                // folderPath must start with "/" and name a container: "/docs/Acme/Emails" splits
                // into "", "docs", "Acme" and "Emails", so index 1, "docs", is the container. A
                // path with fewer than two segments throws IndexOutOfRangeException, which the
                // catch below records as a failed job entry.
                accountPath = subFolderPath[1];
                // storageName fills placeholder 0 and the container fills placeholder 1 of the
                // host format. The container URL is passed to AzureStorage_Hierarchy_CreateFolder
                // before anything is uploaded.
                var url = string.Format(Hosts.Blob + "/{1}?restype=container", storageName, accountPath);
                var azureFolder = AzureStorage_Hierarchy_CreateFolder(connector, url, storageName, accessKey, config, CancellationToken.None);
                // blobURL is the link stored in the records. It uses the raw folder path and the
                // unencoded file name, unlike requestUrl, which uses the encoded path.
                blobURL = string.Format(Hosts.Blob + "{1}/{2}", storageName, folderPath, fileName);

                //to get subdirectory if any
                if (subFolderPath.Length > 2)
                {
                    // Segments after the container are URL-encoded one by one and joined with "/",
                    // so "Acme" and "Emails" give "Acme/Emails".
                    for (int i = 2; i < subFolderPath.Length; i++)
                    {
                        if (string.IsNullOrEmpty(uri))
                            uri = WebUtility.UrlEncode(subFolderPath[i]);
                        else
                            uri = uri + "/" + WebUtility.UrlEncode(subFolderPath[i]);
                    }
                }

                //if subfolder exists it will be stored accordingly
                var encodedFileName = WebUtility.UrlEncode(fileName);
                if (string.IsNullOrEmpty(uri))
                {
                    // Example: with no sub-folders, file "a b.pdf" gives "a+b.pdf" here, before
                    // the replacements below.
                    uri = encodedFileName;
                }
                else
                {
                    uri = uri + "/" + encodedFileName;
                }

                // UrlEncode turns a "/" inside the file name into %2F. Restoring it makes such a
                // name form sub-folders in the blob path.
                uri = uri.Replace("%2F", "/");
                // UrlEncode writes spaces as "+", which a URL path treats as a literal plus. A
                // real plus in a name was already encoded as %2B and is unaffected. Example:
                // "Acme/Emails/a+b.pdf" becomes "Acme/Emails/a%20b.pdf".
                uri = uri.Replace("+", "%20"); // this is used to replace '+' by space

                // The final upload address is the host, then the container, then the encoded path;
                // storageName again fills placeholder 0.
                string requestUrl = string.Format(Hosts.Blob + "/{1}/{2}", storageName, accountPath, uri);
                config.Tracing.Trace(string.Format("uri {0}", requestUrl));

                // Decoding here means a malformed base64 body fails before the existence check and
                // the upload.
                var fileToByte = Convert.FromBase64String(fileBody);
                string requestMethod = "PUT";
                // The existence check uses the same container and encoded path as the PUT, so both
                // address the same blob.
                bool isExist = AzureStorage_WithoutHierarchy_FileIsExist(accountPath, uri, storageName, accessKey, connector, config);
                config.Tracing.Trace(string.Format("isExist {0}", isExist));
                // Without overwrite, an existing blob stops the upload. This exception is caught
                // below, recorded in the job status and rethrown.
                if (!isOverwriteFile && isExist)
                {
                    throw new System.Exception("File already exist");
                }
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(requestUrl);
                // "R" gives the RFC 1123 format that x-ms-date requires. The same string is handed
                // to AuthorizationHeader, so the date it receives matches the header.
                var utcDate = DateTime.UtcNow.ToString("R");
                request.Method = requestMethod;
                // Content length is fixed before the Authorization header is computed, because
                // Azure Shared Key signing includes it.
                request.ContentLength = fileToByte.Length;
                config.Tracing.Trace(string.Format("content.Length; {0}", fileToByte.Length));
                request.Headers.Add("x-ms-version", "2015-12-11");
                request.Headers.Add("x-ms-date", utcDate);
                // A BlockBlob PUT with the whole body writes the file in one request.
                request.Headers.Add("x-ms-blob-type", "BlockBlob");
                // Built after the method, length and x-ms-* headers are in place. It is given the
                // request, date, account, key, container and encoded path.
                request.Headers.Add("Authorization", AuthorizationHeader(requestMethod, utcDate, request, storageName, accessKey, accountPath, uri, config));

                config.Tracing.Trace(string.Format("content.Length{0}", request.ContentLength));
                // The using block disposes the stream, which completes the body before GetResponse
                // is called.
                using (var requestStream = request.GetRequestStream())
                {
                    config.Tracing.Trace(string.Format("requestStream.Length{0}", fileToByte.Length));
                    requestStream.Write(fileToByte, 0, fileToByte.Length);
                    requestStream.Close();
                }

                config.Tracing.Trace(string.Format("requestStream after .Length{0}", fileToByte.Length));


                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    config.Tracing.Trace(string.Format("response.StatusCode{0}", response.StatusCode));
                    // Only 201 Created counts as success. Any other non-error status is logged
                    // with its description, with no record update and no exception. Error statuses
                    // never reach this check, because GetResponse throws for them.
                    if (response.StatusCode == HttpStatusCode.Created)
                    {
                        config.Tracing.Trace("got result");

                        // Same dispatch as the Dropbox path, but the stored link is blobURL.
                        switch (_currentEntityName.ToLower())
                        {
                            case "email":
                                CreateNotes(config, blobURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                                break;
                            case "salesliteratureitem":
                                UpdateSalesLiteratureItem(config, blobURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                                UpdateSalesLiterature(config, blobURL, _recordId, _noteText, fileBody, fileName, moveAttachments, regardingReference, title);
                                break;
                            case "annotation":
                                UpdateNotes(config, blobURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                                break;
                        }

                        // Success status 1 is written only after the record updates above succeed.
                        // If one of them throws, the catch writes the failure status instead.
                        if (!string.IsNullOrEmpty(bmjId))
                        {
                            UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId,
                                recordUrl, 0, 1, bmjId, "Success", bmjStatusId);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(bmjId))
                        {
                            UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId,
                                recordUrl, 0, 966620003, bmjId, response.StatusDescription, bmjStatusId);
                        }
                    }
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // The job status is written before the rethrow, using the inner message when
                // present, so the job entry shows why this file failed.
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0,
                        966620003, bmjId, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message,
                        bmjStatusId);
                }
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Covers WebException from the existence check or the upload, the "File already
                // exist" exception, a bad base64 body and a folder path without a container
                // segment.
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0,
                    966620003, bmjId, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message,
                    bmjStatusId);
                }
                config.Tracing.Trace("Exited From : " + functionName);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }


        #endregion

        #endregion
    }
}
