/*
 * Moves one attachment into a folder tree named after its regarding record, records the move, and
 * supplies helpers that read an organization folder-naming setting and sign storage requests with
 * the Shared Key scheme. FollowLinearSettings reads a shared parameter dictionary and builds a
 * path of the form /logicalname/recordname, with /Emails added for email attachments. It calls
 * CreateSharePointFolder for the outer folder and then the subfolder, uploads the file, updates
 * the bulk migration job status when a job id is present, and calls CreateDocumentLocation. Only
 * when that returns a non-empty id does it write folderPath back into the dictionary and call
 * UpdateDocumentBody, which reads it from there. GetAuthorizationHeader feeds the outputs of
 * GetCanonicalizedHeaders and GetCanonicalizedResource, which uses ParseQueryString, into an
 * HMAC-SHA256 signature.
 */
using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
using Solralia.Attach2Dynamics.WorkFlows.Helper;
using Microsoft.Xrm.Sdk;
using System;
using System.Activities;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Workflow;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Linq;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text.RegularExpressions;


namespace Solralia.Attach2Dynamics.WorkFlows
{
    public partial class MoveAttachments : CodeActivity
    {
        #region Input/Output Arguments
        [RequiredArgument]
        [Input("CRM URL")]
        [Default("https://<domain>.crm.dynamics.com")]
        public InArgument<string> InCrmUrl { get; set; }

        /// <summary>
        /// Optional workflow input; the ReferenceTarget attribute limits the picker to records of
        /// the lorleza_bulkmigrationjob entity.
        /// </summary>
        [Input("Bulk Migration Job")]
        [ReferenceTarget("lorleza_bulkmigrationjob")]
        public InArgument<EntityReference> BulkMigrationJobRecord { get; set; }
        #endregion

        #region Method Start
        /// <summary>
        /// Linear FolderCreation And FileUploading functions
        /// </summary>
        /// <param name="config"></param>
        /// <param name="connector"></param>
        /// <param name="spService"></param>
        /// <param name="parameterDetails"></param>
        /// <param name="connectionDetails"></param>
        /// <param name="addGuidToFolderName"></param>
        private void FollowLinearSettings(WorkflowConfig config, Connector connector, SPService spService, Dictionary<string, object> parameterDetails, Entity connectionDetails, string addGuidToFolderName)
        {
            // Every key read below must exist in parameterDetails, because the indexer throws
            // KeyNotFoundException for a missing key; the generic catch turns that into an
            // InvalidPluginExecutionException.
            string strMethodName = "FollowLinearSettings";
            try
            {
                config.Tracing.Trace("Inside " + strMethodName);
                config.Tracing.Trace(strMethodName + ": " + "Before Reading parameterDetails");
                // Meta Data
                string primaryFieldName = Convert.ToString(parameterDetails["primaryFieldName"]);
                string attachmentType = Convert.ToString(parameterDetails["_currentEntityName"]);
                string fileBody = Convert.ToString(parameterDetails["fileBody"]);
                // UpdateDocumentBody sanitizes the same raw value with the same arguments, so the
                // uploaded name and the name inside the stored absolute URL match; change both
                // calls together.
                string fileName = Utility.RemoveSpecialCharacters(Convert.ToString(parameterDetails["fileName"]), config, true);
                string recordUrl = Convert.ToString(parameterDetails["recordUrl"]);
                string bmjId = Convert.ToString(parameterDetails["bmjId"]);
                string _noteText = Convert.ToString(parameterDetails["_noteText"]);
                string Title = Convert.ToString(parameterDetails["title"]);

                // Convert.ToInt32 turns a null value into 0, throws FormatException for
                // non-numeric text and throws OverflowException for a long above Int32.MaxValue,
                // so a file size over about 2 GB fails here.
                int moveAttachments = Convert.ToInt32(parameterDetails["moveAttachments"]);
                int fileSize = Convert.ToInt32(parameterDetails["fileSize"]);
                int ACTIVESTATECODE = Convert.ToInt32(parameterDetails["ACTIVESTATECODE"]);
                int SUCCESSSTATUSCODE = Convert.ToInt32(parameterDetails["SUCCESSSTATUSCODE"]);

                // These are unboxing casts, so a null or non-Guid value throws even when no bulk
                // migration job is involved; callers must always supply a Guid, for example
                // Guid.Empty.
                Guid bmjStatusId = (Guid)parameterDetails["bmjStatusId"];
                Guid _recordId = (Guid)parameterDetails["_recordId"];
                EntityReference regardingReference = (EntityReference)parameterDetails["regardingReference"];

                config.Tracing.Trace(strMethodName + ": " + "After Reading parameterDetails");

                // Retrieve Folder Name 
                string currentRecordName = RetrieveFolderName(primaryFieldName, regardingReference, config, attachmentType, addGuidToFolderName);
                config.Tracing.Trace("{0}: Check. folderName {1}", strMethodName, currentRecordName);
                // The trace above logs the raw name and the trace below logs the sanitized one, so
                // both values show up in the log when folder names look wrong.
                currentRecordName = Utility.RemoveSpecialCharacters(currentRecordName, config, false);
                config.Tracing.Trace("{0}: Folder Name: {1}", strMethodName, currentRecordName);

                // For a regarding account whose sanitized name is "ABC" the path becomes
                // "/account/ABC"; the leading slash matters because UpdateDocumentBody appends it
                // directly to the connector base URL.
                string folderPath = "";
                // Folder path
                folderPath = "/" + regardingReference.LogicalName + "/" + currentRecordName;

                // The record folder is requested first because the email subfolder below is nested
                // inside it.
                CreateSharePointFolder(connector, folderPath, spService, connectionDetails, config);

                // Email attachments get their own subfolder, so for the example above the path
                // becomes "/account/ABC/Emails"; the ToLower call lets "Email" match as well.
                if (attachmentType.ToLower() == "email")
                {
                    folderPath = attachmentType.ToLower() == "email" ? string.Format("/{0}/{1}/Emails", regardingReference.LogicalName, currentRecordName) : string.Format("/{0}/{1}", regardingReference.LogicalName, currentRecordName);
                    config.Tracing.Trace("{0}: Folder Path: {1}", strMethodName, folderPath);
                    CreateSharePointFolder(connector, folderPath, spService, connectionDetails, config);
                }

                // The upload uses whichever path was set last: the Emails subfolder for emails,
                // otherwise the record folder.
                UploadFileToSharePoint(connector, folderPath, fileBody, fileName, spService, config, strMethodName, connectionDetails);

                // Convert.ToString returns an empty string for a null value, so a missing job id
                // skips the status update; the "Success" status is written only after the upload
                // call has returned without throwing.
                if (!string.IsNullOrEmpty(bmjId))
                {
                    UpdateBulkMigrationJobStatusRecord(config, fileName, Convert.ToDecimal(fileSize), _recordId, recordUrl, ACTIVESTATECODE, SUCCESSSTATUSCODE, bmjId, "Success", bmjStatusId);
                }

                // The document location is keyed on the record folder name, not the Emails path;
                // an empty Guid means no location was returned, and the body update is then
                // skipped.
                Guid returnedDocumentLocationId = CreateDocumentLocation(currentRecordName, connector, regardingReference, config);
                if (returnedDocumentLocationId != Guid.Empty)
                {
                    // This writes into the caller's dictionary; UpdateDocumentBody reads
                    // folderPath from it, so this assignment must come before that call.
                    parameterDetails["folderPath"] = folderPath;
                    UpdateDocumentBody(config, connector, spService, parameterDetails);
                }

            }
            catch (InvalidPluginExecutionException Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strMethodName);
                // The rethrow keeps only the inner exception's message when one exists, otherwise
                // the outer message; the original type and stack trace are lost, so the trace
                // lines above are the only record of the outer message.
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                // Any other failure, such as a missing key, a bad cast or a failed upload, is
                // wrapped the same way, so callers only ever see InvalidPluginExecutionException
                // from this method.
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strMethodName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
        }

        private void UpdateDocumentBody(WorkflowConfig config, Connector connector, SPService spService, Dictionary<string, object> parameterDetails)
        {
            // Expects the same keys as FollowLinearSettings plus folderPath, which that method
            // adds just before calling here; called on its own without that key it throws.
            string strMethodName = "UpdateDocumentBody";
            try
            {
                config.Tracing.Trace("Inside " + strMethodName);
                config.Tracing.Trace(strMethodName + ": " + "Before Reading parameterDetails");
                // Meta Data
                string primaryFieldName = Convert.ToString(parameterDetails["primaryFieldName"]);
                string attachmentType = Convert.ToString(parameterDetails["_currentEntityName"]);
                string fileBody = Convert.ToString(parameterDetails["fileBody"]);
                string fileName = Utility.RemoveSpecialCharacters(Convert.ToString(parameterDetails["fileName"]), config, true);
                string recordUrl = Convert.ToString(parameterDetails["recordUrl"]);
                string bmjId = Convert.ToString(parameterDetails["bmjId"]);
                string _noteText = Convert.ToString(parameterDetails["_noteText"]);
                string Title = Convert.ToString(parameterDetails["title"]);
                string folderPath = Convert.ToString(parameterDetails["folderPath"]);

                int moveAttachments = Convert.ToInt32(parameterDetails["moveAttachments"]);
                int fileSize = Convert.ToInt32(parameterDetails["fileSize"]);
                int ACTIVESTATECODE = Convert.ToInt32(parameterDetails["ACTIVESTATECODE"]);
                int SUCCESSSTATUSCODE = Convert.ToInt32(parameterDetails["SUCCESSSTATUSCODE"]);

                Guid bmjStatusId = (Guid)parameterDetails["bmjStatusId"];
                Guid _recordId = (Guid)parameterDetails["_recordId"];
                EntityReference regardingReference = (EntityReference)parameterDetails["regardingReference"];

                config.Tracing.Trace(strMethodName + ": " + "After Reading parameterDetails");

                // Concatenates the base URL, the folder path and the file name: a base "B", path
                // "/account/ABC/Emails" and file "f.pdf" give "B/account/ABC/Emails/f.pdf"; no
                // slash is added before the path, so a base ending in "/" yields a doubled slash.
                string absoluteURL = string.Format("{0}{1}/{2}", connector.absolute_url, folderPath, fileName);
                config.Tracing.Trace("{0}: Absolute URL: {1}", strMethodName, absoluteURL);

                // START Update document body or notes attachement
                switch (attachmentType.ToLower())
                {
                    // A sales literature item updates two records: first the item itself, then its
                    // parent literature through regardingReference, which also receives the title.
                    case "salesliteratureitem":
                        UpdateSalesLiteratureItem(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                        UpdateSalesLiterature(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments, regardingReference, Title);
                        break;
                    // Note attachments update the existing note record identified by _recordId.
                    case "annotation":
                        UpdateNotes(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                        break;
                    // Email attachments create a new note instead of updating a record; entity
                    // names outside these three cases match no branch and nothing is updated.
                    case "email":
                        CreateNotes(config, absoluteURL, _recordId, _noteText, fileBody, fileName, moveAttachments);
                        break;
                }// END Update document body or notes attachement


            }
            catch (InvalidPluginExecutionException Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strMethodName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strMethodName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
        }

        /// <summary>
        /// Create with Name and Guid Folder using logical setting 
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private string CheckGuidSettingForSPFolder(WorkflowConfig config)
        {
            // Returns the setting as text, not as a bool, so callers compare strings such as
            // "true" or "false"; the value is passed on exactly as it appears in the XML.
            string strFunctionName = "CheckGuidSettingForSPFolder : ";
            Entity organisationDetails = null;
            string settings = null;
            Dictionary<string, string> dicFolderSettings = new Dictionary<string, string>();
            // Default returned when the organization row, its settings attribute or the
            // CreateSPFoldersUsingNameandGuid element is missing.
            string createSPFoldersUsingNameandGuid = "true";
            try
            {
                organisationDetails = GetOrganisationSPFolderSetting(config);

                if (organisationDetails != null && organisationDetails.Attributes.Contains("orgdborgsettings"))
                {
                    settings = organisationDetails.Attributes["orgdborgsettings"].ToString();
                    // The attribute holds XML; malformed content makes XDocument.Parse throw, and
                    // the generic catch wraps the error.
                    XDocument xDocument = XDocument.Parse(settings);

                    // Only leaf elements are collected, keyed by local name without namespace, so
                    // nesting is flattened into one level.
                    foreach (XElement element in xDocument.Descendants().Where(p => !p.HasElements))
                    {
                        // Repeated names get suffixes: the first "A" stays "A", the second becomes
                        // "A_0", and the third tries "A_0", finds it taken and becomes "A_1".
                        int count = 0; var key = element.Name.LocalName;
                        while (dicFolderSettings.ContainsKey(key))
                        {
                            key = element.Name.LocalName + "_" + count++;
                        }
                        dicFolderSettings.Add(key, element.Value);
                    }
                    // Because of the suffixing above, the lookup sees the first element with this
                    // exact, case-sensitive name.
                    createSPFoldersUsingNameandGuid = dicFolderSettings.ContainsKey("CreateSPFoldersUsingNameandGuid") ? dicFolderSettings["CreateSPFoldersUsingNameandGuid"] : "true";
                }
            }
            catch (InvalidPluginExecutionException Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }

            return createSPFoldersUsingNameandGuid;
        }

        /// <param name="config"></param>
        /// <returns></returns>
        private Entity GetOrganisationSPFolderSetting(WorkflowConfig config)
        {
            // Reads only the orgdborgsettings column from organization with no filter and returns
            // the first row, or null when there are no rows.
            string strFunctionName = "GetOrganisationSPFolderSetting";
            Entity orgSetting = null;
            QueryExpression query = null;
            EntityCollection results = null;
            try
            {
                query = new QueryExpression
                {
                    EntityName = "organization",
                    ColumnSet = new ColumnSet("orgdborgsettings"),
                };
                results = config.Service.RetrieveMultiple(query);

                if (results != null && results.Entities.Count > 0)
                {
                    orgSetting = results[0];
                }
            }
            catch (InvalidPluginExecutionException Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                config.Tracing.Trace("Error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            return orgSetting;
        }

        /// <param name="storageAccountName"></param>
        /// <param name="storageAccountKey"></param>
        /// <param name="now"></param>
        /// <param name="httpRequestMessage"></param>
        /// <param name="config"></param>
        /// <param name="ifMatch"></param>
        /// <param name="md5"></param>
        /// <returns></returns>
        private static AuthenticationHeaderValue GetAuthorizationHeader(String storageAccountName, String storageAccountKey, DateTime now, HttpRequestMessage httpRequestMessage, WorkflowConfig config, string ifMatch = "", string md5 = "")
        {
            string strFunctionName = "GetAuthorizationHeader : ";
            AuthenticationHeaderValue AuthenticationHeaderValue = null;
            try
            {
                // This is the raw representation of the message signature.
                HttpMethod method = httpRequestMessage.Method;
                // String-to-sign in Shared Key field order: verb, Content-Encoding,
                // Content-Language, Content-Length, Content-MD5, Content-Type, Date,
                // If-Modified-Since, If-Match, If-None-Match, If-Unmodified-Since and Range, then
                // the canonicalized headers, which already end in a newline, and the resource.
                // Date stays empty, so the request must carry x-ms-date. For GET, HEAD, PUT and
                // DELETE the length is left empty; any other verb needs request content, because
                // its length is read from Content.Headers.
                String MessageSignature = String.Format("{0}\n\n\n{1}\n{5}\n\n\n\n{2}\n\n\n\n{3}{4}",
                    method.ToString(),
                    (method == HttpMethod.Get || method == HttpMethod.Head || method == HttpMethod.Put || method == HttpMethod.Delete) ? String.Empty : httpRequestMessage.Content.Headers.ContentLength.ToString(),
                    ifMatch,
                    GetCanonicalizedHeaders(httpRequestMessage, config),
                    GetCanonicalizedResource(httpRequestMessage.RequestUri, storageAccountName, config),
                    md5);

                // Now turn it into a byte array.
                byte[] SignatureBytes = Encoding.UTF8.GetBytes(MessageSignature);

                // Create the HMACSHA256 version of the storage key.
                HMACSHA256 SHA256 = new HMACSHA256(Convert.FromBase64String(storageAccountKey));

                // Compute the hash of the SignatureBytes and convert it to a base64 string.
                string signature = Convert.ToBase64String(SHA256.ComputeHash(SignatureBytes));

                // The key is Base64-decoded first, so a non-Base64 key throws FormatException; the
                // header takes the form "SharedKey account:signature", with the signature
                // Base64-encoded.
                AuthenticationHeaderValue = new AuthenticationHeaderValue("SharedKey", storageAccountName + ":" + Convert.ToBase64String(SHA256.ComputeHash(SignatureBytes)));
            }

            catch (InvalidPluginExecutionException Ex)
            {
                AuthenticationHeaderValue = null;
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                AuthenticationHeaderValue = null;
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            config.Tracing.Trace("{0}:authHV: {1}.", strFunctionName, AuthenticationHeaderValue);

            // Return the AuthenticationHeaderValue
            return AuthenticationHeaderValue;
        }

        #region Supporting Methods
        /// <summary>
        /// Parse Query String 
        /// </summary>
        /// <param name="s"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static NameValueCollection ParseQueryString(string s, WorkflowConfig config)
        {
            // Input such as "?comp=list&restype=container" gives comp=list and restype=container;
            // everything up to and including the first "?" is dropped, and a null input throws and
            // is wrapped.
            string strFunctionName = "ParseQueryString";
            // remove anything other than query string from url
            NameValueCollection nvc = new NameValueCollection();
            try
            {
                if (s.Contains("?"))
                {
                    s = s.Substring(s.IndexOf('?') + 1);
                }

                // Both separators are plain characters, so Regex.Split acts as a literal split; an
                // empty string yields one empty pair, stored under an empty key that
                // GetCanonicalizedResource later skips.
                foreach (string vp in Regex.Split(s, "&"))
                {
                    string[] singlePair = Regex.Split(vp, "=");
                    // A pair with no "=" or more than one "=" ("a=b=c") is stored with an empty
                    // value; NameValueCollection.Add joins repeated keys with commas, so "a=1&a=2"
                    // reads back as "1,2".
                    if (singlePair.Length == 2)
                    {
                        nvc.Add(singlePair[0], singlePair[1]);
                    }
                    else
                    {
                        // only one key with no value specified in query string
                        nvc.Add(singlePair[0], string.Empty);
                    }
                }
            }
            catch (InvalidPluginExecutionException Ex)
            {
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            return nvc;
        }

        /// <summary>
        /// Get Canonicalized Headers
        /// </summary>
        /// <param name="httpRequestMessage"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private static string GetCanonicalizedHeaders(HttpRequestMessage httpRequestMessage, WorkflowConfig config)
        {
            string strFunctionName = "GetCanonicalizedHeaders";
            StringBuilder sb = new StringBuilder();
            try
            {
                // Only request headers starting with x-ms- in any case are signed; they are sorted
                // by their original name and then lowercased. Headers on
                // httpRequestMessage.Content are not enumerated here.
                var headers = from kvp in httpRequestMessage.Headers
                              where kvp.Key.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase)
                              orderby kvp.Key
                              select new { Key = kvp.Key.ToLowerInvariant(), kvp.Value };

                foreach (var header in headers)
                {
                    StringBuilder builder = new StringBuilder(header.Key);
                    char separator = ':';
                    // Each header becomes one line of the form name:value1,value2 ending in "\n";
                    // leading whitespace is trimmed and CRLF removed, so x-ms-version with value
                    // "V" yields "x-ms-version:V\n".
                    foreach (string headerValues in header.Value)
                    {
                        string trimmedValue = headerValues.TrimStart().Replace("\r\n", string.Empty);
                        builder.Append(separator).Append(trimmedValue);
                        separator = ',';
                    }
                    sb.Append(builder.ToString()).Append("\n");
                }
            }
            catch (InvalidPluginExecutionException Ex)
            {
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Get Canonicalized Resource
        /// </summary>
        /// <param name="address"></param>
        /// <param name="storageAccountName"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private static string GetCanonicalizedResource(Uri address, string storageAccountName, WorkflowConfig config)
        {
            string strFunctionName = "GetCanonicalizedResource";
            StringBuilder sb = new StringBuilder();
            try
            {
                // The resource starts with "/" plus the account name plus the still-escaped URI
                // path: account "acct" and path "/c/b" give "/acct/c/b".
                sb = new StringBuilder("/").Append(storageAccountName).Append(address.AbsolutePath);
                NameValueCollection nvc = ParseQueryString(address.Query, config);
                // Parameters are appended in sorted key order as "\nkey:value", so
                // "?restype=container&comp=list" adds "\ncomp:list\nrestype:container"; the empty
                // key from a blank query is skipped.
                foreach (string key in nvc.AllKeys.OrderBy(k => k))
                {
                    if (!String.IsNullOrEmpty(key))
                    {
                        // Values are URL-decoded and written back into the collection before being
                        // appended, so the signed text uses decoded values while the path keeps
                        // its escaping.
                        nvc[key] = WebUtility.UrlDecode(nvc[key]);
                        sb.Append('\n').Append(key).Append(':').Append(nvc[key]);
                    }
                }
            }
            catch (InvalidPluginExecutionException Ex)
            {
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            catch (Exception Ex)
            {
                config.Tracing.Trace("error message- {0}", Ex.Message);
                config.Tracing.Trace("Exited From : " + strFunctionName);
                throw new InvalidPluginExecutionException((Ex.InnerException != null && Ex.InnerException.Message != null) ? Ex.InnerException.Message : Ex.Message);
            }
            return sb.ToString();
        }

        #endregion

        #endregion

    }
}
