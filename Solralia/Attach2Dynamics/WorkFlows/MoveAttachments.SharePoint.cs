/*
 * Copies one attachment into SharePoint for a Dataverse record, and also holds two helpers for
 * Azure Blob storage. GenerateConnectorCollection turns aliased columns of a configuration row
 * into a Connector, which MoveAttachmentsToSharePoint then uses. That method loads the stored
 * connection details and builds an SPService for the connector's auth type. It finds the record's
 * folder through two RetrieveSharePointLocation lookups, makes sure the folder exists, uploads the
 * file, logs the outcome on the bulk migration job and updates or creates the matching note or
 * literature record. AuthorizationHeader signs Blob requests with Shared Key, and the existence
 * check probes a blob with a GET. The Dataverse-facing methods trace through config.Tracing and
 * rethrow any failure as InvalidPluginExecutionException, while the existence check swallows
 * failures and returns false.
 */
#region Using Directives

using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
using Solralia.Attach2Dynamics.WorkFlows.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Activities;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

#endregion Using Directives

namespace Solralia.Attach2Dynamics.WorkFlows
{
    public partial class MoveAttachments : CodeActivity
    {
        /// <summary>
        /// To get credentials for request
        /// </summary>
        /// <param name="method">HTTP method (get, put etc)</param>
        /// <param name="now">current datetime</param>
        /// <param name="request">req instance</param>
        /// <param name="storageAccount">Azure storage account name</param>
        /// <param name="storageKey">Azure storage access key</param>
        /// <param name="containerName">blob container name</param>
        /// <param name="blobName">blob name</param>
        /// <param name="config"></param>
        /// <returns></returns>
        public string AuthorizationHeader(string method, string now, HttpWebRequest request, string storageAccount, string storageKey, string containerName, string blobName, WorkflowConfig config)
        {
            // Canonicalized headers for the Shared Key string: x-ms- headers in lower case, sorted
            // by name, one per line. The request must carry these same three headers with the same
            // values, including the exact date string passed as now, or the service computes a
            // different signature and rejects the call.
            string headerValue1 = string.Format("x-ms-blob-type:BlockBlob\nx-ms-date:{0}\nx-ms-version:2015-12-11", now);

            // Canonicalized resource in the form "/account/container/blob": for account "acct",
            // container "docs" and blob "a.pdf" this yields "/acct/docs/a.pdf".
            string headerValue2 = string.Format("/{0}/{1}/{2}", storageAccount, containerName, blobName);

            // Shared Key string-to-sign for the Blob service, in fixed order. It holds the verb,
            // then empty Content-Encoding and Content-Language, then the length, an empty
            // Content-MD5 and the content type. Six empty fields follow (Date, If-Modified-Since,
            // If-Match, If-None-Match, If-Unmodified-Since, Range), then the canonicalized headers
            // and resource. Each field is identified only by its position, so one newline more or
            // less yields a different signature.
            string stringToSign = string.Format("{0}\n\n\n{1}\n\n{2}\n\n\n\n\n\n\n{3}\n{4}",
                                                        method,
                                                        request.ContentLength,
                                                        request.ContentType,
                                                        headerValue1,
                                                        headerValue2
                                                    );

            // The storage key must be Base64 text; Convert.FromBase64String throws FormatException
            // otherwise, and nothing in this method catches it.
            HMACSHA256 hmacSha256 = new HMACSHA256(Convert.FromBase64String(storageKey));

            // HMAC-SHA256 over the UTF-8 bytes of the string to sign, encoded back to Base64 text.
            string signature = Convert.ToBase64String(hmacSha256.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

            // Result has the form "SharedKey account:signature", e.g. "SharedKey acct:" followed
            // by the Base64 signature for account "acct".
            string authorizationHeader = string.Format("{0} {1}:{2}", "SharedKey", storageAccount, signature);

            return authorizationHeader;


        }

        /// <summary>
        /// Reports whether a blob exists by sending a GET through AzureStorage_HttpRequest and
        /// checking for 200 OK. Any other status, and any exception, leaves the result false, so a
        /// missing blob, a rejected request and a network fault all look the same to the caller;
        /// only the trace shows the cause.
        /// </summary>
        internal bool AzureStorage_WithoutHierarchy_FileIsExist(string path, string filename, string storagename, string accesskey, Connector connector, WorkflowConfig config)
        {
            // Prefix passed to the request helper and written into the exit traces.
            string fName = "AzureStorage_WithoutHierarchy_FileIsExist : ";
            bool status = false;
            HttpResponseMessage response = null;

            try
            {

                #region: Upload

                // storagename is format argument zero; path and filename are arguments one and
                // two, appended after Hosts.Blob. With path "docs" and filename "a.pdf" the
                // appended part is "/docs/a.pdf".
                string uri = string.Format(Hosts.Blob + "/{1}/{2}", storagename, path, filename);
                config.Tracing.Trace(string.Format("uri {0}", uri));

                // The version string "2018-03-28" is sent with this GET, and
                // CancellationToken.None means the call cannot be cancelled from here.
                response = AzureStorage_HttpRequest(uri, storagename, accesskey, "2018-03-28", HttpMethod.Get, config, CancellationToken.None, fName, "", null);
                // Only exactly 200 counts as existing; 404, 403 and every other code fall through
                // to false. A null response would make this property access throw, and the general
                // catch below would then leave the result false.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    //Means exist
                    status = true;
                }
                else
                {
                    status = false;
                }

                #endregion: Upload Main File
            }
            catch (WebException ex)
            {
                // WebException branch: it differs only in tracing the HTTP status description of
                // the response attached to the exception; the result stays false.
                config.Tracing.Trace(string.Format("Exited from {0}.", fName));
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                config.Tracing.Trace((ex.InnerException != null && ex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, resp.StatusDescription) : string.Format("{0}: Status Description: {1}", ex.Message, resp.StatusDescription));
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", fName));
                // Prefers the inner exception's message when one exists, the same choice every
                // catch in this class makes.
                config.Tracing.Trace((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            // Reached on every path; true only after a 200 response.
            return status;
        }

        /// <summary>
        /// Moves one attachment into SharePoint and records the outcome. Email-regarding items go
        /// to a site-level "Email Attachments" library. Anything else goes into the folder of the
        /// record's existing document location, or, if only the entity-level location exists, into
        /// a folder built by FollowHierarchySettings or FollowLinearSettings. When bmjId is set,
        /// success passes status 1 to UpdateBulkMigrationJobStatusRecord and failures pass
        /// 966620003 with the message. Every exception is rethrown as
        /// InvalidPluginExecutionException carrying the inner exception's message if there is one.
        /// </summary>
        private void MoveAttachmentsToSharePoint(Entity entityConfiguration, string fileBody, string fileName, EntityReference regardingReference, WorkflowConfig config, Guid _recordId, string _noteText, string _currentEntityName, Connector connector, int fileSize, string recordUrl, string bmjId, int moveAttachments, Guid bmjStatusId, string title, string crmURL, string addGuidToFolderName)
        {
            string fname = "MoveAttachmentsToSharePoint";
            EntityReference documentLocationRef = null;
            SPService service = null;
            bool exists = false;
            Entity connDetails = null;
            Entity connDetailsColl = null;
            string folderstructureentity = string.Empty;
            bool ACCOUNTENTITY = false;
            bool CONTACTENTITY = false;
            bool OTHERENTITY = false;
            bool doNotfollowHierarchyField = false;
            // Shared argument bag for FollowHierarchySettings and FollowLinearSettings; it is
            // filled only on the path where the record has no document location of its own yet.
            Dictionary<string, object> EntityParams = new Dictionary<string, object>();
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", fname));

                // Looks up stored connection details for this connector and the user who
                // authenticated it. The first row, if any, goes to every SharePoint call below as
                // connDetails; with no rows, connDetails is null.
                EntityCollection connDetailsColl1 = RetrieveConnectionDetails(config, connector.authenticated_by, connector.connector_id);
                if (connDetailsColl1.Entities.Count == 0)
                {
                    connDetails = null;
                }
                else
                {
                    connDetails = connDetailsColl1.Entities[0];
                }




                // Picks credentials by auth type. Credential reads the user id and password from
                // aliased columns of the configuration row. App needs the stored token row and
                // throws if there is none. Any other auth type leaves service null for the calls
                // below.
                switch (connector.auth_type_value)
                {
                    case AuthType.Credential:
                        service = new SPService(
                            (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_id").Value,
                            (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_passwordsecret").Value
                            );
                        break;
                    case AuthType.App:
                        // Repeats the count check made above, so connDetailsColl and connDetails
                        // refer to the same first row on this path.
                        if (connDetailsColl1.Entities.Count > 0)
                        {
                            string cnt = connDetailsColl1 != null ? connDetailsColl1.Entities.Count.ToString() : "no";
                            config.Tracing.Trace(string.Format("connDetailsColl count {0}_{1}", fname, cnt));
                            connDetailsColl = connDetailsColl1.Entities[0];

                            // App auth passes the stored access and refresh tokens together with
                            // the site URL, CRM URL, connector, token row and config. The tokens
                            // are read with the Entity indexer and a cast, which throws if either
                            // column is absent from the row.
                            service = new SPService(
                            (string)connDetailsColl["lorleza_accesstoken"],
                            (string)connDetailsColl["lorleza_refreshtoken"], connector.absolute_url, crmURL,
                            connector, connDetailsColl, config);
                        }
                        else
                        {
                            //Connection details not found
                            throw new InvalidPluginExecutionException(String.Format("Connection detail not found.Please authenticate connector again."));
                        }

                        break;
                }


                config.Tracing.Trace(string.Format("Inside {0}: Check", fname));
                // Email-regarding attachments take the else branch and go to a site-level library
                // instead of a record folder.
                if (regardingReference.LogicalName.ToLower() != "email")
                {
                    config.Tracing.Trace(string.Format("{0}: Before Retrieve SharePoint Location.", fname));
                    // First lookup finds the entity-level location: the active folder whose
                    // relative URL equals the regarding entity's logical name under the
                    // connector's site, e.g. "account". A sharepoint_site_id that is not a GUID
                    // string makes new Guid throw FormatException, which the outer catch reports.
                    documentLocationRef = RetrieveSharePointLocation(regardingReference, true, config, _currentEntityName, new Guid(connector.sharepoint_site_id));
                    if (documentLocationRef != null)
                    {
                        // Second lookup finds the record's own location by regardingobjectid,
                        // newest first. With searchByName false the parent id argument does not
                        // enter the query, so any active location regarding this record matches,
                        // not only one under the entity folder found above.
                        documentLocationRef = RetrieveSharePointLocation(regardingReference, false, config, _currentEntityName, documentLocationRef.Id);
                        config.Tracing.Trace(string.Format("{0}: After Retrieve SharePoint Location. documentLocationRef: {1}", fname, documentLocationRef));

                        // A null here means the entity folder exists but the record has no
                        // location yet, which leads to the folder-building branch below.
                        if (documentLocationRef != null)
                        {
                            // Relative path of the record's folder from RetrieveRelativeURL; it is
                            // used for the folder checks, as the upload target and inside the
                            // absolute URL.
                            string remainingPath = RetrieveRelativeURL(documentLocationRef, config);
                            config.Tracing.Trace(string.Format("{0}: {1}", fname, remainingPath));

                            #region: Update Activity Record and Locate/Create Folder
                            #region: Update Activity Record
                            // For emails the record folder and then an "Emails" subfolder under it
                            // are each created if missing, parent first, so the subfolder is
                            // always created under a folder that already exists.
                            if (_currentEntityName.ToLower() == "email")
                            {
                                exists = DoesPathExist(connector, remainingPath, service, connDetails, config);
                                if (!exists)
                                {
                                    CreateSharePointFolder(connector, remainingPath, service, connDetails, config);
                                }

                                // Example: remainingPath "contact/Rec1" becomes
                                // "contact/Rec1/Emails", and this longer path is then also the
                                // upload target and part of the absolute URL below.
                                remainingPath = remainingPath + "/Emails";
                                exists = DoesPathExist(connector, remainingPath, service, connDetails, config);
                                if (!exists)
                                {
                                    CreateSharePointFolder(connector, remainingPath, service, connDetails, config);
                                }

                            }
                            else
                            {
                                config.Tracing.Trace("DoesPathExist");
                                exists = DoesPathExist(connector, remainingPath, service, connDetails, config);
                                config.Tracing.Trace(string.Format("{0}", exists));
                                if (!exists)
                                {
                                    config.Tracing.Trace("CreateFolder");
                                    CreateSharePointFolder(connector, remainingPath, service, connDetails, config);
                                }
                            }
                            #endregion: Update Activity Record
                            #region: Upload

                            // The upload runs before any record update, so if it throws, no note
                            // or literature record changes and the catch reports the failure.
                            UploadFileToSharePoint(connector, remainingPath, fileBody, fileName, service, config, fname, connDetails);

                            // Success is logged on the job only when a job id was supplied; 0 and
                            // 1 are the same values stored in EntityParams under ACTIVESTATECODE
                            // and SUCCESSSTATUSCODE.
                            if (!string.IsNullOrEmpty(bmjId))
                            {
                                UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 1,
                                     bmjId, "Success", bmjStatusId);
                            }

                            // No separator is inserted between absolute_url and remainingPath, so
                            // the slash between them must come from one of the two. With
                            // absolute_url ending in "/", remainingPath "account/Rec1" and file
                            // "a.pdf", the URL ends in "account/Rec1/a.pdf".
                            string absoluteURL = string.Format("{0}{1}/{2}", connector.absolute_url, remainingPath, fileName);
                            config.Tracing.Trace(string.Format("{0}: Absolute URL: {1}", fname, absoluteURL));
                            // Only these three entity names trigger a record update; any other
                            // name gets the upload and job entry but no record change.
                            switch (_currentEntityName.ToLower())
                            {
                                // Sales literature items call both update methods with the same
                                // URL and file data; the second also receives the regarding
                                // reference and the title.
                                case "salesliteratureitem":
                                    UpdateSalesLiteratureItem(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                                    UpdateSalesLiterature(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments, regardingReference, title);
                                    break;
                                case "annotation":
                                    UpdateNotes(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                                    break;
                                // Email attachments get a new note through CreateNotes instead of
                                // an update to an existing one.
                                case "email":
                                    CreateNotes(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                                    break;
                            }

                            #endregion: Upload
                            #endregion: Update Activity Record and Locate/Create Folder
                        }
                        else
                        {
                            #region: Check whether to create or not and skip upload or report error

                            config.Tracing.Trace(string.Format("Inside {0}: Check. Location Not Found", fname));

                            //Get primary field name from the entity configuration
                            string RecordFolderName = entityConfiguration.Attributes.Contains("lorleza_primaryname") ? entityConfiguration.GetAttributeValue<string>("lorleza_primaryname") : string.Empty;
                            // The second check also rejects names made only of whitespace, which
                            // IsNullOrEmpty alone lets through.
                            if (!string.IsNullOrEmpty(RecordFolderName) && !string.IsNullOrWhiteSpace(RecordFolderName))
                            {

                                config.Tracing.Trace(string.Format("{0}: Primary Field Name: {1}", fname, RecordFolderName));

                                // Every input the folder builders get travels in this dictionary
                                // by key name, so these keys must keep the spelling that
                                // FollowHierarchySettings and FollowLinearSettings read.
                                EntityParams["primaryFieldName"] = RecordFolderName;
                                EntityParams["_currentEntityName"] = _currentEntityName;
                                EntityParams["regardingReference"] = regardingReference;
                                EntityParams["fileBody"] = fileBody;
                                EntityParams["fileName"] = fileName;
                                EntityParams["fileSize"] = fileSize;
                                EntityParams["_recordId"] = _recordId;
                                EntityParams["bmjId"] = bmjId;
                                EntityParams["recordUrl"] = recordUrl;
                                EntityParams["ACTIVESTATECODE"] = 0;
                                EntityParams["SUCCESSSTATUSCODE"] = 1;
                                EntityParams["bmjStatusId"] = bmjStatusId;
                                EntityParams["_noteText"] = _noteText;
                                EntityParams["moveAttachments"] = moveAttachments;
                                EntityParams["title"] = title;
                                #region: Hierarchy Property
                                // The connector's SharePoint site record decides the layout. A
                                // non-empty folderstructureentity means hierarchical; otherwise
                                // all flags stay false and the linear layout is used.
                                Entity connector1 = RetrieveSharePointSite(config, connector.sharepoint_site_id);
                                if (connector1 != null && connector1.Contains("folderstructureentity") && !string.IsNullOrEmpty(Convert.ToString(connector1["folderstructureentity"])))
                                {
                                    config.Tracing.Trace(string.Format("{0}: Follow HIERARCHICAL Structure", fname));
                                    //Means follow HIERARCHICAL Structure
                                    //it can be ##account/##contact/##custom
                                    folderstructureentity = Convert.ToString(connector1["folderstructureentity"]);

                                    // Only "account" and "contact", matched case-insensitively,
                                    // enable the hierarchy path; any other value sets a flag but
                                    // leaves OTHERENTITY false, which also ends in linear layout.
                                    switch (folderstructureentity.ToLower())
                                    {
                                        case "account":
                                            ACCOUNTENTITY = true;
                                            OTHERENTITY = true;
                                            break;

                                        case "contact":
                                            CONTACTENTITY = true;
                                            OTHERENTITY = true;
                                            break;

                                        default:
                                            doNotfollowHierarchyField = true;
                                            break;
                                    }

                                }

                                if (OTHERENTITY)
                                {
                                    SPHierarchyFieldData _autoFolderCreateData = new SPHierarchyFieldData();
                                    Entity recordEntity = null;
                                    EntityReference hierarchyRecordEntityReference = null;
                                    Entity sharePointDocumentLocation = null;

                                    // The hierarchy field setting names the lookup column that is
                                    // read from the record below. When the setting is absent, the
                                    // new SPHierarchyFieldData is used as is, and the
                                    // IsNullOrEmpty checks on fieldLogicalName decide whether
                                    // either hierarchy branch can run.
                                    if (entityConfiguration.Contains("lorleza_hierarchyfield") && !string.IsNullOrEmpty(Convert.ToString(entityConfiguration["lorleza_hierarchyfield"])))
                                    {
                                        config.Tracing.Trace(string.Format("{0}: hierarchy field json {1}", fname, entityConfiguration["lorleza_hierarchyfield"].ToString()));

                                        // All square brackets are removed so that a JSON array
                                        // holding one object deserializes as that object:
                                        // '[{"fieldLogicalName":"parentcustomerid"}]' becomes
                                        // '{"fieldLogicalName":"parentcustomerid"}'. Brackets
                                        // anywhere in the text are removed, not only the outer
                                        // pair.
                                        _autoFolderCreateData = PluginExtensions.Deserialize<SPHierarchyFieldData>(Convert.ToString(entityConfiguration["lorleza_hierarchyfield"]).Replace("[", "").Replace("]", ""));
                                    }

                                    // Built locally from the connector's site id and logical name,
                                    // not retrieved from the server; the folder builders receive
                                    // it as sharePointDocumentLocation.
                                    sharePointDocumentLocation = new Entity(connector.sharepoint_site_logical_name, new Guid(connector.sharepoint_site_id));
                                    config.Tracing.Trace(string.Format("{0}: sharePointDocumentLocation Retrieved", fname));

                                    #region: Common Parameters
                                    EntityParams["sharePointDocumentLocation"] = sharePointDocumentLocation;


                                    #endregion

                                    #region: Hierarchy Exists

                                    // Account layout: the record is read with the hierarchy lookup
                                    // and the primary name column. FollowHierarchySettings runs
                                    // only if the lookup points to an account; every other outcome
                                    // uses FollowLinearSettings.
                                    if (ACCOUNTENTITY && !string.IsNullOrEmpty(_autoFolderCreateData.fieldLogicalName))
                                    {
                                        #region: ACCOUNT Entity
                                        // A lookup left empty is absent from the retrieved record,
                                        // so Contains fails and linear layout follows. A column
                                        // that is not a lookup makes the EntityReference cast
                                        // throw InvalidCastException, which the outer catch
                                        // reports.
                                        recordEntity = config.Service.Retrieve(regardingReference.LogicalName, regardingReference.Id, new ColumnSet(_autoFolderCreateData.fieldLogicalName, RecordFolderName));
                                        config.Tracing.Trace(string.Format("{0}: recordEntity Retrieved", fname));
                                        config.Tracing.Trace(string.Format("{0}: Follow HIERARCHICAL Structure with ACCOUNT", fname));
                                        if (recordEntity != null && recordEntity.Contains(_autoFolderCreateData.fieldLogicalName))
                                        {
                                            hierarchyRecordEntityReference = (EntityReference)recordEntity[_autoFolderCreateData.fieldLogicalName];
                                            config.Tracing.Trace(string.Format("{0}: hierarchyRecordEntityReference Retrieved", fname));
                                            // recordEntity and the lookup are added to the bag
                                            // only here. A linear call made because the lookup is
                                            // absent runs without these two keys.
                                            EntityParams["recordEntity"] = recordEntity;
                                            EntityParams["hierarchyRecordEntityReference"] = hierarchyRecordEntityReference;
                                            if (hierarchyRecordEntityReference.LogicalName == "account")
                                            {
                                                config.Tracing.Trace(string.Format("{0}: Hierarchy is followed as Account", fname));
                                                //Hierarchy Is Followed
                                                FollowHierarchySettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                            }
                                            else
                                            {
                                                config.Tracing.Trace(string.Format("{0}: Hierarchy is set as Contact. Follow Linear", fname));
                                                //Hierarchy should be FOLLOWED but it is set as something else so follow LINEAR
                                                FollowLinearSettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                            }
                                        }
                                        else
                                        {
                                            config.Tracing.Trace(string.Format("{0}: Hierarchy is set as Contact. Follow Linear", fname));

                                            FollowLinearSettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                        }
                                        #endregion
                                    }
                                    else if (CONTACTENTITY && !string.IsNullOrEmpty(_autoFolderCreateData.fieldLogicalName))
                                    {
                                        #region: CONTACT Entity
                                        // Contact layout mirrors the account branch, with
                                        // "contact" as the lookup target that enables
                                        // FollowHierarchySettings.
                                        recordEntity = config.Service.Retrieve(regardingReference.LogicalName, regardingReference.Id, new ColumnSet(_autoFolderCreateData.fieldLogicalName, RecordFolderName));
                                        config.Tracing.Trace(string.Format("{0}: recordEntity Retrieved", fname));
                                        if (recordEntity != null && recordEntity.Contains(_autoFolderCreateData.fieldLogicalName))
                                        {
                                            hierarchyRecordEntityReference = (EntityReference)recordEntity[_autoFolderCreateData.fieldLogicalName];
                                            config.Tracing.Trace(string.Format("{0}: hierarchyRecordEntityReference Retrieved", fname));
                                            EntityParams["recordEntity"] = recordEntity;
                                            EntityParams["hierarchyRecordEntityReference"] = hierarchyRecordEntityReference;
                                            config.Tracing.Trace(string.Format("{0}: Follow HIERARCHICAL Structure with CONTACT", fname));
                                            if (hierarchyRecordEntityReference.LogicalName == "contact")
                                            {
                                                config.Tracing.Trace(string.Format("{0}: Hierarchy is followed as Contact", fname));
                                                //Hierarchy Is Followed
                                                FollowHierarchySettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                            }
                                            else
                                            {
                                                config.Tracing.Trace(string.Format("{0}: Hierarchy is set as Account. Follow Linear", fname));
                                                //Hierarchy should be FOLLOWED but it is set as something else so follow LINEAR
                                                FollowLinearSettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                            }
                                        }
                                        else
                                        {
                                            config.Tracing.Trace(string.Format("{0}: Follow LINEAR Structure ONE", fname));
                                            FollowLinearSettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        config.Tracing.Trace(string.Format("{0}: Follow LINEAR Structure ONE", fname));
                                        FollowLinearSettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // Reached when the site record has no folder layout, or names
                                    // something other than account or contact.
                                    config.Tracing.Trace(string.Format("{0}: Follow LINEAR Structure TWO", fname));
                                    FollowLinearSettings(config, connector, service, EntityParams, connDetails, addGuidToFolderName);
                                }

                                #endregion
                            }
                            else
                            {
                                config.Tracing.Trace(string.Format("{0}: Exited because Primary Field Name doesn't contain data.", fname));
                                return;
                            }
                            #endregion
                        }
                    }

                    else
                    {
                        // Report Error
                        if (!string.IsNullOrEmpty(bmjId))
                        {
                            UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 966620003,
                                 bmjId, "Parent Document location not found", bmjStatusId);
                        }
                    }
                }
                else
                {
                    // Email-regarding attachments go to a library at the site root. Unlike the
                    // record branch, this URL inserts "/" after absolute_url, giving absolute_url
                    // + "/Email Attachments/a.pdf" for file "a.pdf".
                    string folderName = "Email Attachments";
                    string absoluteURL = string.Format("{0}/{1}/{2}", connector.absolute_url, folderName, fileName);

                    config.Tracing.Trace(string.Format("{0}: Absolute URL: {1}", fname, absoluteURL));
                    config.Tracing.Trace(string.Format("{0}/{1}/{2}", connector.absolute_url, folderName, fileName));

                    // The name is checked as a path and, if missing, created as a document library
                    // rather than a folder.
                    exists = DoesPathExist(connector, folderName, service, connDetails, config);
                    if (!exists)
                    {
                        CreateSharePointDocumentLibrary(connector, folderName, service, connDetails, config);
                    }
                    // Every email attachment targets this single library, so two emails whose
                    // attachments share a file name produce the same target path.
                    UploadFileToSharePoint(connector, folderName, fileBody, fileName, service, config, fname, connDetails);
                    if (!string.IsNullOrEmpty(bmjId))
                    {
                        UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 1,
                            bmjId, "Success", bmjStatusId);
                    }
                    // The note is created only after the upload and the job update succeed, so a
                    // failed upload leaves no note.
                    CreateNotes(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Both catches work the same way: with a job id they store the inner message (or
                // the exception's own) under 966620003, then throw a new
                // InvalidPluginExecutionException holding only that message. An exception thrown
                // by the job update itself escapes in its place.
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 966620003,
                        bmjId, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message, bmjStatusId);
                }
                config.Tracing.Trace("Exited From : " + fname);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, 0, 966620003,
                        bmjId, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message, bmjStatusId);
                }
                config.Tracing.Trace("Exited From : " + fname);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Maps aliased columns of the configuration query into a Connector; the absolute URL comes
        /// from the "ah." alias and everything else from "conn.". Any absent column leaves its
        /// field as an empty string or 0, so callers see empty values rather than an error. A
        /// column present with another type throws InvalidCastException, which is rethrown as
        /// InvalidPluginExecutionException.
        /// </summary>
        private Connector GenerateConnectorCollection(Entity entityConfiguration, WorkflowConfig config)
        {
            string fname = "GenerateConnector";
            Connector connector = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", fname));
                // The three SharePoint site fields all come from the same lookup: its id as text,
                // its logical name and its display name. An absent auth type becomes (AuthType)0;
                // unless 0 is Credential or App, MoveAttachmentsToSharePoint builds no SPService
                // for such a connector.
                connector = new Connector()
                {
                    absolute_url = entityConfiguration.Attributes.Contains("ah.absoluteurl") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("ah.absoluteurl").Value : string.Empty,
                    auth_type_value = (AuthType)(entityConfiguration.Attributes.Contains("conn.lorleza_authtype") ? ((OptionSetValue)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_authtype").Value).Value : 0),
                    connector_id = entityConfiguration.Attributes.Contains("conn.lorleza_connectorid") ? ((Guid)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_connectorid").Value).ToString() : string.Empty,
                    connector_type_value = (ConnectorType)(entityConfiguration.Attributes.Contains("conn.lorleza_connectortype") ? ((OptionSetValue)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_connectortype").Value).Value : 0),
                    id = entityConfiguration.Attributes.Contains("conn.lorleza_id") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_id").Value : string.Empty,
                    name = entityConfiguration.Attributes.Contains("conn.lorleza_name") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_name").Value : string.Empty,
                    secret = entityConfiguration.Attributes.Contains("conn.lorleza_passwordsecret") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_passwordsecret").Value : string.Empty,
                    sharepoint_site_id = entityConfiguration.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).Id.ToString() : string.Empty,
                    sharepoint_site_logical_name = entityConfiguration.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).LogicalName : string.Empty,
                    sharepoint_site_name = entityConfiguration.Attributes.Contains("conn.lorleza_sharepointsite") ? ((EntityReference)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_sharepointsite").Value).Name : string.Empty,
                    token = entityConfiguration.Attributes.Contains("conn.lorleza_accesstoken") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_accesstoken").Value : string.Empty,
                    workspace = entityConfiguration.Attributes.Contains("conn.lorleza_workspace") ? ((OptionSetValue)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_workspace").Value).Value : 0,
                    teamfolder = entityConfiguration.Attributes.Contains("conn.lorleza_teamfolder") ? (string)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_teamfolder").Value : string.Empty,
                    authenticated_by = entityConfiguration.Attributes.Contains("conn.lorleza_authenticatedby") ? ((EntityReference)entityConfiguration.GetAttributeValue<AliasedValue>("conn.lorleza_authenticatedby").Value).Id.ToString() : string.Empty
                };
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Both catches trace the message and rethrow as InvalidPluginExecutionException,
                // carrying the inner message when there is one.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + fname);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + fname);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return connector;
        }

        /// <summary>
        /// Returns a reference to the newest active SharePoint document location that matches, or
        /// null. With searchByName it matches a location whose relative URL equals the regarding
        /// entity's logical name under parentLocationId. Otherwise it matches any location whose
        /// regardingobjectid is the record id. currentEntityName is only traced.
        /// </summary>
        private EntityReference RetrieveSharePointLocation(EntityReference regardingReference, bool searchByName, WorkflowConfig config, string currentEntityName, Guid parentLocationId = new Guid())
        {
            string fname = "RetrieveSharePointLocation";
            EntityReference documentLocationRef = null;
            string fetch = string.Empty;
            string conditions = string.Empty;

            try
            {

                config.Tracing.Trace(string.Format("Inside {0}", fname));
                config.Tracing.Trace(string.Format("Current entity: {0}", currentEntityName));
                if (searchByName)
                {
                    // Example: for a regarding account record and parent id P this produces
                    // relativeurl='account' and parentsiteorlocation='P'. The values are inserted
                    // into the XML as they are.
                    conditions = string.Format(@"<condition attribute='relativeurl' operator='eq' value='{0}' />
                                   <condition attribute='parentsiteorlocation' operator='eq' value='{1}' />", regardingReference.LogicalName, parentLocationId);

                }
                else
                {
                    // Only the record id is used in this mode; regardingReference.LogicalName and
                    // parentLocationId play no part.
                    conditions = string.Format(@"<condition attribute='regardingobjectid' operator='eq' value='{0}' />", regardingReference.Id);
                }
                config.Tracing.Trace(string.Format("{0}: Condition: {1}", fname, conditions));

                // top='1' with createdon descending returns only the newest match. The fixed
                // locationtype, servicetype and statecode conditions apply in both modes, so a
                // location that fails any of them is never returned.
                fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' top='1'>
                                <entity name='sharepointdocumentlocation'>
                                <attribute name='name' />
                                <order attribute='createdon' descending='true' />
                                <filter type='and'>
                                    <condition attribute='locationtype' operator='eq' value='0' />
                                    <condition attribute='servicetype' operator='eq' value='0' />
                                    {0}
                                    <condition attribute='statecode' operator='eq' value='0' />
                                </filter>
                                </entity>
                            </fetch>",
                                           conditions);

                config.Tracing.Trace(string.Format("{0}: Search sharepoint folder fetch : {1}", fetch, fetch));
                config.Tracing.Trace(string.Format("{0}: Before Retrieve.", fname));
                EntityCollection docLocations = config.Service.RetrieveMultiple(new FetchExpression(fetch));
                config.Tracing.Trace(string.Format("{0}: After Retrieve.", fname));

                // An empty result leaves documentLocationRef null. Only the first row's id is
                // kept, under the fixed logical name sharepointdocumentlocation.
                if (docLocations != null && docLocations.Entities.Count > 0)
                {
                    config.Tracing.Trace(string.Format("{0}: Document Locations contain data.", fname));
                    documentLocationRef = new EntityReference("sharepointdocumentlocation", docLocations[0].Id);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Same wrap-and-rethrow pattern as the other methods, so a FetchXML or service
                // fault reaches the caller as InvalidPluginExecutionException.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + fname);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + fname);
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return documentLocationRef;
        }
    }
}
