/*
 * Holds the storage helpers of the MoveAttachments workflow activity: organization-service lookups
 * and creates for SharePoint sites and document locations, SPService calls that create libraries
 * and folders, check paths and upload files, and signed HTTP requests to Azure Storage. The
 * SharePoint helpers pick the App or Credential SPService variant from connector.auth_type_value,
 * and only the App variant receives the connection details entity. The WorkflowConfig passed in
 * supplies the organization service and tracing. Every method catches every exception, traces it,
 * and rethrows it as an InvalidPluginExecutionException.
 */
namespace Solralia.Attach2Dynamics.WorkFlows
{
    #region Using Directives
    using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
    using Solralia.Attach2Dynamics.WorkFlows.Helper;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System;
    using System.Activities;
    using System.Globalization;
    using System.Linq;
    using System.Net.Http;
    using System.Security;
    using System.Threading;
    using System.Xml;

    #endregion

    public partial class MoveAttachments : CodeActivity
    {
        #region Http Related Methods

        #region Private Methods

        /// <summary>
        /// This method will retrieve relative url
        /// </summary>
        private string RetrieveRelativeURL(EntityReference documentLocation, WorkflowConfig config)
        {
            // Asks the organization service for the document location's absolute and site
            // collection URLs, and returns the absolute URL with the site collection part taken
            // out.
            string methodName = "RetrieveRelativeURL";
            string sharePointRelativeURL = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                RetrieveAbsoluteAndSiteCollectionUrlRequest request = new RetrieveAbsoluteAndSiteCollectionUrlRequest
                {
                    Target = documentLocation
                };
                RetrieveAbsoluteAndSiteCollectionUrlResponse response =
                    (RetrieveAbsoluteAndSiteCollectionUrlResponse)config.Service.Execute(request);

                string absoluteURL = response.AbsoluteUrl;
                string siteCollectionURL = response.SiteCollectionUrl;

                config.Tracing.Trace(string.Format("{0}: Absolute URL: {1}, Site Collection URL: {2}", methodName,
                    absoluteURL, siteCollectionURL));

                // Replace removes every occurrence, not only a leading one. If the absolute URL is
                // the site collection URL followed by "/account/Invoices_0F8F", the result is
                // "/account/Invoices_0F8F", with its leading slash kept. A null AbsoluteUrl, or a
                // null or empty SiteCollectionUrl, makes this line throw, and the general catch
                // below handles it.
                sharePointRelativeURL = absoluteURL.Replace(siteCollectionURL, string.Empty);

                config.Tracing.Trace(string.Format("{0}: Relative Path: {1}", methodName, sharePointRelativeURL));
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Every method here wraps errors the same way. It traces the message, then throws
                // a new InvalidPluginExecutionException that carries the inner exception's message
                // when there is one, or else the exception's own message. The original stack trace
                // and exception object are not attached.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception, such as a service fault from Execute, gets the same
                // treatment. Callers therefore receive only InvalidPluginExecutionException from
                // this method.
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return sharePointRelativeURL;
        }

        /// <summary>
        /// This method will create folder in SharePoint
        /// </summary>
        private void CreateSharePointFolder(Connector connector, string relativePath, SPService spService, Entity connectionDetails, WorkflowConfig config)
        {
            // Creates the folder path through SPService. The path is passed as both path
            // arguments. If the auth type is neither App nor Credential, nothing is called and the
            // method returns normally.
            string methodName = "CreateSharePointFolder";
            string retVal = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // The path passes through RemoveStartingSlash and then RemoveTrailingSlash before
                // SPService sees it. DoesPathExist applies only the first helper, so keep the two
                // methods in step if the path format changes.
                relativePath = Helper.Utility.RemoveStartingSlash(relativePath, config);
                relativePath = Helper.Utility.RemoveTrailingSlash(relativePath, config);
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        spService.App_CreateFolder(connector, relativePath, relativePath, connectionDetails, config);
                        break;
                    case AuthType.Credential:
                        spService.CreateFolder(connector, relativePath, relativePath, config);
                        break;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        private bool DoesPathExist(Connector connector, string relativePath, SPService spService, Entity connectionDetails, WorkflowConfig config)
        {
            // Asks SPService whether the path exists. retVal starts as true, so an auth type other
            // than App or Credential reports the path as present without asking SharePoint.
            string methodName = "DoesPathExist";
            bool retVal = true;
            try
            {

                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                // RemoveTrailingSlash is not applied here, unlike in CreateSharePointFolder.
                relativePath = Helper.Utility.RemoveStartingSlash(relativePath, config);

                // The App variant needs the connection details entity; the Credential variant
                // works from the connector alone.
                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        retVal = spService.App_DoesPathExist(relativePath, connector, connectionDetails, config);
                        break;
                    case AuthType.Credential:
                        retVal = spService.DoesPathExist(relativePath, connector, config);
                        break;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// This method will create Document Library in sharepoint
        /// </summary>
        private void CreateSharePointDocumentLibrary(Connector connector, string relativePath, SPService spService, Entity connectionDetails, WorkflowConfig config)
        {
            // Creates a document library through SPService. relativePath is passed unmodified as
            // both name arguments, and no slash helpers are applied. An auth type other than App
            // or Credential does nothing.
            string methodName = "CreateSharePointDocumentLibrary";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                switch (connector.auth_type_value)
                {
                    // The App variant takes config before connectionDetails, the reverse order of
                    // the other App calls in this class.
                    case AuthType.App:
                        spService.App_CreateDocumentLibrary(connector, relativePath, relativePath, config, connectionDetails);
                        break;
                    case AuthType.Credential:
                        spService.CreateDocumentLibrary(connector, relativePath, relativePath, config);
                        break;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This method will upload file to SharePoint Document Library
        /// </summary>
        private void UploadFileToSharePoint(Connector connector, string relativePath, string base64, string fileName, SPService spService, WorkflowConfig config, string incomingFunction, Entity connectionDetails)
        {
            // Looks up the target folder's metadata first. Only when that lookup returns a
            // non-empty UniqueId is the base64 content uploaded as fileName, with the metadata
            // object passed into the upload call.
            string methodName = "UploadFileToSharePoint";
            FolderMetadata folderDetails = new FolderMetadata();
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                config.Tracing.Trace(string.Format("{0}: incomingFunction {1}", methodName, incomingFunction));

                switch (connector.auth_type_value)
                {
                    case AuthType.App:
                        // A null FolderMetadata or a null d member would throw a
                        // NullReferenceException on the check below; the general catch converts
                        // it.
                        folderDetails = spService.App_RetrieveFolderUniqueId(relativePath, connector, connectionDetails, config);
                        //All the values are not null, so upload file/base64 string.
                        if (folderDetails.d.UniqueId != "")
                        {
                            // When UniqueId is empty, no file is uploaded and the method returns
                            // normally with no trace or exception, so the caller cannot tell that
                            // the upload was skipped.
                            spService.App_UploadFile(fileName, relativePath, base64, false, connector, folderDetails, connectionDetails, config);
                        }
                        base64 = string.Empty;
                        break;
                    case AuthType.Credential:
                        // The Credential path mirrors the App path but has no connection details
                        // entity.
                        folderDetails = spService.RetrieveFolderUniqueId(relativePath, connector, config);
                        //All the values are not null, so upload file/base64 string.
                        if (folderDetails.d.UniqueId != "")
                        {
                            spService.UploadFile(fileName, relativePath, base64, false, connector, folderDetails, config);
                        }
                        base64 = string.Empty;
                        break;
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// This method will create Document Location in CRM
        /// </summary>
        private Guid CreateDocumentLocation(string folderName, Connector connector, EntityReference regardingReference, WorkflowConfig config)
        {
            // Creates a sharepointdocumentlocation for folderName under the regarding record's
            // SharePoint location and returns its new Id. When no parent location is found,
            // nothing is created and Guid.Empty is returned, so callers must check the result.
            string methodName = "CreateDocumentLocation";
            Guid documentLocationId = Guid.Empty;
            Entity documentLocation = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                config.Tracing.Trace(string.Format("{0}: folderName {1}", methodName, folderName));
                // regardingReference is dereferenced here for tracing, so it must be non-null on
                // entry.
                config.Tracing.Trace(string.Format("{0}: regardingReference.LogicalName {1}", methodName, regardingReference.LogicalName));
                config.Tracing.Trace(string.Format("{0}: regardingReference.Id {1}", methodName, regardingReference.Id));

                // sharepoint_site_id must parse as a Guid; otherwise new Guid throws
                // FormatException, which the general catch converts. The arguments true and
                // string.Empty are passed to RetrieveSharePointLocation as given.
                EntityReference sharePointLocation = RetrieveSharePointLocation(regardingReference, true, config, string.Empty, new Guid(connector.sharepoint_site_id));

                if (sharePointLocation != null && sharePointLocation.Id != Guid.Empty)
                {
                    documentLocation = new Entity("sharepointdocumentlocation");
                    // The display name is cut to at most 158 characters, while relativeurl keeps
                    // the whole folderName. For a 200-character folderName, name holds the first
                    // 158 characters and relativeurl all 200. A shorter name is kept whole.
                    string folderNameSafe = folderName.Substring(0, Math.Min(folderName.Length, 158));
                    documentLocation.Attributes.Add("name", folderNameSafe);
                    documentLocation.Attributes.Add("relativeurl", folderName);
                    // Option value 0 matches the locationtype condition in the fetch queries of
                    // RetrieveRecordDocumentLocation and RetrieveEntityDocumentLocation.
                    documentLocation.Attributes.Add("locationtype", new OptionSetValue(0));
                    if (sharePointLocation != null && sharePointLocation.Id != Guid.Empty)
                        documentLocation.Attributes.Add("parentsiteorlocation", sharePointLocation);
                    // The regarding link is set only for a non-empty Id; otherwise the location is
                    // created without a regarding record.
                    if (regardingReference != null && regardingReference.Id != Guid.Empty)
                        documentLocation.Attributes.Add("regardingobjectid", regardingReference);

                    config.Tracing.Trace(string.Format("{0}: Before Create.", methodName));

                    // Create returns the Id of the new record, which becomes the method's result.
                    documentLocationId = config.Service.Create(documentLocation);
                    config.Tracing.Trace(string.Format("{0}: Document Library Id: {1}.", methodName, documentLocationId));
                }
                else
                {
                    config.Tracing.Trace(string.Format("{0}: sharePointLocation not found. Create sharePointLocation for Main Entities", methodName));
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return documentLocationId;
        }

        private string RetrieveFolderName(string column, EntityReference regardingRef, WorkflowConfig config, string currentEntityName, string addGuidToFolderName)
        {
            // Reads one string column from the regarding record and builds a folder name from it,
            // optionally suffixed with the record's Id. The traces label this method
            // "RetrieveName".
            string methodName = "RetrieveName";
            ColumnSet colForRetrieveFolderName = null;
            string folderName = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                // Only the requested column is fetched, so the returned entity carries at most
                // that attribute plus its Id.
                colForRetrieveFolderName = new ColumnSet(column);

                config.Tracing.Trace(string.Format("{0}: Before retrieve", methodName));

                // Retrieve throws when the record does not exist, so that case reaches the catch
                // blocks rather than returning an empty name.
                Entity regardingEntity = config.Service.Retrieve(regardingRef.LogicalName, regardingRef.Id, colForRetrieveFolderName);
                config.Tracing.Trace(string.Format("{0}: After retrieve", methodName));

                if (regardingEntity != null && regardingEntity.Id != Guid.Empty)
                {
                    // A missing attribute gives an empty base name. With a suffix, the folder name
                    // then becomes just "_" followed by the Id.
                    folderName = regardingEntity.Attributes.Contains(column) ? regardingEntity.GetAttributeValue<string>(column) : string.Empty;
                    // Only the exact lower-case string "false" suppresses the suffix; "False",
                    // null or any other value adds it. A column value "Invoices" with Id
                    // 0f8fad5b-d9cb-469f-a165-70867728950e gives
                    // "Invoices_0F8FAD5BD9CB469FA16570867728950E". With "false", a null column
                    // value yields an empty string, because Format renders null as empty.
                    folderName = addGuidToFolderName == "false" ? string.Format("{0}", folderName) : string.Format("{0}_{1}", folderName, regardingEntity.Id.ToString().Replace("-", string.Empty).ToUpper());
                    config.Tracing.Trace(string.Format("{0}: Folder Name: {1}", methodName, folderName));
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return folderName;
        }
        #endregion Http Related Methods

        #region Azure Storage Methods

        internal string AzureStorage_Hierarchy_CreateFolder(Connector connector, string uri, string storageName, string accessKey, WorkflowConfig config, CancellationToken cancellationToken)
        {
            // Sends a signed PUT to uri and returns the string "true" only for a 201 Created
            // status, and "false" for any other status. The response body is not read.
            string methodName = "AzureStorage_Hierarchy_CreateFolder : ";
            string retVal = string.Empty;
            HttpResponseMessage response = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                config.Tracing.Trace(string.Format("uri {0}", uri));

                // The version string is sent as the x-ms-version header. methodName is passed as
                // requestedFunction.
                response = AzureStorage_HttpRequest(uri, storageName, accessKey, "2018-03-28", HttpMethod.Put, config, cancellationToken, methodName);
                if (response.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    retVal = "true";
                }
                else
                {
                    retVal = "false";
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return retVal;
        }

        internal HttpResponseMessage AzureStorage_HttpRequest(string uri, string storageName,
            string accessKey, string version, HttpMethod httpMethod, WorkflowConfig config, CancellationToken cancellationToken, string requestedFunction, string sourcepath = "", byte[] content = null)
        {
            // Builds a request with the Azure Storage date and version headers plus an
            // Authorization header from GetAuthorizationHeader, sends it, and waits for the reply.
            // The returned response is not disposed here, so the caller owns it.
            string methodName = "AzureStorage_HttpRequest : ";
            HttpResponseMessage retResponse = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("{0}:uri: {1}.", methodName, uri));

                byte[] contentBytes = null;
                config.Tracing.Trace("content got1.");

                // The using block disposes the request after the send. The response is outside
                // that block and stays available to the caller.
                using (HttpRequestMessage request = new HttpRequestMessage(httpMethod, uri) { Content = (contentBytes == null) ? null : new ByteArrayContent(contentBytes) })
                {

                    // One UtcNow value feeds both the x-ms-date header, written in RFC 1123 form
                    // by the "R" format, and the signing call. The date that is signed therefore
                    // equals the date that is sent.
                    DateTime now = DateTime.UtcNow;
                    request.Headers.Add("x-ms-date", now.ToString("R", CultureInfo.InvariantCulture));
                    request.Headers.Add("x-ms-version", version);
                    // Both x-ms headers are added before GetAuthorizationHeader receives the
                    // request, so they are present on it when it is called. The two empty strings
                    // are passed through as given.
                    request.Headers.Authorization = GetAuthorizationHeader(storageName, accessKey, now, request, config, "", "");
                    config.Tracing.Trace(string.Format("{0}:header: {1}.", methodName, request.Headers.Authorization));


                    // .Result blocks the activity thread until the reply arrives. A network
                    // failure or a cancelled token surfaces as an AggregateException, and the
                    // general catch then reports the message of its inner exception.
                    var response = new HttpClient().SendAsync(request, cancellationToken).Result;
                    retResponse = response;
                    config.Tracing.Trace("content got.");
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            // HttpResponseMessage.ToString writes the status code, reason phrase and headers into
            // the trace.
            config.Tracing.Trace(string.Format("{0}:output final: {1}.", methodName, retResponse));
            return retResponse;
        }
        #endregion Azure Storage Methods

        /// <summary>
        /// This method will retrieve SharePoint Site
        /// </summary>
        private Entity RetrieveSharePointSite(WorkflowConfig config, string sharePointSiteId)
        {
            // Finds a sharepointsite record by Id with FetchXML, newest first by createdon, and
            // returns it, or null when nothing matches. Unlike most methods here, it writes no
            // entry trace.
            string methodName = "RetrieveSharePointSite";
            Entity sharePointSite = null;
            EntityCollection sharePointSiteCollection = null;
            string fetchXml = string.Empty;
            try
            {
                // SecurityElement.Escape turns XML special characters in the id into entities, so
                // the built string stays well-formed XML. The id is wrapped in braces inside the
                // attribute value.
                fetchXml = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                    "<entity name='sharepointsite'>" +
                        "<attribute name='name' />" +
                        "<attribute name='parentsite' />" +
                        "<attribute name='relativeurl' />" +
                        "<attribute name='absoluteurl' />" +
                        "<attribute name='validationstatus' />" +
                        "<attribute name='isdefault' />" +
                        "<attribute name='folderstructureentity' />" +
                        "<attribute name='createdon' />" +
                        "<order attribute='createdon' descending='true' />" +
                        "<filter type='and'>" +
                          "<condition attribute='servicetype' operator='eq' value='0' />" +
                          "<condition attribute='sharepointsiteid' operator='eq' value='{" + SecurityElement.Escape(sharePointSiteId) + "}' />" +
                        "</filter>" +
                    "</entity>" +
                "</fetch>";

                sharePointSiteCollection = config.Service.RetrieveMultiple(new FetchExpression(fetchXml));
                // A null collection or zero rows gives null. With several rows, the first one,
                // which is the most recently created, is returned.
                sharePointSite = sharePointSiteCollection != null && sharePointSiteCollection.Entities.Count > 0 ? sharePointSiteCollection.Entities[0] : null;
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return sharePointSite;
        }

        private EntityCollection RetrieveRecordDocumentLocation(string entityName, string recordId, string sharePointSiteId, out bool isRecordLocationPresent, WorkflowConfig config)
        {
            // Queries active sharepointdocumentlocation rows, newest first, and sets the out flag
            // when any come back. The collection is returned either way.
            string methodName = "RetrieveRecordDocumentLocation";
            string retFetchXmlQuery = "";
            string extraLinkEntity = "";
            string recordid_condition = "";
            EntityCollection entCollection = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                // The out flag is assigned first so it is definitely assigned on every path. Both
                // catches rethrow, so the caller never reads it after a failure.
                isRecordLocationPresent = false;

                // With a null or empty recordId, both the regarding condition and the link-entity
                // are left out. The query then returns every active location that matches the
                // remaining filter.
                if (!string.IsNullOrEmpty(recordId))
                {
                    // The link-entity has no link-type, so FetchXML treats it as an inner join. A
                    // location is returned only if its parentsiteorlocation is an active
                    // sharepointdocumentlocation, so locations whose parent is a site are
                    // excluded. Linked columns come back as AliasedValue entries prefixed
                    // "parentdocloc.".
                    extraLinkEntity = "<link-entity name='sharepointdocumentlocation' from='sharepointdocumentlocationid' to='parentsiteorlocation' alias='parentdocloc'>" + //info of parentsiteorlocation
                    "<attribute name = 'name' />" +
                    " <attribute name='regardingobjectid' />" +
                    "<attribute name='parentsiteorlocation' />" +
                    "<attribute name='relativeurl' />" +
                    "<attribute name='absoluteurl' />" +
                    "<attribute name='modifiedon' />" +
                    "<attribute name='createdon' />" +
                    "<order attribute='createdon' descending='true' />" +
                    "<attribute name='relativeurl' />" +
                    "<filter type='and'>" +
                     "<condition attribute='statecode' operator='eq' value='0' />" +
                    "</filter>" +
                    "</link-entity>";

                    // recordId is escaped and compared with regardingobjectid as given, so it must
                    // be the regarding record's Id in a form FetchXML accepts as a Guid.
                    recordid_condition = "<condition attribute='regardingobjectid' operator='eq' value='" + SecurityElement.Escape(recordId) + "' />";
                }
                retFetchXmlQuery = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                    "<entity name='sharepointdocumentlocation'>" +
                        "<attribute name='name' />" +
                        "<attribute name='regardingobjectid' />" +
                        "<attribute name='parentsiteorlocation' />" +
                        "<attribute name='relativeurl' />" +
                        "<attribute name='absoluteurl' />" +
                        "<attribute name='modifiedon' />" +
                        "<attribute name='createdon' />" +
                        "<order attribute='createdon' descending='true' />" +
                        "<filter type='and'>" +
                          "<condition attribute='locationtype' operator='eq' value='0' />" +
                          "<condition attribute='servicetype' operator='eq' value='0' />" +
                          "<condition attribute='statecode' operator='eq' value='0' />" +
                          recordid_condition +
                        "</filter>" +
                         extraLinkEntity +
                    "</entity>" +
                "</fetch>";


                entCollection = config.Service.RetrieveMultiple(new FetchExpression(retFetchXmlQuery));
                // The flag is true for one or more rows, and false for a null or empty collection.
                if (entCollection != null && entCollection.Entities.Count > 0)
                    isRecordLocationPresent = true;
                else
                    isRecordLocationPresent = false;

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return entCollection;
        }

        private EntityCollection RetrieveEntityDocumentLocation(string entityName, string recordId, string sharePointSiteId, out bool isParentLocationPresent, WorkflowConfig config)
        {
            string methodName = "RetrieveEntityDocumentLocation";
            string retFetchXmlQuery = "";
            string extraLinkEntity = "";
            string recordid_condition = "";
            EntityCollection entCollection = null;
            try
            {
                // Sets the out flag before anything can throw, for the same reason as in
                // RetrieveRecordDocumentLocation. Unlike that method, this one writes no entry
                // trace.
                isParentLocationPresent = false;

                // Looks for the entity-level location: an active row whose relativeurl equals
                // entityName and whose parent is the given site. For example, entityName "account"
                // with a site Id matches the "account" location directly under that site. A
                // location with the same name under another site or under another location is not
                // returned.
                recordid_condition = "<condition attribute='relativeurl' operator='eq' value='" + SecurityElement.Escape(entityName) + "' />";
                // sharePointSiteId is escaped and compared without braces, whereas
                // RetrieveSharePointSite wraps the same kind of Id in braces.
                recordid_condition = recordid_condition + "<condition attribute='parentsiteorlocation' operator='eq' value='" + SecurityElement.Escape(sharePointSiteId) + "' />";
                retFetchXmlQuery = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                    "<entity name='sharepointdocumentlocation'>" +
                        "<attribute name='name' />" +
                        "<attribute name='regardingobjectid' />" +
                        "<attribute name='parentsiteorlocation' />" +
                        "<attribute name='relativeurl' />" +
                        "<attribute name='absoluteurl' />" +
                        "<attribute name='modifiedon' />" +
                        "<attribute name='createdon' />" +
                        "<order attribute='createdon' descending='true' />" +
                        "<filter type='and'>" +
                          "<condition attribute='locationtype' operator='eq' value='0' />" +
                          "<condition attribute='servicetype' operator='eq' value='0' />" +
                          "<condition attribute='statecode' operator='eq' value='0' />" +
                          recordid_condition +
                        "</filter>" +
                         extraLinkEntity +
                    "</entity>" +
                "</fetch>";


                // Results come newest first by createdon, so Entities[0] is the most recently
                // created match when several exist.
                entCollection = config.Service.RetrieveMultiple(new FetchExpression(retFetchXmlQuery));
                // The flag is true for one or more rows, and false for a null or empty collection.
                // The collection is returned in both cases.
                if (entCollection != null && entCollection.Entities.Count > 0)
                    isParentLocationPresent = true;
                else
                    isParentLocationPresent = false;

            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException(((ex.InnerException != null) && (ex.InnerException.Message != null)) ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("error message- {0}", ex.Message));
                config.Tracing.Trace("Exited From : " + methodName);

                throw new InvalidPluginExecutionException((ex.InnerException != null) && (ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return entCollection;
        }
        #endregion Private Methods

    }
}
