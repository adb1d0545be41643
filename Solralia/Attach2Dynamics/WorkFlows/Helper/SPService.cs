/*
 * Wraps SharePoint REST calls that create folders and document libraries, test whether a folder
 * path exists, fetch a folder's metadata and upload base64 file content into a folder. Methods
 * without the App_ prefix sign in through a lazily built SpoAuthUtility and send a cached request
 * digest. App_ methods send the stored bearer access token plus a cached form digest from
 * /_api/contextinfo. When an App_ call's error text contains the expired-JWT message,
 * getTokenFromRefreshToken swaps in new tokens, which are usually written back with
 * Utility.UpdateConnectionDetailsRecord before the call is repeated. Uploads target the folder
 * whose FolderMetadata.d.UniqueId the RetrieveFolderUniqueId methods return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using RootObject = Solralia.Attach2Dynamics.SharePoint.BusinessEntity.RootObject;
using Microsoft.Xrm.Sdk;
using Solralia.Attach2Dynamics.WorkFlows.BusinessEntity;
using Connector = Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.Connector;
using Microsoft.Xrm;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Attach2Dynamics.WorkFlows.Helper
{
    /// <summary>
    /// One instance carries mutable credentials, tokens and cached digests. A token refresh or
    /// digest lookup inside any method therefore changes what every later call on the same instance
    /// sends. Which constructor was used decides which fields are filled, and so which family of
    /// methods (with or without App_) has what it needs.
    /// </summary>
    internal class SPService
    {
        /// <summary>
        /// User name handed to SpoAuthUtility.Create. Only the two-argument constructor sets it, so
        /// after the other constructors it stays empty.
        /// </summary>
        string _id = string.Empty;
        /// <summary>
        /// Decrypted password. Every SpoAuthUtility.Create call HTML-encodes it first.
        /// </summary>
        string _secret = string.Empty;
        /// <summary>
        /// Holds the decrypted bearer token after construction. getTokenFromRefreshToken replaces
        /// it with the token-endpoint value as received, and Utility.UpdateConnectionDetailsRecord
        /// is then given that value.
        /// </summary>
        string _accesstoken = string.Empty;
        /// <summary>
        /// Refresh token sent to the token endpoint. It is replaced alongside _accesstoken on each
        /// refresh.
        /// </summary>
        string _refreshtoken = string.Empty;
        string _siteUrl = string.Empty;
        string _crmUrl = string.Empty;
        /// <summary>
        /// Built on the first username/password call from that call's connector.absolute_url. Later
        /// calls reuse it even when they pass a connector with a different URL.
        /// </summary>
        SpoAuthUtility _spo = null;
        /// <summary>
        /// Set only while null, from _spo.GetRequestDigest. Every later username/password request
        /// on this instance then sends the same value as X-RequestDigest.
        /// </summary>
        string _digest = null;
        /// <summary>
        /// Shared decryptor for the incoming password, both tokens and connector.secret.
        /// </summary>
        Decryption decrypt = new Decryption();
        /// <summary>
        /// Form digest for bearer-token POSTs. The token constructor fills it, and the App_ methods
        /// fetch it again only when it is null.
        /// </summary>
        string _appDigest = null;
    /// <summary>
    /// The password arrives encrypted and is decrypted here. _spo is not created until the first
    /// SharePoint call.
    /// </summary>
    internal SPService(string username, string password)
        {
            _id = username;
            _secret = decrypt.decryptKey(password);
        }
        /// <summary>
        /// Leaves _id empty, so SpoAuthUtility.Create later receives an empty user name together
        /// with the decrypted secret.
        /// </summary>
        internal SPService(string password)
        {
            _secret = decrypt.decryptKey(password);
        }
        /// <summary>
        /// Construction makes a network call: GetAppDigest runs at once and may itself refresh the
        /// tokens. _crmUrl must be assigned before that call, because a refresh inside it builds
        /// the redirect URI from _crmUrl. connector must be non-null, and connectionDetails must be
        /// too if the refresh path is reached.
        /// </summary>
        internal SPService(string accesstoken, string refreshtoken, string siteUrl, string crmUrl, Connector connector, Entity connectionDetails, WorkflowConfig config)
        {
           _accesstoken =decrypt.decryptKey(accesstoken);
            _refreshtoken = decrypt.decryptKey(refreshtoken);
            _siteUrl = siteUrl;
            _crmUrl = crmUrl;
            _appDigest = GetAppDigest(_accesstoken, connector.absolute_url, connector, connectionDetails, config);
        }

        #region SharePoint Online on-premises
     /// <summary>
     /// POSTs an SP.Folder with ServerRelativeUrl = path to _api/web/folders. When that throws, and
     /// count is below 11, it splits formattedFolderPath with Utility.CreateFolderTrail and calls
     /// itself once per trail item, each time with a pre-incremented count. Example: count 1 with a
     /// three-item trail gives nested calls with counts 2, 3 and 4. Each nested call that fails
     /// starts its own trail from the item it received. Once count reaches 11, the SharePoint error
     /// body or message is thrown instead.
     /// </summary>
     internal void CreateFolder(Connector connector, string path,string formattedFolderPath, WorkflowConfig config, string uploadPath = null, int count = 1)
        {
     string functionName = "CreateFolder";
            Uri url = null;
            string requestQuery = string.Empty;
          byte[] content = null;
   Uri absoluteUrl = null;
         try
        {
                config.Tracing.Trace($"Inside {functionName}.");
                // This URL is only used to build _spo. The request address itself comes from
                // _spo.SiteUrl.
                url = new Uri(connector.absolute_url);
                if (_spo == null)
                {
                    config.Tracing.Trace($"{functionName}: _spo is null.");
                    _spo = SpoAuthUtility.Create(url, _id, WebUtility.HtmlEncode(_secret), false);
                }
                // Relative query, joined to the site URL below with a '/' separator.
                requestQuery = $"_api/web/folders";
                // Body posted to SharePoint, serialized twice: once for the trace and once for the
                // request bytes.
                CreateFolderMetadata createFolderMetadata = new CreateFolderMetadata()
                {
                    __metadata = new Metadata1()
                    {
                        type = "SP.Folder"
                    },
                    ServerRelativeUrl = path,
                };
                config.Tracing.Trace($"{functionName}: Create Folder Metadata: {createFolderMetadata.Serialize()}");

                content = Encoding.UTF8.GetBytes(createFolderMetadata.Serialize());

                // Digest is fetched lazily and then shared with DoesPathExist, UploadFile and
                // RetrieveFolderUniqueId.
                if (_digest == null)
                {
                    config.Tracing.Trace($"{functionName}: _digest is null.");
                    _digest = _spo.GetRequestDigest();
                }

                string withSlashurl = _spo.SiteUrl.OriginalString;

                withSlashurl = Utility.RemoveTrailingSlash(withSlashurl, config);
                absoluteUrl = new Uri($"{_spo.SiteUrl}/{requestQuery}");

                config.Tracing.Trace($"{functionName}: URLs: {absoluteUrl.AbsoluteUri}.");

                // The request object carries the digest header and goes to HttpHelper together
                // with _spo. The response bytes are not read.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(absoluteUrl);
                webRequest.Headers.Add("X-RequestDigest", _digest);
                byte[] result = HttpHelper.SendODataJsonRequest(absoluteUrl, "POST", content, webRequest, _spo, null, "");
            }
            catch (WebException ex)
            {
                
                    // The error body is read here so it can become the exception text once the
                    // retry limit is reached.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    string text = "";
                    using (Stream stream = response.GetResponseStream())
                    {
                        text = new StreamReader(stream).ReadToEnd();
                    }
                    // count bounds the recursion. Because each loop step uses ++count, siblings in
                    // one trail share the counter, and a long trail reaches 11 sooner.
                    if (count < 11)
                    {
                        config.Tracing.Trace($"{functionName}: Inside Catch. count {count}");
                        config.Tracing.Trace($"{functionName}: Current Count: {count}");
                        string[] folderFormattedTrail = Utility.CreateFolderTrail(formattedFolderPath, config);
                        foreach (string item in folderFormattedTrail)
                        {
                            config.Tracing.Trace($"{functionName}:PathBefore: {uploadPath}/{item}");
                            if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                            {
                                Utility.RemoveTrailingSlash(uploadPath, config);
                                Utility.RemoveStartingSlash(uploadPath, config);
                            }
                            config.Tracing.Trace($"{functionName}:PathAfter: {uploadPath}/{item}");
                            Utility.RemoveStartingSlash(item, config);
                            // Builds the nested call's path. A non-blank uploadPath of "Docs" with
                            // item "A" gives "Docs/A"; a blank uploadPath gives just "A".
                            if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                                path = $"{uploadPath}/{item}";
                            else
                                path = $"{item}";
                            Utility.RemoveTrailingSlash(path, config);
                            config.Tracing.Trace($"{functionName}:Path: {path}");
                            // The item itself becomes the nested call's formattedFolderPath.
                            // uploadPath is passed on as it came in.
                            CreateFolder(connector, path, item, config, uploadPath, ++count);
                        }
                    }
                    else
                    {
                        config.Tracing.Trace($"Exited from {functionName}.");
                        throw new InvalidPluginExecutionException(text);
                    }
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, which is what is thrown when the retry
                // limit is hit.
                string errorMsg = ex.InnerException != null && ex.InnerException.Message != null
                   ? ex.InnerException.Message
                   : ex.Message;
                config.Tracing.Trace( $"Exited from {functionName}.");
                // Same trail-and-retry scheme as the WebException branch above, for failures that
                // carry no HTTP response.
                if (count < 11)
                {
                    config.Tracing.Trace($"{functionName}: Inside Catch. count {count}");
                    config.Tracing.Trace($"{functionName}: Current Count: {count}");
                    string[] folderFormattedTrail = Utility.CreateFolderTrail(formattedFolderPath, config);
                    foreach (string item in folderFormattedTrail)
                    {
                        config.Tracing.Trace($"{functionName}:PathBefore: {uploadPath}/{item}");
                        if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                        {
                            Utility.RemoveTrailingSlash(uploadPath, config);
                            Utility.RemoveStartingSlash(uploadPath, config);
                        }
                        config.Tracing.Trace($"{functionName}:PathAfter: {uploadPath}/{item}");
                        Utility.RemoveStartingSlash(item, config);
                        if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                            path = $"{uploadPath}/{item}";
                        else
                            path = $"{item}";
                        Utility.RemoveTrailingSlash(path, config);
                        config.Tracing.Trace($"{functionName}:Path: {path}");
                        CreateFolder(connector, path, item, config, uploadPath, ++count);
                    }
                }
                else
                {
                    config.Tracing.Trace($"Exited from {functionName}.");
                    throw new InvalidPluginExecutionException(errorMsg);
                }
            }
        }
            /// <summary>
            /// POSTs an SP.List with BaseTemplate 101 to _api/web/lists, using path as both title
            /// and description. It makes a single attempt. Any failure is rethrown as
            /// InvalidPluginExecutionException carrying the inner message when there is one.
            /// formattedFolderPath, uploadPath and count play no part here.
            /// </summary>
            internal void CreateDocumentLibrary(Connector connector, string path,string formattedFolderPath, WorkflowConfig config, string uploadPath = null, int count = 1)
        {
            string functionName = "CreateDocumentLibrary";
            Uri url = null;
            string requestQuery = string.Empty;
            byte[] content = null;
            Uri absoluteUrl = null;
            try
            {
                config.Tracing.Trace($"Inside {functionName}.");
                url = new Uri(connector.absolute_url);
                if (_spo == null)
                {
                    config.Tracing.Trace($"{functionName}: _spo is null.");
                    _spo = SpoAuthUtility.Create(url, _id, WebUtility.HtmlEncode(_secret), false);
                }
                // Relative query joined below to _spo.SiteUrl with a '/' separator, the same way
                // CreateFolder builds its URL.
                requestQuery = $"_api/web/lists";
                createDocumentLibrary createDocMetadata = new createDocumentLibrary()
                {
                    __metadata = new Metadata1()
                    {
                        type = "SP.List"
                    },
                    BaseTemplate = 101,
                    Description = path,
                    Title = path,
                };
                config.Tracing.Trace($"{functionName}: Create Document Library Metadata: {createDocMetadata.Serialize()}");

                content = Encoding.UTF8.GetBytes(createDocMetadata.Serialize());

                if (_digest == null)
                {
                    config.Tracing.Trace($"{functionName}: _digest is null.");
                    _digest = _spo.GetRequestDigest();
                }

                string withSlashurl = _spo.SiteUrl.OriginalString;

                withSlashurl = Utility.RemoveTrailingSlash(withSlashurl, config);
                absoluteUrl = new Uri($"{_spo.SiteUrl}/{requestQuery}");

                config.Tracing.Trace($"{functionName}: URLs: {absoluteUrl.AbsoluteUri}.");

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(absoluteUrl);
                webRequest.Headers.Add("X-RequestDigest", _digest);
                byte[] result = HttpHelper.SendODataJsonRequest(absoluteUrl, "POST", content, webRequest, _spo, null, "");
            }

            catch (Exception ex)
            {
                config.Tracing.Trace($"Exited from {functionName}.");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null
                               ? ex.InnerException.Message
                               : ex.Message);
            }
        }
            /// <summary>
            /// Bearer-token counterpart of CreateFolder. It POSTs the same SP.Folder body to the
            /// trimmed connector URL, with the access token and _appDigest as headers. On failure
            /// it first refreshes and stores the tokens when the error mentions an expired JWT. It
            /// then applies the same count-limited trail recursion as CreateFolder, passing
            /// connectionDetails through, and throws once count reaches 11.
            /// </summary>
            internal void App_CreateFolder(Connector connector, string path,string formattedFolderPath, Entity connectionDetails, WorkflowConfig config, string uploadPath = null, int count = 1)
        {
            string functionName = "App_CreateFolder";
            string _hostName = string.Empty;
         
            try
            {
                config.Tracing.Trace($"Inside {functionName}.");
                // One trailing slash is trimmed, so that appending "/_api/web/folders" does not
                // produce a double slash.
                _hostName = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                Uri url = new Uri($"{_hostName}{"/_api/web/folders"}");
                // The token constructor normally fills _appDigest. This refetches it only when it
                // is still null.
                if (_appDigest == null)
                {
                    config.Tracing.Trace($"{functionName}: _appDigest is null.");
                    _appDigest = GetAppDigest(_accesstoken, connector.absolute_url, connector, connectionDetails, config);
                }
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_hostName + "/_api/web/folders");

                webRequest.Method = "POST";
                webRequest.Accept = "application/json;odata=verbose";
                // Both headers read the fields at call time, so a refresh made by an earlier call
                // is already in effect.
                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accesstoken);
                webRequest.Headers.Add("X-RequestDigest", _appDigest);

                config.Tracing.Trace($"{functionName}: path: {path}");
                CreateFolderMetadata createFolderMetadata = new CreateFolderMetadata()
                {
                    __metadata = new Metadata1()
                    {
                        type = "SP.Folder"
                    },
                    ServerRelativeUrl = path,
                };
                config.Tracing.Trace($"{functionName}: Create Folder Metadata: {createFolderMetadata.Serialize()}");

                byte[] content = Encoding.UTF8.GetBytes(createFolderMetadata.Serialize());
                // Content type and length are set on the request before HttpHelper sends the body
                // bytes.
                webRequest.ContentType = "application/json;odata=verbose";
                webRequest.ContentLength = content.Length;
                byte[] result = HttpHelper.SendODataJsonRequest(url, "POST", content, webRequest, null, null, "");
                var responseString = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                HttpWebResponse responseText1 = ex.Response as HttpWebResponse;
                Console.WriteLine("Error code: {0}", responseText1.StatusCode);
                using (Stream data = responseText1.GetResponseStream())
                {
                    string text = new StreamReader(data).ReadToEnd();
                    // The match is case-insensitive, because the body is lower-cased and compared
                    // with an all-lower-case phrase.
                    if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                    {
                        // Replaces _accesstoken and _refreshtoken in memory. The next line stores
                        // them on the connection-details record, so later runs start from the new
                        // pair.
                        getTokenFromRefreshToken(_refreshtoken, connector, config);
                        Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                            
                    }
                    // The trail retry runs whether or not a refresh happened, so the nested calls
                    // already use any new token.
                    if (count < 11)
                    {
                        config.Tracing.Trace($"{functionName}: Current Count: {count}");
                        string[] folderFormattedTrail = Utility.CreateFolderTrail(formattedFolderPath, config);
                        foreach (string item in folderFormattedTrail)
                        {
                            if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                            {
                                Utility.RemoveTrailingSlash(uploadPath, config);
                                Utility.RemoveStartingSlash(uploadPath, config);
                            }
                            config.Tracing.Trace($"{functionName}:PathAfter: {uploadPath}/{item}");
                            Utility.RemoveStartingSlash(item, config);
                            if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                                path = $"{uploadPath}/{item}";
                            else
                                path = $"{item}";
                            Utility.RemoveTrailingSlash(path, config);
                            config.Tracing.Trace($"{functionName}:Path: {path}");
                            // The nested call receives the item as formattedFolderPath and the
                            // shared, pre-incremented count.
                            App_CreateFolder(connector, path, item, connectionDetails, config, uploadPath, ++count);
                        }
                    }
                    else
                    {
                        throw new InvalidPluginExecutionException(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner message is preferred. It is tested for the expired-token phrase below
                // and becomes the thrown text once count reaches 11.
                var errorMessage = ex.InnerException != null && ex.InnerException.Message != null
                             ? $"{ex.InnerException.Message}"
                             : $"{ex.Message}";
                config.Tracing.Trace($"Exited from {functionName}_{errorMessage}");
                if (errorMessage.ToLower().Contains("invalid jwt token. the token is expired."))
                {
                    getTokenFromRefreshToken(_refreshtoken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                }
                // Same count-limited trail recursion as in the WebException branch.
                if (count < 11)
                {
                    config.Tracing.Trace($"{functionName}: Current Count: {count}");
                    string[] folderFormattedTrail = Utility.CreateFolderTrail(formattedFolderPath, config);
                    foreach (string item in folderFormattedTrail)
                    {
                        if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                        {
                            Utility.RemoveTrailingSlash(uploadPath, config);
                            Utility.RemoveStartingSlash(uploadPath, config);
                        }
                        config.Tracing.Trace($"{functionName}:PathAfter: {uploadPath}/{item}");
                        Utility.RemoveStartingSlash(item, config);
                        if (!string.IsNullOrEmpty(uploadPath) && !string.IsNullOrWhiteSpace(uploadPath))
                            path = $"{uploadPath}/{item}";
                        else
                            path = $"{item}";
                        Utility.RemoveTrailingSlash(path, config);
                        config.Tracing.Trace($"{functionName}:Path: {path}");
                        App_CreateFolder(connector, path, item, connectionDetails, config, uploadPath, ++count);
                    }
                }
                else
                {
                    throw new InvalidPluginExecutionException(errorMessage);
                }
            }
        }
            public string GetAppDigest(string accessToken, string sharePointSite, Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.Connector connector, Entity connectionDetails, WorkflowConfig config)
        {
            string functionName = "GetAppDigest";
            AppDigest appDigest = new AppDigest();
            string response = string.Empty;

            try
            {
                config.Tracing.Trace($"Inside {functionName}.");

                string webResourcesUrl = "/_api/contextinfo";

                byte[] content = null;
                // Both url and the request point to the same address. HttpHelper receives both.
                Uri url = new Uri($"{sharePointSite}{webResourcesUrl}");
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(sharePointSite + "/_api/contextinfo");
                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                webRequest.Accept = "application/json;odata=verbose";
                config.Tracing.Trace($"{functionName}: webRequest Created.");

                byte[] result = HttpHelper.SendODataJsonRequest(url, "POST", content, webRequest, null, null, "");
                config.Tracing.Trace($"{functionName}: SendODataJsonRequest Sent.");
                config.Tracing.Trace($"{functionName}: Result {result}");

                var responseString = Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace($"{functionName}: Response {responseString}");

                config.Tracing.Trace($"{functionName}:response {responseString.ToString()}");
                // Deserialize is an extension on string. A missing d or GetContextWebInformation
                // makes the next line throw, which lands in the general catch below.
                appDigest = responseString.Deserialize<AppDigest>();

                config.Tracing.Trace($"{functionName}: response - {responseString}.");

                // With odata=verbose the payload is wrapped in a "d" object, which is why the
                // value is read through appDigest.d.
                response = appDigest.d.GetContextWebInformation.FormDigestValue;
            }

            catch (WebException ex)
            {

                config.Tracing.Trace($"Exited from {functionName} WebException.");
                config.Tracing.Trace($"WebException {ex} ");
                config.Tracing.Trace($"WebException Message {ex.Message} ");
                config.Tracing.Trace($"WebException Response {ex.Response} ");
                // Disposes the error response after its body has been read.
                using (WebResponse dataResult = ex.Response)
                {
                    HttpWebResponse res = (HttpWebResponse)dataResult;
                    Console.WriteLine("Error code: {0}", res.StatusCode);
                    using (Stream data = dataResult.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace($"Text {text} ");
                        // On an expired token, this branch refreshes and retries, but unlike the
                        // general catch below it does not write the new tokens to the
                        // connection-details record.
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            config.Tracing.Trace($"error got ");
                            getTokenFromRefreshToken(_refreshtoken, connector, config);
                            response = GetAppDigest(_accesstoken, sharePointSite, connector, connectionDetails, config);
                        }
                        else
                        {
                            config.Tracing.Trace($"{functionName}:response {text}");
                            // This exception leaves the method directly. An exception thrown
                            // inside a catch clause is not handled by the sibling catch
                            // (Exception) below.
                            throw new Exception(text);
                        }
                    }
                }
                // Returns the digest from the recursive call when a refresh happened.
                return response;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.InnerException != null && ex.InnerException.Message != null
                             ? $"{ex.InnerException.Message}"
                             : $"{ex.Message}";
                config.Tracing.Trace($"Exited from {functionName}_{errorMessage}");
                // Both operands test the same phrase, so a single match is enough to trigger
                // refresh, store and retry.
                if (errorMessage.ToLower().Contains("invalid jwt token. the token is expired.") || errorMessage.ToLower().Contains("invalid jwt token. the token is expired."))
                {
                    getTokenFromRefreshToken(_refreshtoken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                   // The retry uses the refreshed _accesstoken field, not the accessToken argument
                   // this call started with.
                   response = GetAppDigest(_accesstoken, sharePointSite, connector, connectionDetails, config);
                    return response;
                }
                else
                {

                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null
                          ? $"{ex.InnerException.Message}"
                          : $"{ex.Message}");
                }
            }

            return response;
        }
        /// <summary>
        /// Bearer-token counterpart of CreateDocumentLibrary, posting the same SP.List body to the
        /// trimmed connector URL. On an expired token it refreshes, stores the tokens and repeats
        /// with the same arguments and an unchanged count. An error whose text contains
        /// "-2130575342, Microsoft.SharePoint.SPException" is swallowed, so the method returns
        /// normally. Any other error is thrown.
        /// </summary>
        internal void App_CreateDocumentLibrary(Connector connector, string path, string formattedFolderPath, WorkflowConfig config, Entity connectionDetails, string uploadPath = null, int count = 1)
        {
            string functionName = "App_CreateDocumentLibrary";
            string _hostName = string.Empty;

            try
            {
                config.Tracing.Trace($"Inside {functionName}.");
                _hostName = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                Uri url = new Uri($"{_hostName}{"/_api/web/lists"}");
                config.Tracing.Trace($"Url {url.AbsoluteUri}.");
                if (_appDigest == null)
                {
                    config.Tracing.Trace($"{functionName}: _appDigest is null.");
                    _appDigest = GetAppDigest(_accesstoken, connector.absolute_url, connector, connectionDetails, config);
                }
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_hostName + "/_api/web/lists");
                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accesstoken);
                webRequest.Accept = "application/json;odata=verbose";
                webRequest.Headers.Add("X-RequestDigest", _appDigest);

                createDocumentLibrary createDocMetadata = new createDocumentLibrary()
                {
                    __metadata = new Metadata1()
                    {
                        type = "SP.List"
                    },
                    BaseTemplate = 101,
                    Description = path,
                    Title = path,
                };
                config.Tracing.Trace($"{functionName}: Create Folder Metadata: {createDocMetadata.Serialize()}");

                byte[] content = Encoding.UTF8.GetBytes(createDocMetadata.Serialize());
                webRequest.ContentType = "application/json;odata=verbose";
                webRequest.ContentLength = content.Length;
                // HttpHelper is given null in place of _spo, so the bearer and digest headers set
                // above carry the authorization.
                byte[] result = HttpHelper.SendODataJsonRequest(url, "POST", content, webRequest, null, null, "");
                var responseString = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                config.Tracing.Trace($"Exited from web {functionName}.");
                using (WebResponse dataResult = ex.Response)
                {
                    HttpWebResponse res = (HttpWebResponse)dataResult;
                    Console.WriteLine("Error code: {0}", res.StatusCode);
                    using (Stream data = dataResult.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace($"error{text}.");
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            getTokenFromRefreshToken(_refreshtoken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                            // The retry passes count through unchanged, so repeated refreshes are
                            // not bounded by it.
                            App_CreateDocumentLibrary(connector, path, formattedFolderPath, config, connectionDetails, uploadPath, count);
                        }
                        else if (text.Contains("-2130575342, Microsoft.SharePoint.SPException"))
                        { }
                        else
                        {
                            throw new InvalidPluginExecutionException(text);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = ex.InnerException != null && ex.InnerException.Message != null
                             ? $"{ex.InnerException.Message}"
                             : $"{ex.Message}";
                config.Tracing.Trace($"Exited from {functionName}_{errorMessage}");
                if (errorMessage.ToLower().Contains("invalid jwt token. the token is expired.") || errorMessage.ToLower().Contains("invalid jwt token. the token is expired."))
                {
                    getTokenFromRefreshToken(_refreshtoken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                    App_CreateDocumentLibrary(connector, path, formattedFolderPath, config, connectionDetails, uploadPath, count);
                }
                else if (errorMessage.Contains("-2130575342, Microsoft.SharePoint.SPException"))
                { }
                else
                {
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null
                                 ? $"{ex.InnerException.Message}"
                                 : $"{ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Sends a GET to getFolderByServerRelativeUrl for the path and reports whether it
        /// succeeded. Any exception, HTTP or not, makes the result false; only a request that
        /// completes returns true. Single quotes are doubled to escape the OData string literal, so
        /// "Q'1" becomes "Q''1". One leading slash is removed first.
        /// </summary>
        internal bool DoesPathExist(string path, Connector connector, WorkflowConfig config)
        {
    string functionName = "DoesPathExist";
            bool exist = true;
             Uri url = null;
    string requestQuery = string.Empty;
      byte[] content = null;
            Uri absoluteUrl = null;
            try
            {
          config.Tracing.Trace($"Inside {functionName}.");
         url = new Uri(connector.absolute_url);
     if (_spo == null)
                {
      config.Tracing.Trace($"{functionName}: _spo is null.");
          _spo = SpoAuthUtility.Create(url, _id, WebUtility.HtmlEncode(_secret), false);     
            }
    path = path.Replace("'", "''");
         path = Utility.RemoveStartingSlash(path,config);
    // requestQuery starts with '/', so it is appended to _spo.SiteUrl without a separator.
    requestQuery = $"/_api/web/getFolderByServerRelativeUrl('{path}')";
    if (_digest == null)
        {
        config.Tracing.Trace($"{functionName}: _digest is null.");
         _digest = _spo.GetRequestDigest();
    }
       absoluteUrl = new Uri($"{_spo.SiteUrl}{requestQuery}");
        config.Tracing.Trace($"{functionName}: URL: {absoluteUrl.AbsoluteUri}.");
      HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(absoluteUrl);
        webRequest.Headers.Add("X-RequestDigest", _digest);
        // The response body is ignored. Only whether the call throws decides the result.
        byte[] result = HttpHelper.SendODataJsonRequest(absoluteUrl, "GET", content, webRequest, _spo, null, "");
    }
      catch (WebException ex)
        {
      config.Tracing.Trace($"Exited from {functionName}.");
       // The status description is only traced. Every HTTP failure, including one without a
       // response, leads to false.
       HttpWebResponse err = ex.Response as HttpWebResponse;
        config.Tracing.Trace(ex.InnerException != null && ex.InnerException.Message != null
         ? $"{ex.InnerException.Message}: Status Description: {err.StatusDescription}"
  : $"{ex.Message}: Status Description: {err.StatusDescription}");
  exist = false;
     }
            catch (Exception ex)
            {
     config.Tracing.Trace(ex.InnerException != null && ex.InnerException.Message != null
        ? $"{ex.InnerException.Message}"
        : $"{ex.Message}");
                exist= false;
    }
            return exist;
        }
        /// <summary>
        /// Bearer-token existence check. It sends a GET with WebRequest.GetResponse directly rather
        /// than through HttpHelper. It starts with exist = true, so a request that completes
        /// returns true. On an expired token it refreshes, stores the tokens and checks again.
        /// Other HTTP failures yield false. For non-HTTP exceptions, a message containing
        /// "-2147024894, System.IO.FileNotFoundException" is passed over and exist keeps its
        /// current value; any other message is thrown.
        /// </summary>
        internal bool App_DoesPathExist(string path, Connector connector, Entity connectionDetails, WorkflowConfig config)
        {
            string functionName = "App_DoesPathExist";
            bool exist = true;
            string _hostName = string.Empty;
            Uri url = null;
            string requestQuery = string.Empty;
            string responseString = string.Empty;
            try
            {
                config.Tracing.Trace($"Inside {functionName}.");
                url = new Uri(connector.absolute_url);
                config.Tracing.Trace($"{functionName}:path." + path);

                // Doubles quotes for the OData literal. Unlike DoesPathExist, a leading slash is
                // not removed here.
                path = path.Replace("'", "''");
                requestQuery = $"/_api/web/getFolderByServerRelativeUrl('{path}')";

                // The query is appended to connector.absolute_url as given, so that URL's trailing
                // slash decides whether "//_api" appears.
                config.Tracing.Trace($"{functionName}:odataQuery." + requestQuery); HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(connector.absolute_url + requestQuery);

                webRequest.Method = "GET";
                webRequest.Accept = "application/json;odata=verbose";

                _hostName = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accesstoken);
                // A GET without a body declares zero content length.
                webRequest.ContentLength = 0;

                using (WebResponse response = webRequest.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);

                    responseString = reader.ReadToEnd();

                    response.Close();
                    reader.Close();
                }
            }
            catch (WebException ex)
            {
                config.Tracing.Trace($"Exited from {functionName}.");
                using (WebResponse dataResult = ex.Response)
                {
                    HttpWebResponse res = (HttpWebResponse)dataResult;
                    Console.WriteLine("Error code: {0}", res.StatusCode);
                    using (Stream data = dataResult.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            getTokenFromRefreshToken(_refreshtoken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);

                            // The recursion escapes the path again, so the doubling is undone
                            // first. Without that, "Q'1" would be sent as "Q''''1" on the retry.
                            exist = App_DoesPathExist(path.Replace("''", "'"), connector, connectionDetails, config);
                            return exist;
                        }
                       
                    }
                }
                // Any HTTP failure that is not an expired token, including one whose body was read
                // above, reports the path as missing.
                exist = false;
            }
            catch (Exception ex)
            {
                var errorMessage = ex.InnerException != null && ex.InnerException.Message != null
                             ? $"{ex.InnerException.Message}"
                             : $"{ex.Message}";
                config.Tracing.Trace($"Exited from {functionName}_{errorMessage}");
                if (errorMessage.ToLower().Contains("invalid jwt token. the token is expired.") || errorMessage.ToLower().Contains("invalid jwt token. the token is expired."))
                {
                    getTokenFromRefreshToken(_refreshtoken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                    exist = App_DoesPathExist(path.Replace("''", "'"), connector, connectionDetails, config);
                    return exist;
                }
                else if (errorMessage.Contains("-2147024894, System.IO.FileNotFoundException"))
                {
                    
                }
                else
                {
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null
                                  ? $"{ex.InnerException.Message}"
                                  : $"{ex.Message}");
                }
            }
            return exist;
        }
        /// <summary>
        /// Uploads the bytes decoded from base64 to the folder named by folderMetadata.d.UniqueId,
        /// through the _spo session and the cached digest. The file name is quote-escaped, and
        /// overwrite is rendered as "true" or "false" in the URL. path is only trimmed, traced and
        /// passed along; the target folder comes from the UniqueId. If the SharePoint error code is
        /// one of the two listed values and count is 1, the file is renamed with a tick suffix and
        /// sent once more with count 2.
        /// </summary>
        internal void UploadFile(string fileName, string path, string base64, bool overwrite, Connector connector, FolderMetadata folderMetadata, WorkflowConfig config, int count = 1)
        {
            string functionName = "UploadFile";
            string requestQuery = string.Empty;
            Uri url = null;
          byte[] content = null;
      Uri absoluteUrl = null;
            string withSlashurl = string.Empty;
      try
        {
    config.Tracing.Trace($"Inside {functionName}.");
       config.Tracing.Trace($"{functionName}: FileName: {fileName}");
     config.Tracing.Trace($"{functionName}: Path: {path}");
            withSlashurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);
    withSlashurl = Utility.RemoveStartingSlash(connector.absolute_url, config);
    // This URL is only used when _spo still has to be created.
    url = new Uri(withSlashurl);
        if (_spo == null)
                {
         config.Tracing.Trace($"{functionName}: _spo is null.");
          _spo = SpoAuthUtility.Create(url, _id, WebUtility.HtmlEncode(_secret), false);
     }
    string overwriteString = overwrite ? "true" : "false";
    path = path.Replace("'", "''");
     path = Utility.RemoveStartingSlash(path, config);
     path = Utility.RemoveTrailingSlash(path, config);
      fileName = fileName.Replace("'", "''");
      // Example: fileName "a.pdf" with overwrite false gives
      // .../GetFolderById('<id>')/Files/add(url='a.pdf', overwrite=false).
      requestQuery = $"/_api/web/GetFolderById('{folderMetadata.d.UniqueId}')/Files/add(url='{fileName}', overwrite={overwriteString})";
      if (_digest == null)
   {
             config.Tracing.Trace($"{functionName}: _digest is null.");
     _digest = _spo.GetRequestDigest();
 }
     // requestQuery begins with '/', so it is joined to _spo.SiteUrl directly.
     absoluteUrl = new Uri($"{_spo.SiteUrl}{requestQuery}");
                    
       config.Tracing.Trace($"{functionName}: URL: {absoluteUrl.AbsoluteUri}.");

    // The raw file bytes form the request body. A malformed base64 string throws FormatException,
    // which the general catch below handles.
    content = Convert.FromBase64String(base64);
            config.Tracing.Trace($"{functionName}: content: {content.Length}.");
           HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(absoluteUrl);
       webRequest.Headers.Add("X-RequestDigest", _digest);
  byte[] result = HttpHelper.SendODataJsonRequest(absoluteUrl, "POST", content, webRequest, _spo, null, "");
    }
            catch (WebException ex)
            {
      config.Tracing.Trace($"Exited 1 from {functionName}.");
          HttpWebResponse response = ex.Response as HttpWebResponse;
   string text = "";
       using (Stream stream = response.GetResponseStream())
        {
       text = new StreamReader(stream).ReadToEnd();
     }
      config.Tracing.Trace($"Exited 1 from {text}.");
           // The error body is parsed as a SharePoint error object. Its error.code string decides
           // between renaming and throwing.
           RootObject rootObject = text.Deserialize<RootObject>();
                if (rootObject.error.code == "-2130575257, Microsoft.SharePoint.SPException" || rootObject.error.code == "-2147024816, Microsoft.SharePoint.SPException")
                {
                    // Only the first attempt renames. A second matching failure, with count 2, is
                    // neither retried nor thrown.
                    if (count == 1)
                    {
                        config.Tracing.Trace($"{functionName}: Error Occurred!");
                        config.Tracing.Trace($"{functionName}: {(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message)}");
                        // The last dot-separated piece is the extension, and Slice(0, Length - 1)
                        // keeps the pieces before it, which are rejoined with dots.
                        // "report.v2.pdf" becomes "report.v2_<ticks>.pdf". A name without a dot,
                        // such as "notes", becomes "_<ticks>.notes".
                        string[] Words = fileName.Split('.');

                        string dotExt = Words[Words.Length - 1];
                        Words = Words.Slice(0, Words.Length - 1);
                        string renamed = $"{string.Join(".", Words)}_{DateTime.Now.Ticks}.{dotExt}";
                        UploadFile(renamed, path, base64, overwrite, connector, folderMetadata, config, 2);
                    }
                }
                else
                {
                    throw new InvalidPluginExecutionException(text);
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace($"Exited from {functionName}.");
                string errorMsg = ex.InnerException != null && ex.InnerException.Message != null
                       ? ex.InnerException.Message
                       : ex.Message;
                // The exception message is parsed as the same error JSON, so the rename-or-throw
                // rule also applies to failures raised outside WebException.
                RootObject rootObject = errorMsg.Deserialize<RootObject>();
                config.Tracing.Trace($"error.error.code {rootObject.error.code}.");
                if (rootObject.error.code == "-2130575257, Microsoft.SharePoint.SPException" ||  rootObject.error.code == "-2147024816, Microsoft.SharePoint.SPException")
                {
                    if (count == 1)
                    {
                        config.Tracing.Trace($"{functionName}: Error Occurred!");
                        config.Tracing.Trace($"{functionName}: {(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message)}");
                        string[] Words = fileName.Split('.');

                        string dotExt = Words[Words.Length - 1];
                        Words = Words.Slice(0, Words.Length - 1);
                        string renamed = $"{string.Join(".", Words)}_{DateTime.Now.Ticks}.{dotExt}";
                        UploadFile(renamed, path, base64, overwrite, connector, folderMetadata, config, 2);
                    }
                }
                else
                {
                    throw new InvalidPluginExecutionException(errorMsg);
                }
            }
        }
        /// <summary>
        /// Sends a bearer-token GET for the folder at the server-relative path and returns the
        /// deserialized FolderMetadata, whose d.UniqueId App_UploadFile uses. On an expired token
        /// it refreshes, stores the tokens and calls itself again. An error whose code is exactly
        /// "-2130575293" is swallowed. The method then returns the empty FolderMetadata created on
        /// entry rather than null, so callers see a blank d.
        /// </summary>
        internal FolderMetadata App_RetrieveFolderUniqueId(string path, Connector connector, Entity connectionDetails, WorkflowConfig config)
        {
            string functionName = "App_RetrieveFolderUniqueId";
            string _hostName = string.Empty;
            FolderMetadata folderMetadata = null;
            string response = string.Empty;

            try
            {
                config.Tracing.Trace($"Inside {functionName}.");
          folderMetadata = new FolderMetadata();
                _hostName = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                path = path.Replace("'", "''");
                // Removes one leading slash by hand, so "/Docs/A" is requested as "Docs/A".
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1, path.Length - 1);
                }
                config.Tracing.Trace($"path {path}.");
                Uri url = new Uri($"{_hostName}{"/_api/web/getFolderByServerRelativeUrl('" + path + "')"}");

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create($"{_hostName}/_api/web/getFolderByServerRelativeUrl('{path}')");

                webRequest.Method = "GET";
                webRequest.Accept = "application/json;odata=verbose";

                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accesstoken);
                webRequest.ContentLength = 0;

                // A null body and a null _spo are passed. The bearer header set above authorizes
                // the GET.
                byte[] result = HttpHelper.SendODataJsonRequest(url, "GET", null, webRequest, null, null, "");
                response = Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace($"{functionName}:response {response.ToString()}");
                folderMetadata = response.Deserialize<FolderMetadata>();
            }
            catch (WebException ex)
            {
                using (WebResponse dataResult = ex.Response)
                {
                    HttpWebResponse res = (HttpWebResponse)dataResult;
                    Console.WriteLine("Error code: {0}", res.StatusCode);
                    using (Stream data = dataResult.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            getTokenFromRefreshToken(_refreshtoken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                            folderMetadata = App_RetrieveFolderUniqueId(path, connector, connectionDetails, config);
                            return folderMetadata;
                        }
                        config.Tracing.Trace($"{functionName}:error {text}");
                        // The error body is parsed to compare its code. An exception thrown from
                        // this catch clause propagates as it is, not through the general catch
                        // below.
                        RootObject errorObject = text.Deserialize<RootObject>();
                            // The comparison is an exact string match on the code alone, without
                            // any suffix.
                            if (errorObject.error.code != "-2130575293")
                            {
                                throw new InvalidPluginExecutionException(text);
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = ex.InnerException != null && ex.InnerException.Message != null
                             ? $"{ex.InnerException.Message}"
                             : $"{ex.Message}";
                config.Tracing.Trace($"Exited from {functionName}_{errorMessage}");
                if (errorMessage.ToLower().Contains("invalid jwt token. the token is expired.") || errorMessage.ToLower().Contains("invalid jwt token. the token is expired."))
                {
                    getTokenFromRefreshToken(_refreshtoken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                     folderMetadata = App_RetrieveFolderUniqueId(path, connector, connectionDetails, config);             
                    return folderMetadata;
                }
                else
                {
                    throw new InvalidPluginExecutionException($"{errorMessage}");
                }
            }

            return folderMetadata;

        }
        /// <summary>
        /// Username/password counterpart of App_RetrieveFolderUniqueId. It sends a GET through _spo
        /// with the cached digest and deserializes the reply into FolderMetadata. It does not
        /// refresh tokens. An HTTP error with code exactly "-2130575293" returns the blank
        /// FolderMetadata created on entry. Other HTTP errors are thrown with the response body as
        /// text, and non-HTTP errors with the inner or outer message.
        /// </summary>
        internal FolderMetadata RetrieveFolderUniqueId(string path, Connector connector, WorkflowConfig config)
        {
            string functionName = "RetrieveFolderUniqueId";
            Uri url = null;
            string requestQuery = string.Empty;
            byte[] content = null;
            Uri absoluteUrl = null;
            FolderMetadata folderMetadata = null;

            try
            {
                config.Tracing.Trace($"Inside {functionName}.");
                folderMetadata = new FolderMetadata();
                url = new Uri(connector.absolute_url);
                if (_spo == null)
                {
                    config.Tracing.Trace($"{functionName}: _spo is null.");
                    _spo = SpoAuthUtility.Create(url, _id, WebUtility.HtmlEncode(_secret), false);
                }
                path = path.Replace("'", "''");
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1, path.Length - 1);
                }
                // No leading '/' here; the separator is added when joining with the trimmed site
                // URL below.
                requestQuery = $"_api/web/getFolderByServerRelativeUrl('{path}')";
                if (_digest == null)
                {
                    config.Tracing.Trace($"{functionName}: _digest is null.");
                    _digest = _spo.GetRequestDigest();
                }
                string withSlashurl = _spo.SiteUrl.OriginalString;

                withSlashurl = Utility.RemoveTrailingSlash(withSlashurl, config);

                absoluteUrl = new Uri($"{withSlashurl}/{requestQuery}");

                config.Tracing.Trace($"{functionName}: URL: {absoluteUrl.AbsoluteUri}.");

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(absoluteUrl);
                webRequest.Headers.Add("X-RequestDigest", _digest);

                     byte[] result = HttpHelper.SendODataJsonRequest(absoluteUrl, "GET", content, webRequest, _spo, null, "");
                var responseString = Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace($"{functionName}:response {responseString}");
                folderMetadata = responseString.Deserialize<FolderMetadata>();
            }
            catch (WebException ex)
            {
                using (WebResponse dataResult = ex.Response)
                {
                    HttpWebResponse res = (HttpWebResponse)dataResult;
                    Console.WriteLine("Error code: {0}", res.StatusCode);
                    using (Stream data = dataResult.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace($"{functionName}:error {text}");
                        RootObject errorObject = text.Deserialize<RootObject>();
                        if (errorObject.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(text);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace($"Exited from {functionName}.");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null
                               ? ex.InnerException.Message
                               : ex.Message);
            }
            return folderMetadata;
        }
        /// <summary>
        /// Bearer-token counterpart of UploadFile. It POSTs the decoded bytes to
        /// GetFolderById(UniqueId)/Files/Add on the trimmed connector URL. On an expired-token HTTP
        /// error it refreshes, stores the tokens, repeats with the quote escaping on fileName
        /// undone and returns. On either of the two listed SharePoint error codes with count 1, it
        /// renames with a tick suffix and tries once more. Any other error is thrown.
        /// </summary>
        internal void App_UploadFile(string fileName, string path, string base64, bool overwrite, Connector connector, FolderMetadata folderMetadata, Entity connectionDetails, WorkflowConfig config, int count = 1)
        {
            string functionName = "App_UploadFile";
            string _hostName = string.Empty;
            try
            {
                config.Tracing.Trace($"Inside {functionName}.");
                config.Tracing.Trace($"{functionName}: FileName: {fileName}");
                config.Tracing.Trace($"{functionName}: Path: {path}");
                _hostName = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                string overwriteString = overwrite ? "true" : "false";
                path = path.Replace("'", "''");
                path = Utility.RemoveStartingSlash(path, config);
                path = Utility.RemoveTrailingSlash(path, config);
                fileName = fileName.Replace("'", "''");
                // url and the request address are built from the same parts, so a change to one
                // has to be mirrored in the other.
                Uri url = new Uri($"{_hostName}{"/_api/web/GetFolderById('" + folderMetadata.d.UniqueId + "')/Files/Add(url='" + fileName + "', overwrite=" + overwriteString + ")"}");
                if (_appDigest == null)
                {
                    config.Tracing.Trace($"{functionName}: _appDigest is null.");
                    _appDigest = GetAppDigest(_accesstoken, connector.absolute_url, connector, connectionDetails, config);
                }
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_hostName + $"/_api/web/GetFolderById('{folderMetadata.d.UniqueId}')/Files/Add(url='{fileName}', overwrite={overwriteString})");

                webRequest.Method = "POST";
                webRequest.Accept = "application/json;odata=verbose";

                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accesstoken);
                webRequest.Headers.Add("X-RequestDigest", _appDigest);

                byte[] content = Convert.FromBase64String(base64);
                webRequest.ContentType = "application/json;odata=verbose";
                webRequest.ContentLength = content.Length;

                byte[] result = HttpHelper.SendODataJsonRequest(url, "POST", content, webRequest, null, null, "");
                var responseString = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                using (WebResponse dataResult = ex.Response)
                {
                    HttpWebResponse res = (HttpWebResponse)dataResult;
                    Console.WriteLine("Error code: {0}", res.StatusCode);
                    using (Stream data = dataResult.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace($"{functionName}: text: {text}");
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            getTokenFromRefreshToken(_refreshtoken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                            // fileName is unescaped because the nested call doubles quotes again.
                            // count is kept, so a rename is still possible after the retry.
                            App_UploadFile(fileName.Replace("''", "'"), path, base64, overwrite, connector, folderMetadata, connectionDetails, config, count);
                            return;
                        }
                        config.Tracing.Trace($"{functionName}:error {text}");
                        RootObject rootObject = text.Deserialize<RootObject>();
                            // Same rename-once rule as UploadFile. A failure at count 2 with a
                            // matching code ends without an exception.
                            if (rootObject.error.code == "-2130575257, Microsoft.SharePoint.SPException" || rootObject.error.code == "-2147024816, Microsoft.SharePoint.SPException")
                            {
                                if (count == 1)
                                {
                                    string[] Words = fileName.Split('.');

                                    string dotExt = Words[Words.Length - 1];
                                    Words = Words.Slice(0, Words.Length - 1);
                                    string renamed = $"{string.Join(".", Words)}_{DateTime.Now.Ticks}.{dotExt}";
                                    App_UploadFile(renamed, path, base64, overwrite, connector, folderMetadata, connectionDetails, config, 2);
                                }
                            }
                            else
                            {
                                throw new InvalidPluginExecutionException(text);
                            }
                     
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = ex.InnerException != null && ex.InnerException.Message != null
                            ? $"{ex.InnerException.Message}"
                            : $"{ex.Message}";
                config.Tracing.Trace($"Exited from {functionName}_{errorMessage}");
                // A non-HTTP expired-token error only refreshes and stores the tokens. The upload
                // is not repeated here, and the message then goes through the same error-code
                // test.
                if (errorMessage.ToLower().Contains("invalid jwt token. the token is expired."))
                {
                    getTokenFromRefreshToken(_refreshtoken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetails.Id, _accesstoken, _refreshtoken, config);
                }
                config.Tracing.Trace($"{functionName}:error {errorMessage}");
                // The message is parsed as SharePoint error JSON. Only a matching code leads to
                // the rename path.
                RootObject rootObject = errorMessage.Deserialize<RootObject>();
                    if (rootObject.error.code == "-2130575257, Microsoft.SharePoint.SPException" || rootObject.error.code == "-2147024816, Microsoft.SharePoint.SPException")
                    {
                        if (count == 1)
                        {
                            string[] Words = fileName.Split('.');

                            string dotExt = Words[Words.Length - 1];
                            Words = Words.Slice(0, Words.Length - 1);
                            string renamed = $"{string.Join(".", Words)}_{DateTime.Now.Ticks}.{dotExt}";
                            App_UploadFile(renamed, path, base64, overwrite, connector, folderMetadata, connectionDetails, config, 2);
                        }
                    }
                    else
                    {
                        throw new InvalidPluginExecutionException(errorMessage);
                    }
            }
        }
        /// <summary>
        /// Discovers the tenant id by sending a request with an empty Bearer header and reading the
        /// WWW-Authenticate challenge from the error response. It returns the 36 characters after
        /// 'Bearer realm="', the length of a GUID in hyphenated form. For example, 'Bearer
        /// realm="xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx",client_id=...' yields that GUID text. It
        /// returns an empty string when the request succeeds or the header is too short.
        /// </summary>
        internal string GetTenantId(string sharepointSiteToPing, WorkflowConfig config)
        {
        string functionName = "GetTenantId";
            string response = string.Empty;
            try
            {
        config.Tracing.Trace($"Inside {functionName}");
              WebRequest request = WebRequest.Create(sharepointSiteToPing);
                request.Headers.Add("Authorization: Bearer ");
                using (request.GetResponse())
                {
                }
            }
          catch (WebException e)
            {
                // The WebException's response headers carry the challenge, which is why the useful
                // work happens in this catch clause.
                string bearerResponseHeader = e.Response.Headers["WWW-Authenticate"];
  const string bearer = "Bearer realm=\"";
                int bearerIndex = bearerResponseHeader.IndexOf(bearer, StringComparison.Ordinal);
         int realmIndex = bearerIndex + bearer.Length;
      // Takes the substring only when 36 characters remain after the realm prefix. Otherwise
      // response stays empty.
      if (bearerResponseHeader.Length >= realmIndex + 36)
         {
      response = bearerResponseHeader.Substring(realmIndex, 36);
        Guid realmGuid;
                   
 if (Guid.TryParse(response, out realmGuid))
             {
        }
                } 
     }
            catch (Exception ex)
            {
     // Exceptions thrown inside the WebException clause above do not reach this clause, because
     // sibling catch clauses don't handle each other's exceptions.
     config.Tracing.Trace($"Exited from {functionName}.");
    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null
    ? ex.InnerException.Message
        : ex.Message);

        }
            return response;
        }
        /// <summary>
        /// Trades the refresh token for new tokens at Hosts.Login/{tenant}/oauth2/token. The tenant
        /// comes from GetTenantId, so every refresh makes two requests. The form body carries
        /// client_id (connector.id), the refresh token, the decrypted connector.secret,
        /// grant_type=refresh_token and a redirect URI. The reply is deserialized into TokensParam,
        /// and both token fields are overwritten in memory. Storing them is left to the callers.
        /// Any failure is rethrown as InvalidPluginExecutionException.
        /// </summary>
        public void getTokenFromRefreshToken(string _refreshToken, Connector connector, WorkflowConfig config)
        {
            string functionName = "getTokenFromRefreshToken";
            try
            {
                config.Tracing.Trace($"functionName  {functionName} ");
                string clientId = connector.id;
                // The host part is whatever Utility.ReadLicenseRecord returns, and the scheme
                // comes from _crmUrl. The path to the callback page is fixed.
                string redirectURL = _crmUrl + "://" + Utility.ReadLicenseRecord(config) + "/WebResources/lorleza_/Attach2Dynamics/Callback.html";
                string secret = decrypt.decryptKey(connector.secret);
                config.Tracing.Trace($"redirectURL {redirectURL}.");
                // Each value is URL-encoded, since the body is sent as
                // application/x-www-form-urlencoded.
                string requestQuery = "client_id=" + WebUtility.UrlEncode(clientId) + "&refresh_token=" + WebUtility.UrlEncode(_refreshToken) + "&client_secret=" + WebUtility.UrlEncode(secret) + "&grant_type=refresh_token&redirect_uri=" + WebUtility.UrlEncode(redirectURL);
                byte[] content = Encoding.UTF8.GetBytes(requestQuery);
                // An empty tenant id from GetTenantId would produce Hosts.Login +
                // "//oauth2/token".
                Uri url = new Uri(Hosts.Login + "/"+GetTenantId(connector.absolute_url,config) + "/oauth2/token");

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                config.Tracing.Trace("Request for tokens ");               
                byte[] result=HttpHelper.SendODataJsonRequestForTokens(url, "POST", content, webRequest, null, null, "");
                var reader= Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace($"response1 length {reader.Length} ");

                SharePoint.Helper.TokensParam outToken = reader.Deserialize<SharePoint.Helper.TokensParam>();
                // Only these two fields change. A digest cached in _appDigest is kept as it was.
                _accesstoken = outToken.access_token;
                _refreshtoken = outToken.refresh_token;
                config.Tracing.Trace("Got Token ");

            }

            catch (Exception ex)
            {
                config.Tracing.Trace($"Exited from {functionName}.");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null
                               ? ex.InnerException.Message
                               : ex.Message);
            }
        }


        #endregion
       
    }
}
