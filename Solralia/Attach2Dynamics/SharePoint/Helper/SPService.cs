/*
 * Talks to a SharePoint site's REST API for a plugin. It lists, creates, uploads, downloads,
 * renames, deletes and searches folders and files, builds share and view links, and obtains tenant
 * ids, OAuth tokens and form digests. Most operations come in two forms. The plain methods sign in
 * through an SpoAuthUtility built lazily into _spo from the constructor's credentials and reuse
 * one request digest cached in _digest, while the App_ methods take a bearer access token and ask
 * GetAppDigest for a fresh digest on each request. Authenticate and App_Authenticate test access
 * by clearing any leftover test library, then creating and deleting one (Authenticate also does
 * this with a site group). Most methods trace to config.Tracing and the shared traceLog and
 * rethrow failures as InvalidPluginExecutionException, but many swallow a service error whose code
 * is "-2130575293" and return whatever they had built so far.
 */
#region reference...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Solralia.Attach2Dynamics.SharePoint.BusinessEntity;
using Microsoft.Xrm.Sdk;

#endregion

namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    /// <summary>
    /// Contains methods to authenticate and fetch information from and to SharePoint
    /// </summary>
    internal class SPService
    {
        #region Global Variables

        /// <summary>
        /// Login name given to SpoAuthUtility.Create whenever a plain method has to build _spo; it
        /// stays empty when the one-argument constructor is used, and the App_ methods never read
        /// it.
        /// </summary>
        private string _id = string.Empty;
        /// <summary>
        /// Holds the secret as returned by Decryption.decryptKey, not in its stored form. It is
        /// HTML-encoded each time it is handed to SpoAuthUtility.Create.
        /// </summary>
        private string _secret = string.Empty;
        private string _siteUrl = string.Empty;
        /// <summary>
        /// Signed-in helper shared by every plain (non App_) method of this instance. It is built
        /// on first use from that call's connector.absolute_url and never rebuilt, so later calls
        /// reuse its SiteUrl even when they pass a connector for another site.
        /// </summary>
        private SpoAuthUtility _spo = null;
        /// <summary>
        /// Request digest fetched once through _spo.GetRequestDigest and reused for every later
        /// plain request of this instance. RetrieveGroups is the one plain method that asks for its
        /// own digest on each call instead of reading this cache.
        /// </summary>
        private string _digest = null;

        #endregion

        #region Constructor...
        /// <summary>
        /// Keeps the login name and the decrypted secret for building _spo later; no network call
        /// is made until a plain method needs _spo.
        /// </summary>
        internal SPService(string username, string password)
        {
            Decryption decryption = new Decryption();
            _id = username;
            _secret = decryption.decryptKey(password);
        }

        /// <summary>
        /// Keeps only the decrypted secret and leaves _id empty. The App_ methods authenticate with
        /// an access token passed to them, so they need nothing more than this.
        /// </summary>
        internal SPService(string password)
        {
            Decryption decryption = new Decryption();
            _secret = decryption.decryptKey(password);
        }
        #endregion

        /// <summary>
        /// Exchanges an authorization code for tokens and then tests write access by recreating a
        /// test document library named folderPath. It returns the access token, an empty string
        /// when the code or tenant id is missing or no token came back, or the text "true" when the
        /// token service reports the code as already redeemed.
        /// </summary>
        internal string App_Authenticate(Connector connector, Config config, string folderPath, AdditionalDetail additionalDetail, string crmURL, ref TokensParam TokensParameters, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "App_Authenticate";
            string accessToken = string.Empty;
            string absoluteURL = string.Empty;
            string uploadPath = string.Empty;
            string pathSplits = string.Empty;
            string result = string.Empty;
            bool isExist;
            string code = string.Empty;
            string tenant_id = string.Empty;
            string postData = string.Empty;
            string redirectURL = string.Empty;
            string response = "";
            string refreshToken = string.Empty;
            TokensParam tokens = null;
            Encryption encryption = new Encryption();
            Decryption decryption = new Decryption();
            #endregion

            try
            {

                #region Getting details...

                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // A missing code or tenant id becomes an empty string, so the guard below skips
                // the whole exchange and the method returns an empty string without making any
                // request.
                code = (!string.IsNullOrEmpty(additionalDetail.code)) ? additionalDetail.code : string.Empty;

                tenant_id = (!string.IsNullOrEmpty(additionalDetail.tenant_id)) ? additionalDetail.tenant_id : string.Empty;

                #endregion

                #region Genrate Token
                // Both values are required: the code is what gets redeemed and the tenant id
                // selects the token endpoint inside GetTokens.
                if (!string.IsNullOrEmpty(code) &&

                    !string.IsNullOrEmpty(tenant_id))
                {
                    // The redirect URI for the authorization-code grant is rebuilt from crmURL
                    // plus the fixed callback web-resource path under lorleza_. It has to be the
                    // same redirect address used when the code was issued.
                    redirectURL = string.Concat(crmURL, "/WebResources/lorleza_/Attach2Dynamics/Callback.html");

                    absoluteURL = Utility.RemoveStartingSlash(connector.absolute_url, config, ref traceLog);

                    absoluteURL = Utility.RemoveTrailingSlash(absoluteURL, config, ref traceLog);

                    // Form body for the authorization-code grant. Each value is URL-encoded, so a
                    // secret such as "a b&c" is sent as "a+b%26c". The connector's stored secret
                    // is decrypted just for this request and is not kept.
                    postData = "client_id=" + System.Net.WebUtility.UrlEncode(connector.id) +

                               "&code=" + System.Net.WebUtility.UrlEncode(code) +

                               "&client_secret=" + System.Net.WebUtility.UrlEncode(decryption.decryptKey(connector.secret)) +

                               "&grant_type=authorization_code&redirect_uri=" + System.Net.WebUtility.UrlEncode(redirectURL);

                    // GetTokens posts this body to Hosts.Login for tenant_id and returns the
                    // parsed TokensParam. If that request fails with a WebException, GetTokens
                    // rethrows the raw error body as a plain Exception, which the general catch
                    // below examines.
                    tokens = GetTokens(connector, postData, tenant_id, config, ref traceLog);

                    // Handed back through the ref parameter before the library check runs, so the
                    // caller still receives the refresh token if a later step throws.
                    TokensParameters = tokens;

                    accessToken = (!string.IsNullOrEmpty(tokens.access_token)) ? tokens.access_token : string.Empty;

                    refreshToken = (!string.IsNullOrEmpty(tokens.refresh_token)) ? tokens.refresh_token : string.Empty;

                    config.Tracing.Trace(string.Format("accessToken {0}", string.IsNullOrEmpty(accessToken) ? "empty" : "received"));

                    // Without an access token the library check is skipped and the empty string is
                    // returned, so the caller can tell an empty token from a working one.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        #region App Only Authentication..

                        // Removes every leftover copy of the test library first. App_DoesPathExist
                        // is asked again after each delete, and the loop ends only when it reports
                        // the path as missing.
                        while (true)
                        {
                            // The empty crmUrl is passed on; it is only read if App_DoesPathExist
                            // has to refresh an expired token.
                            isExist = App_DoesPathExist(folderPath, connector, config, ref traceLog, accessToken,"");
                            if (!isExist)
                                break;
                            // Each pass deletes the folder or library at folderPath with the same
                            // access token, then the existence check runs again.
                            App_DeleteDocumentLibrary(folderPath, connector, config, ref traceLog, accessToken);
                        }

                        // Creates the test library. App_CreateDocumentLibrary deletes it right
                        // away when creation answered, so a successful check leaves the site as it
                        // was.
                        App_CreateDocumentLibrary(connector, folderPath, config, ref traceLog, accessToken);

                        #endregion
                    }
                }

                #endregion
            }

            catch (WebException ex)
            {
                // The error body attached to the WebException is read as text and parsed as
                // RootObject, whose error.message.value becomes the thrown message.
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        // Both branches below throw the service message, so this method swallows
                        // no error code. An exception thrown inside this handler also leaves the
                        // method directly and is not seen by the general catch that follows.
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                        throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Only exceptions that are not WebException reach this point, including the plain
                // Exception GetTokens raises from a failed token request. When its text contains
                // the already-redeemed phrase, the method returns "true" instead of a token.
                if (ex.ToString().Contains("Authorization code was already redeemed"))
                {
                    // "true" is the signal string for a code that was already used; callers
                    // receive it in place of a token.
                    accessToken = "true";
                }
                else
                {
                    // Any other failure is rethrown with the inner exception's message when there
                    // is one, otherwise with the exception's own message. For example, a wrapper
                    // exception around an inner "timeout" error is reported as "timeout".
                    throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
                }

            }

            return accessToken;
        }

        /// <summary>
        /// Finds the tenant id by sending an empty bearer token to the site and reading the
        /// WWW-Authenticate header of the refused reply. It also writes the client id found in that
        /// header into resource. It returns an empty string when the request does not fail or the
        /// header is too short.
        /// </summary>
        internal string GetTenantId(string sharepointSiteToPing, ref string resource, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "GetTenantId";
            string tenantId = string.Empty;
            #endregion


            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // The site URL is requested as given; the refusal of this request, not a success,
                // carries the header this method reads.
                WebRequest request = WebRequest.Create(sharepointSiteToPing);

                // An Authorization header with the word Bearer and no token makes the site refuse
                // the request with a challenge header.
                request.Headers.Add("Authorization: Bearer ");

                // A successful response carries no tenant information, so its body is ignored and
                // tenantId stays empty.
                using (var response = request.GetResponse())
                {
                    //Not Expected Therefore Not Required
                }
            }

            catch (WebException e)
            {

                // Get the WWW-Authenticate header

                string wwwAuthHeader = e.Response.Headers["WWW-Authenticate"];

                // Extract the tenant id from the header

                int startPosition = wwwAuthHeader.IndexOf("Bearer realm=\"", StringComparison.Ordinal);

                // Offset of the 36-character GUID right after the 14-character marker Bearer
                // realm=". If the marker is missing, IndexOf returns -1 and the read starts at
                // offset 13.
                int beginningOfGuid = startPosition + "Bearer realm=\"".Length;

                // The length check keeps Substring in range. A header too short to hold 36
                // characters after the offset leaves tenantId empty and no exception is raised.
                if (wwwAuthHeader.Length >= beginningOfGuid + 36)
                {
                    // A GUID in its 8-4-4-4-12 text form is exactly 36 characters, so a fixed
                    // length is enough to cut it out of
                    // realm="xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
                    tenantId = wwwAuthHeader.Substring(beginningOfGuid, 36);
                    Guid guidOutput;
                    if (Guid.TryParse(tenantId, out guidOutput))
                    {
                    }
                }

                int endOfGuuid = wwwAuthHeader.IndexOf("client_id=\"", StringComparison.Ordinal);
                // The 11-character marker client_id=" is skipped the same way to reach the
                // 36-character client id that follows it.
                int endOfGuid = endOfGuuid + "client_id=\"".Length;

                if (wwwAuthHeader.Length >= endOfGuid + 36)
                {
                    // Written through the ref parameter, so the caller's resource variable holds
                    // the client id after the call. A header too short for it leaves the caller's
                    // value unchanged.
                    resource = wwwAuthHeader.Substring(endOfGuid, 36);
                    Guid guidOutput;
                    if (Guid.TryParse(resource, out guidOutput))
                    {
                    }
                }

            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Non-web failures, such as a malformed site URL or a refusal without a
                // WWW-Authenticate header, are rethrown here with the inner message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return tenantId;
        }

        /// <summary>
        /// Gets an app-only access token through the client-credentials grant from Hosts.Acs for
        /// tenantId. It returns the token text cut out of the JSON reply by position.
        /// </summary>
        private string GetAuthorisationToken(string sharepointDomain, string tenantId, string resource, string clientId, string clientSecret, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "GetAuthorisationToken";
            string accessToken = string.Empty;
            #endregion


            try
            {

                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // Endpoint is Hosts.Acs + "/" + tenantId + "/tokens/OAuth/2", so the tenant id has
                // to be known before this call, for example from GetTenantId.
                WebRequest request = WebRequest.Create(Hosts.Acs + "/" + tenantId + "/tokens/OAuth/2");

                request.Method = "POST";

                string requestBody;

                // Both the client id and the resource carry the tenant after an @ sign. With
                // clientId C, tenant T, resource R and domain D, the body sends client_id=C@T and
                // resource=R/D@T, URL-encoded so that @ becomes %40 and / becomes %2F.
                requestBody = "grant_type=client_credentials&client_id=" + WebUtility.UrlEncode(clientId + "@" + tenantId) + "&client_secret=" + WebUtility.UrlEncode(clientSecret) + "&resource=" + WebUtility.UrlEncode(resource + "/" + sharepointDomain + "@" + tenantId);

                var postBytes = Encoding.UTF8.GetBytes(requestBody);

                // Form encoding matches the key=value&key=value body built above.
                request.ContentType = "application/x-www-form-urlencoded";

                // ContentLength is the UTF-8 byte count, not the string length, because the body
                // is written as bytes; a non-ASCII character in the secret counts as more than one
                // byte.
                request.ContentLength = postBytes.Length;

                // HttpHelper.SendHttpRequestUsingToken sends the prepared POST with these bytes
                // and returns the reply as a string.
                var jsonResult = HttpHelper.SendHttpRequestUsingToken((HttpWebRequest)request, postBytes);

                // The token is cut out by text position rather than parsed. It starts 15
                // characters after the start of the marker access_token":".
                int startPosition = jsonResult.IndexOf("access_token\":\"", StringComparison.Ordinal);

                int beginningOfToken = startPosition + "access_token\":\"".Length;

                // The slice runs to two characters before the end of the reply, which requires the
                // token to be the last property. For {"token_type":"Bearer","access_token":"abc"}
                // the slice is exactly abc.
                accessToken = jsonResult.Substring(beginningOfToken, jsonResult.Length - beginningOfToken - 2);

                // A blank token becomes an "Unauthorized access." error. Since it is thrown inside
                // the try, the general catch rethrows it with the same message.
                if (string.IsNullOrEmpty(accessToken) || string.IsNullOrWhiteSpace(accessToken))
                    throw new InvalidPluginExecutionException("Unauthorized access.");
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // Service errors other than code "-2130575293" are rethrown with the
                        // service message. That code is swallowed, and the method returns the
                        // empty token.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {

                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Other failures, including a reply without the access_token marker, are rethrown
                // with the inner message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return accessToken;
        }

        /// <summary>
        /// Checks that the connector's user can manage the site. It clears any leftover test
        /// library at folderPath, creates and deletes one, and then does the same with a test site
        /// group. It returns "true" only when both create-and-delete cycles report "true",
        /// otherwise "false".
        /// </summary>
        internal string Authenticate(Connector connector, Config config, ref StringBuilder traceLog, string folderPath)
        {

            #region Local Variables

            string functionName = "Authenticate";
            string accessToken = string.Empty;
            SPService objSp = null;
            bool isExist;
            int groupId = 0;
            string folder_create_result = string.Empty;
            string group_create_result = string.Empty;
            string result = "false";
            // Fixed title of the test group. RetrieveGroups matches any title that starts with
            // this text, so existing groups with longer titles beginning this way are also found
            // and deleted by the loop below.
            string groupName = "lorleza_DeleteSharePointGroup";

            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));

                // A separate instance is built from the connector's stored id and secret, so the
                // _spo and _digest it caches belong to it and not to this object.
                objSp = new SPService(connector.id, connector.secret);
                config.Tracing.Trace(string.Format("{0}: Auth Type Value: {1}", functionName, connector.auth_type_value));
                traceLog.AppendLine(string.Format("{0}: Auth Type Value: {1}", functionName, connector.auth_type_value));

                // Deletes the test library until DoesPathExist reports it gone. DoesPathExist
                // returns false on any failure it catches, so a failing check also ends the loop.
                while (true)
                {

                    // The three-argument DoesPathExist overload is used here; it traces only to
                    // config.Tracing, not to traceLog.
                    isExist = objSp.DoesPathExist(folderPath, connector, config);
                    config.Tracing.Trace(string.Format("{0}: is Folder Exist: {1}", functionName, isExist));
                    traceLog.AppendLine(string.Format("{0}: is Folder Exist: {1}", functionName, isExist));
                    if (!isExist)
                        break;
                    // The delete result is overwritten later by CreateDocumentLibrary, so only the
                    // final create-and-delete cycle decides the outcome.
                    folder_create_result = objSp.DeleteDocumentLibrary(connector, config, ref traceLog, folderPath);
                }

                // CreateDocumentLibrary creates the library and, when the service answers, deletes
                // it again, returning "true" for the full cycle and "false" otherwise.
                folder_create_result = objSp.CreateDocumentLibrary(connector, folderPath, config, ref traceLog);

                // The same clean-up for groups: RetrieveGroups returns the id of the first group
                // whose title starts with the name, and 0 ends the loop.
                while (true)
                {
                    // A new digest is requested inside RetrieveGroups on every pass of this loop.
                    groupId = objSp.RetrieveGroups(connector, groupName, config, ref traceLog);
                    if (groupId == 0)
                        break;
                    // Removes the group found by id; the loop then looks for the next match.
                    group_create_result = objSp.DeleteGroup(connector, groupId, config, ref traceLog);
                }
                group_create_result = objSp.CreateGroup(connector, groupName, config, ref traceLog);

                // Only two equal, non-empty results are accepted. "true" and "true" give "true",
                // "false" and "false" leave "false", and any mismatch keeps the default "false".
                if (!string.IsNullOrEmpty(folder_create_result) && !string.IsNullOrEmpty(group_create_result) && group_create_result.Equals(folder_create_result))
                {
                    result = folder_create_result;
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // The swallowed code leaves result at its current value, which is "false"
                        // unless the comparison above had already passed.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Non-web failures, including those raised by the helper calls above, are rethrown
                // with the inner message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return result;
        }

        #region Folder Operations

        /// <summary>
        /// Creates the folder at the server-relative path. When the service refuses for any reason
        /// other than access denied, it walks the parent trail of formattedFolderPath and tries to
        /// create each piece, recursing with a growing count. Once count reaches 11, further errors
        /// are dropped.
        /// </summary>
        internal void CreateFolder(Connector connector, string path, string formattedFolderPath, Config config, EntityConfiguration entityConfiguration, ref StringBuilder traceLog, string uploadPath = null, int count = 1)
        {
            #region Local Variables
            string functionName = "CreateFolder";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            Uri absoluteUri = null;
            int checkFolderExistence = 0;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                config.Tracing.Trace(string.Format("{0}: entityConfiguration.hierarchyfield: {1}", functionName, entityConfiguration.hierarchyfield));
                traceLog.AppendLine(string.Format("{0}:  entityConfiguration.hierarchyfield: {1}", functionName, entityConfiguration.hierarchyfield));
                config.Tracing.Trace(string.Format("{0}: entityConfiguration.hierarchytype: {1}", functionName, entityConfiguration.hierarchytype));
                traceLog.AppendLine(string.Format("{0}:  entityConfiguration.hierarchytype: {1}", functionName, entityConfiguration.hierarchytype));
                config.Tracing.Trace(string.Format("{0}: entityConfiguration.hierarchyRecordId: {1}", functionName, entityConfiguration.hierarchyRecordId));
                traceLog.AppendLine(string.Format("{0}:  entityConfiguration.hierarchyRecordId: {1}", functionName, entityConfiguration.hierarchyRecordId));

                // SiteUri matters only if _spo still has to be built; an existing _spo keeps the
                // site it was created for.
                SiteUri = new Uri(connector.absolute_url);

                // _spo is created only on the first plain call of this instance; every later call
                // reuses the same sign-in.
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    // The secret is HTML-encoded before it reaches SpoAuthUtility.Create, so for
                    // example a&b is passed as a&amp;b.
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                odataQuery = "_api/web/folders";

                // Body for the folders endpoint: an SP.Folder entry whose ServerRelativeUrl is
                // path, turned into JSON by the Serialize extension.
                var content = new CreateFolderMetadata()
                {
                    __metadata = new Metadata1 { type = "SP.Folder" },
                    ServerRelativeUrl = path
                };

                config.Tracing.Trace(string.Format("{0}: Create Folder Metadata: {1}", functionName, (content.Serialize<CreateFolderMetadata>())));
                traceLog.AppendLine(string.Format("{0}: Create Folder Metadata: {1}", functionName, (content.Serialize<CreateFolderMetadata>())));

                byteArray = Encoding.UTF8.GetBytes(content.Serialize<CreateFolderMetadata>());
                // The digest is fetched only once per instance and then sent with every plain
                // write.
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;

                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The target is _spo.SiteUrl followed by "/" and "_api/web/folders".
                absoluteUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URLs: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                // The form digest travels on the request object. HttpHelper.SendODataJsonRequest
                // receives the target address, the verb, the JSON bytes, this request and _spo.
                request.Headers.Add("X-RequestDigest", _digest);
                // The reply bytes are not examined; success means only that no exception was
                // raised.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
            }
            catch (WebException ex)
            {

                var httpResponse = ex.Response as HttpWebResponse;

                using (WebResponse resp = ex.Response)
                {
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();
                        config.Tracing.Trace(string.Format("{0}.", erroreturn.error.code));
                        traceLog.AppendLine(string.Format("{0}.", erroreturn.error.code));
                        // An error whose code text is exactly "-2147024891,
                        // System.UnauthorizedAccessException" stops the retries and is rethrown
                        // with the service message. Thrown from this handler, it leaves the method
                        // without passing through the general catch.
                        if (erroreturn.error.code == "-2147024891, System.UnauthorizedAccessException")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }

                        // Any other service error triggers the parent walk while count is below
                        // 11. From 11 on, the error is dropped and the method returns normally, as
                        // if the folder had been created.
                        if (count < 11)
                        {
                            config.Tracing.Trace(string.Format("{0}: ex.Message: {1}", functionName, ex.Message));
                            traceLog.AppendLine(string.Format("{0}: ex.Message: {1}", functionName, ex.Message));
                            config.Tracing.Trace(string.Format("{0}: httpResponse.StatusDescription: {1}", functionName, httpResponse.StatusDescription));
                            traceLog.AppendLine(string.Format("{0}: httpResponse.StatusDescription: {1}", functionName, httpResponse.StatusDescription));
                            config.Tracing.Trace(string.Format("{0}: Current Count: {1}", functionName, count));
                            traceLog.AppendLine(string.Format("{0}: Current Count: {1}", functionName, count));
                            // Utility.CreateFolderTrail supplies the path pieces to try, and they
                            // are tried in the order it returns them.
                            var parentDirectories = Utility.CreateFolderTrail(formattedFolderPath, config, ref traceLog);

                            foreach (var item in parentDirectories)
                            {
                                Utility.RemoveTrailingSlash(uploadPath, config, ref traceLog);
                                Utility.RemoveStartingSlash(uploadPath, config, ref traceLog);
                                Utility.RemoveStartingSlash(item, config, ref traceLog);
                                // Each attempt targets uploadPath + "/" + item. For example,
                                // uploadPath Lib and item A/B give Lib/A/B.
                                path = string.Format("{0}/{1}", uploadPath, item);
                                Utility.RemoveTrailingSlash(path, config, ref traceLog);
                                config.Tracing.Trace(string.Format("{0}:Path: {1}", functionName, path));
                                // count is incremented in this frame before each call. With count
                                // 1 and a trail of three items, the calls run with 2, 3 and 4, and
                                // each of those may recurse again while its own count stays below
                                // 11.
                                CreateFolder(connector, path, item, config, entityConfiguration, ref traceLog, uploadPath, count: ++count);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", ex.Message));
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Non-web failures, such as a malformed connector URL, are rethrown with the inner
                // message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Sends the same folder-create request as CreateFolder through _spo and the cached digest;
        /// it takes no entityConfiguration.
        /// </summary>
        internal void ReCreateFolder(Connector connector, string path, string formattedFolderPath, Config config, ref StringBuilder traceLog, string uploadPath = null, int count = 1)
        {
            #region Local Variables
            string functionName = "ReCreateFolder";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            Uri absoluteUri = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                odataQuery = "_api/web/folders";

                var content = new CreateFolderMetadata()
                {
                    __metadata = new Metadata1 { type = "SP.Folder" },
                    ServerRelativeUrl = path
                };

                config.Tracing.Trace(string.Format("{0}: Create Folder Metadata: {1}", functionName, (content.Serialize<CreateFolderMetadata>())));
                traceLog.AppendLine(string.Format("{0}: Create Folder Metadata: {1}", functionName, (content.Serialize<CreateFolderMetadata>())));
                byteArray = Encoding.UTF8.GetBytes(content.Serialize<CreateFolderMetadata>());

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }
                string url = _spo.SiteUrl.OriginalString;

                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                absoluteUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URLs: {1}.", functionName, absoluteUri.AbsoluteUri));
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);
                // As in CreateFolder, the reply is not examined; reaching the next line means the
                // service accepted the request.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
            }
            catch (WebException ex)
            {

                var httpResponse = ex.Response as HttpWebResponse;
                if (count < 11)
                {
                    config.Tracing.Trace(string.Format("{0}: Current Count: {1}", functionName, count));
                    traceLog.AppendLine(string.Format("{0}: Current Count: {1}", functionName, count));
                    var parentDirectories = Utility.CreateFolderTrail(formattedFolderPath, config, ref traceLog);
                    foreach (var item in parentDirectories)
                    {
                        Utility.RemoveTrailingSlash(uploadPath, config, ref traceLog);
                        Utility.RemoveStartingSlash(uploadPath, config, ref traceLog);
                        Utility.RemoveStartingSlash(item, config, ref traceLog);
                        path = string.Format("{0}/{1}", uploadPath, item);
                        Utility.RemoveTrailingSlash(path, config, ref traceLog);
                        config.Tracing.Trace(string.Format("{0}:Path: {1}", functionName, path));
                    }
                }
                else
                {
                    // From count 11 on, the error body is read and its message is thrown as
                    // InvalidPluginExecutionException.
                    using (WebResponse resp = ex.Response)
                    {
                        Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                        using (Stream data = resp.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();

                            RootObject erroreturn = text.Deserialize<RootObject>();

                            if (erroreturn.error.code != "-2130575293")
                            {
                                throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                            }
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                traceLog.AppendLine("I am the normal error: " + count);
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Bearer-token version of CreateFolder. It posts an SP.Folder entry to the site's folders
        /// endpoint after fetching a fresh form digest, and on refusal walks the parent trail under
        /// the same count limit.
        /// </summary>
        internal void App_CreateFolder(Connector connector, string path, string formattedFolderPath, Config config, EntityConfiguration entityConfiguration, ref StringBuilder traceLog, string accessToken, string uploadPath = null, int count = 1)
        {
            #region Local Variables
            string functionName = "App_CreateFolder";
            string absoluteURL = string.Empty;
            Decryption decryption = new Decryption();
            #endregion


            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));

                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // requestURI and the request below point at the same address; the Uri is what
                // SendODataJsonRequestNew receives alongside the request.
                Uri requestURI = new Uri(absoluteURL + "/_api/web/folders");

                config.Tracing.Trace(string.Format("{0}: path: {1}", functionName, path));
                traceLog.AppendLine(string.Format("{0}: path: {1}", functionName, path));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteURL + "/_api/web/folders");

                // Verbose OData JSON is requested and sent, matching the __metadata wrapper in the
                // body.
                request.Accept = "application/json;odata=verbose";

                // The access token is sent as is on every request; this method does not renew it.
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // GetAppDigest makes its own POST to /_api/contextinfo on every call, so each App_
                // write costs two HTTP round trips.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                var content = new CreateFolderMetadata()
                {
                    __metadata = new Metadata1 { type = "SP.Folder" },
                    ServerRelativeUrl = path
                };

                config.Tracing.Trace(string.Format("{0}: Create Folder Metadata: {1}", functionName, (content.Serialize<CreateFolderMetadata>())));

                byte[] byteArray = Encoding.UTF8.GetBytes(content.Serialize<CreateFolderMetadata>());

                // ContentType and ContentLength are set by hand because this request is not
                // prepared by _spo.
                request.ContentType = "application/json;odata=verbose";

                request.ContentLength = byteArray.Length;

                // The reply is decoded but not examined; success is judged only by the absence of
                // an exception.
                var result = HttpHelper.SendODataJsonRequestNew(requestURI, "POST", byteArray, request, null, config, null, "");

                string jsonResponse = System.Text.Encoding.UTF8.GetString(result, 0, result.Length);

            }

            catch (WebException ex)
            {

                config.Tracing.Trace(string.Format("Exited from {0}. WebException:- {1}", functionName, ex.Message));
                traceLog.AppendLine(string.Format("Exited from {0}. WebException:- {1}", functionName, ex.Message));
                var httpResponse = ex.Response as HttpWebResponse;


                using (WebResponse resp = ex.Response)
                {
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();
                        config.Tracing.Trace(string.Format("Exited from {0}. WebException:- {1}", functionName, erroreturn.error.message.value));

                        // An access-denied code stops the retries and is rethrown. Other errors
                        // walk the parent trail while count is below 11 and are dropped after
                        // that.
                        if (erroreturn.error.code == "-2147024891, System.UnauthorizedAccessException")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }

                        // With count 11 or more, the method returns normally even though the
                        // folder was not created.
                        if (count < 11)
                        {
                            config.Tracing.Trace(string.Format("{0}: Current Count: {1}", functionName, count));
                            traceLog.AppendLine(string.Format("{0}: Current Count: {1}", functionName, count));
                            var parentDirectories = Utility.CreateFolderTrail(formattedFolderPath, config, ref traceLog);
                            foreach (var item in parentDirectories)
                            {
                                Utility.RemoveTrailingSlash(uploadPath, config, ref traceLog);
                                Utility.RemoveStartingSlash(uploadPath, config, ref traceLog);
                                Utility.RemoveStartingSlash(item, config, ref traceLog);
                                path = string.Format("{0}/{1}", uploadPath, item);
                                Utility.RemoveTrailingSlash(path, config, ref traceLog);
                                config.Tracing.Trace(string.Format("{0}:Path: {1}", functionName, path));
                                // The recursion reuses the same access token and uploadPath; only
                                // the path, the trail source and count change.
                                App_CreateFolder(connector, path, item, config, entityConfiguration, ref traceLog, accessToken, uploadPath, count: ++count);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}. Exception:- {1}", functionName, ex.Message));
                traceLog.AppendLine(string.Format("Exited from {0}. Exception:- {1}", functionName, ex.Message));
                // Non-web failures are rethrown with the inner message preferred; the trace line
                // carries the message as well.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }


        #endregion

        #region File Operations

        /// <summary>
        /// Lists one folder's subfolders and files through getFolderByServerRelativeUrl with Files
        /// and Folders expanded, then turns the reply into grid rows through
        /// GenerateGridDefinition.
        /// </summary>
        internal List<GridDefinition> GetFiles(Connector connector, string path, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "GetFiles";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            Uri absoluteUri = null;
            List<GridDefinition> gridDefinition = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));

                // Starts as an empty list, so a swallowed service error still returns a list and
                // not null.
                gridDefinition = new List<GridDefinition>();

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // Single quotes are doubled because the path sits inside a quoted OData string
                // literal: Lib/O'Brien becomes Lib/O''Brien.
                path = path.Replace("'", "''");
                path = Utility.RemoveStartingSlash(path, config, ref traceLog);
                path = Utility.RemoveTrailingSlash(path, config, ref traceLog);
                // $expand=Files,Folders makes one request return both collections, which
                // GenerateGridDefinition needs.
                odataQuery = string.Format("_api/web/getFolderByServerRelativeUrl('{0}')?$expand=Files,Folders", path);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                // Uses the shared digest, fetching it only if no earlier plain call has done so.
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }
                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);

                // A GET with no body (byteArray is null). The digest header is sent even though
                // the request only reads.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);
                string jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                gridDefinition = GenerateGridDefinition(jsonResponse, config, ref traceLog);

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // When the swallowed code comes back, the empty list created at the start
                        // is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Non-web failures, including a reply GenerateGridDefinition cannot map, are
                // rethrown with the inner message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return gridDefinition;
        }

        /// <summary>
        /// Same listing as GetFiles, authorised with a bearer token and sent through
        /// HttpHelper.SendHttpRequestUsingToken, which returns the reply as a string.
        /// </summary>
        internal List<GridDefinition> App_GetFiles(Connector connector, string path, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_GetFiles";
            string absoluteURL = string.Empty;

            List<GridDefinition> gridDefinition = null;
            string jsonResponse = string.Empty;
            Decryption decryption = new Decryption();
            #endregion

            try
            {

                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                gridDefinition = new List<GridDefinition>();

                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                path = path.Replace("'", "''");
                path = Utility.RemoveStartingSlash(path, config, ref traceLog);
                path = Utility.RemoveTrailingSlash(path, config, ref traceLog);
                // The folder URL is built from the trimmed connector.absolute_url on each call, so
                // each call can address a different connector.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(string.Format("{0}/_api/web/getFolderByServerRelativeUrl('{1}')?$expand=Files,Folders", absoluteURL, path));

                request.Method = "GET";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                // An explicit zero length marks the GET as bodyless; null is passed as the body
                // below.
                request.ContentLength = 0;
                // The digest header was already set above, so this call makes two round trips in
                // total.
                jsonResponse = HttpHelper.SendHttpRequestUsingToken(request, null);

                gridDefinition = GenerateGridDefinition(jsonResponse, config, ref traceLog);

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // When the swallowed code comes back, the empty list created at the start
                        // is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return gridDefinition;
        }

        /// <summary>
        /// Maps the verbose OData folder reply, content.d.Folders.results and
        /// content.d.Files.results, onto GridDefinition rows with isChecked false.
        /// </summary>
        private List<GridDefinition> GenerateGridDefinition(string response, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "GenerateGridDefinition";

            Content content = null;
            List<GridDefinition> gridDefinition = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));

                #region Initializing Objects

                content = new Content();
                gridDefinition = new List<GridDefinition>();

                #endregion

                // Deserialize replaces the Content created above. A reply missing d, Folders or
                // Files makes the loops below throw, and the general catch rethrows that.
                content = response.Deserialize<Content>();

                // Folders come first and files second, each group sorted by Name. For example,
                // folders B and A and file a.txt come out as A, B, a.txt.
                foreach (var folder in content.d.Folders.results.OrderBy(x => x.Name))
                {
                    var grd = new GridDefinition();
                    grd.fileName = folder.Name;
                    grd.fileType = "folder";
                    grd.isChecked = false;
                    grd.path_display = folder.ServerRelativeUrl;
                    // Folders have no size, so an empty string is stored; the last-modified time
                    // is copied as the service sends it.
                    grd.size = string.Empty;
                    grd.modified_on = folder.TimeLastModified;
                    gridDefinition.Add(grd);
                }

                // Files follow all folders and get fileType "file", so callers can tell the two
                // apart without looking at the path.
                foreach (var file in content.d.Files.results.OrderBy(x => x.Name))
                {
                    var grd = new GridDefinition();
                    grd.fileName = file.Name;
                    grd.fileType = "file";
                    grd.isChecked = false;
                    grd.path_display = file.ServerRelativeUrl;
                    // The file size is taken from the Length property as the service sends it; no
                    // unit conversion is done.
                    grd.size = file.Length;
                    grd.modified_on = file.TimeLastModified;
                    gridDefinition.Add(grd);
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            // Returns the folders-then-files list; an empty folder gives an empty list.
            return gridDefinition;
        }
        /// <summary>
        /// Reports whether a server-relative folder exists by requesting it through _spo: true when
        /// the GET succeeds and false when it raises. Unlike most methods here, it does not rethrow
        /// the failures it catches.
        /// </summary>
        internal bool DoesPathExist(string path, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "DoesPathExist";
            // Starts as true and is set to false only in the catch blocks; a GET that completes
            // leaves it true.
            bool exists = true;
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            Uri absoluteUri = null;
            #endregion

            try
            {

                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // Quotes are doubled for the OData literal, so Lib/Bob's becomes Lib/Bob''s.
                path = path.Replace("'", "''");
                odataQuery = string.Format("/_api/web/getFolderByServerRelativeUrl('{0}')", path);

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                // The query already starts with "/", so it is appended to _spo.SiteUrl with no
                // separator.
                absoluteUri = new Uri(string.Format("{0}{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);
                // The reply is not read; reaching the end of the try is what makes the answer
                // true.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);
            }
            catch (WebException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                var httpResponse = ex.Response as HttpWebResponse;
                config.Tracing.Trace((ex.InnerException != null && ex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, httpResponse.StatusDescription) : string.Format("{0}: Status Description: {1}", ex.Message, httpResponse.StatusDescription));
                traceLog.AppendLine((ex.InnerException != null && ex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, httpResponse.StatusDescription) : string.Format("{0}: Status Description: {1}", ex.Message, httpResponse.StatusDescription));
                // A web failure is traced with its status description, so the log shows why, and
                // then reported as false.
                exists = false;
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Non-web failures, such as building _spo or fetching the digest, are also
                // reported as false rather than thrown.
                exists = false;
            }

            return exists;
        }

        /// <summary>
        /// Bearer-token existence check for a folder that also handles an expired token. When the
        /// error text says the JWT has expired, it gets new tokens from the connector's refresh
        /// token and repeats the check with the new access token.
        /// </summary>
        internal bool App_DoesPathExist(string path, Connector connector, Config config, ref StringBuilder traceLog, string accessToken,string crmUrl)
        {
            #region Local Variables
            string functionName = "App_DoesPathExist";
            // Starts as true. An error whose body matches neither the expiry phrase nor a
            // not-found marker leaves the answer true.
            bool exists = true;
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            string response = null;
            Uri absoluteUri = null;
            string absoluteURL = string.Empty;
            Decryption decryption = new Decryption();
            #endregion

            try
            {

                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                SiteUri = new Uri(connector.absolute_url);

                config.Tracing.Trace(string.Format("{0}: path - {1}", functionName, path));
                traceLog.AppendLine(string.Format("{0}: path - {1}", functionName, path));

                // Quotes are doubled for the OData literal before the query is built.
                path = path.Replace("'", "''");

                odataQuery = string.Format("/_api/web/getFolderByServerRelativeUrl('{0}')", path);

                config.Tracing.Trace(string.Format("{0}: odataQuery - {1}", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: odataQuery - {1}", functionName, odataQuery));

                // The URL is connector.absolute_url followed directly by the query, which starts
                // with "/".
                var request = (HttpWebRequest)WebRequest.Create(connector.absolute_url + odataQuery);
                request.Method = "GET";
                request.Accept = "application/json;odata=verbose";
                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);
                // The caller's access token is used as given; renewal happens only in the catch
                // blocks below.
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
               
                request.ContentLength = 0;
                

                // Any successful reply means the folder exists; the body is read only to complete
                // the response.
                using (WebResponse resp = (WebResponse)request.GetResponse())
                {
                    Stream stream = resp.GetResponseStream();

                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    response = reader.ReadToEnd();

                    resp.Close();
                    reader.Close();
                }

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        config.Tracing.Trace(string.Format("Inside {0}.{1}", functionName, text));

                        // The match ignores case because the body is lowercased before it is
                        // compared with the lowercase phrase.
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            // The stored refresh token is decrypted first and exchanged in
                            // getTokenFromRefreshToken, where crmUrl supplies the redirect scheme.
                            TokensParam tokens = getTokenFromRefreshToken(decryption.decryptKey(connector.refresh_token), connector, config, crmUrl);

                            // The renewed access token is used only for this repeated check. It is
                            // not returned and not stored, so the caller keeps its old token.
                            exists = App_DoesPathExist(path, connector, config, ref traceLog, tokens.access_token, crmUrl);
                        }

                        // This check runs after the retry, so a body containing "unknown" or the
                        // file-not-found code text sets false even if the repeated check returned
                        // true.
                        if (text.ToLower().Contains("unknown") || (text.Contains("-2147024894, System.IO.FileNotFoundException")))
                        {
                            exists = false;
                        }

                    }
                }
            }

            catch (Exception ex)
            {
                // Non-web failures are judged by message: the inner exception's message is used
                // when present, otherwise the exception's own.
                string err = (ex.InnerException != null && ex.InnerException.Message != null) ? string.Format("{0}", ex.InnerException.Message) : string.Format("{0}", ex.Message);

                config.Tracing.Trace(string.Format("Exited from {0}_{1}", functionName, err));

                // An expired-token message leads to the same refresh and repeated check as in the
                // web handler.
                if (err.ToLower().Contains("invalid jwt token. the token is expired."))
                {
                    TokensParam tokens = getTokenFromRefreshToken(decryption.decryptKey(connector.refresh_token), connector, config, crmUrl);

                    exists = App_DoesPathExist(path, connector, config, ref traceLog, tokens.access_token, crmUrl);
                }
                else
                {
                    // Any other non-web failure means false; nothing is rethrown from this method.
                    exists = false;
                }

                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
            }

            return exists;
        }

        /// <summary>
        /// Same header probe as the four-argument GetTenantId, returning only the tenant id and
        /// tracing only to config.Tracing. getTokenFromRefreshToken uses it to build the token URL.
        /// </summary>
        internal string GetTenantId(string sharepointSiteToPing, Config config)
        {
            #region Local Variables
            string functionName = "GetTenantId";
            string tenantId = string.Empty;
            #endregion


            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));

                WebRequest request = WebRequest.Create(sharepointSiteToPing);

                // The empty bearer header makes the site refuse the request and send the
                // WWW-Authenticate challenge read below.
                request.Headers.Add("Authorization: Bearer ");

                using (var response = request.GetResponse())
                {
                    //Not Expected Therefore Not Required
                }
            }

            catch (WebException e)
            {

                // Get the WWW-Authenticate header

                string wwwAuthHeader = e.Response.Headers["WWW-Authenticate"];

                // Extract the tenant id from the header

                int startPosition = wwwAuthHeader.IndexOf("Bearer realm=\"", StringComparison.Ordinal);

                int beginningOfGuid = startPosition + "Bearer realm=\"".Length;

                // The same 36-character read after the Bearer realm=" marker; a header too short
                // for it leaves the result empty.
                if (wwwAuthHeader.Length >= beginningOfGuid + 36)
                {
                    tenantId = wwwAuthHeader.Substring(beginningOfGuid, 36);
                    Guid guidOutput;
                    if (Guid.TryParse(tenantId, out guidOutput))
                    {
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                // Non-web failures are rethrown with the inner message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return tenantId;
        }

        /// <summary>
        /// Trades a refresh token, already decrypted by the caller, for a new TokensParam from
        /// Hosts.Login for the site's tenant, using the refresh_token grant.
        /// </summary>
        public TokensParam getTokenFromRefreshToken(string _refreshToken, Connector connector, Config config,string crmUrl)
        {
            string functionName = "getTokenFromRefreshToken";
            Decryption decryption = new Decryption();
            TokensParam tokens = new TokensParam();
            try
            {
                config.Tracing.Trace(string.Format("functionName  {0} ", functionName));

                string clientId = connector.id;

                string crmUrl_temp = crmUrl.Split('?')[0].Split(':')[0];

                // The redirect host comes from Utility.ReadLicenseRecord, not from crmUrl; only
                // the scheme is reused. The path is the same callback page App_Authenticate uses.
                string redirectURL = crmUrl_temp + "://" + Utility.ReadLicenseRecord(config) + "/WebResources/lorleza_/Attach2Dynamics/Callback.html";

                // The client secret is decrypted just for this request body.
                string clientSecret = decryption.decryptKey(connector.secret);

                config.Tracing.Trace(string.Format("redirectURL {0}.", redirectURL));

                // Form body for the refresh_token grant; each value is URL-encoded in the same way
                // as in App_Authenticate.
                string requestBody = "client_id=" + WebUtility.UrlEncode(clientId) +
                                     "&refresh_token=" + WebUtility.UrlEncode(_refreshToken) +
                                                         "&client_secret=" + WebUtility.UrlEncode(clientSecret) +
                                                         "&grant_type=refresh_token&redirect_uri=" + WebUtility.UrlEncode(redirectURL);

                var postBytes = Encoding.UTF8.GetBytes(requestBody);

                // The tenant id is looked up on every call by probing connector.absolute_url, so
                // each refresh costs two requests: the probe and the token call.
                Uri callURI = new Uri(Hosts.Login + "/" + GetTenantId(connector.absolute_url, config) + "/oauth2/token");

                HttpWebRequest request2Login = (HttpWebRequest)HttpWebRequest.Create(callURI);

                request2Login.ContentType = "application/x-www-form-urlencoded";

                config.Tracing.Trace("Request for tokens ");

                // HttpHelper.SendODataJsonRequestForTokens posts the form bytes and returns the
                // reply body as bytes.
                byte[] response = HttpHelper.SendODataJsonRequestForTokens(callURI, "POST", postBytes, request2Login, null, config);

                string jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                config.Tracing.Trace(string.Format("response1 {0} ", jsonResponse.Length));

                // Returns the newly issued tokens. Nothing here writes them back to the connector,
                // so the stored refresh token stays as it was.
                tokens = jsonResponse.Deserialize<TokensParam>();
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return tokens;
        }

        /// <summary>
        /// Adds a file to the folder whose UniqueId is in folderMetadata. The base64 content is
        /// sent as raw bytes. A first failure of any kind retries once under a timestamped name,
        /// and a second failure is judged by its service error code.
        /// </summary>
        internal void UploadFile(string fileName, string path, string base64, bool overwrite, Connector connector, FolderMetadata folderMetadata, Config config, ref StringBuilder traceLog, int count = 1)
        {
            #region Local Variables
            string functionName = "UploadFile";
            string absoluteURL = string.Empty;
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            Uri absoluteUri = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));

                config.Tracing.Trace(string.Format("{0}: FileName: {1}", functionName, fileName));
                traceLog.AppendLine(string.Format("{0}: FileName: {1}", functionName, fileName));
                config.Tracing.Trace(string.Format("{0}: Path: {1}", functionName, path));
                traceLog.AppendLine(string.Format("{0}: Path: {1}", functionName, path));

                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);
                absoluteURL = Utility.RemoveStartingSlash(connector.absolute_url, config, ref traceLog);

                SiteUri = new Uri(absoluteURL);

                // _spo is built here only if no earlier plain call built it; the site it points at
                // then comes from this connector.
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // overwrite is written as the literal true or false inside the Files/add call.
                string overwriteString = (overwrite) ? "true" : "false";

                // Single quotes in the name are doubled because the name goes inside url='...'.
                fileName = fileName.Replace("'", "''");

                // Files/add addresses the folder by its GUID through GetFolderById, so the folder
                // path is not part of the URL; path is only traced and passed on to retries.
                odataQuery = string.Format("/_api/web/GetFolderById('{0}')/Files/add(url='{1}', overwrite={2})", folderMetadata.d.UniqueId, fileName, overwriteString);

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                // The query starts with "/", so it is appended to _spo.SiteUrl with no separator.
                absoluteUri = new Uri(string.Format("{0}{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                // Convert.FromBase64String throws FormatException on malformed input, and the
                // general catch rethrows that as InvalidPluginExecutionException.
                byte[] byteArray = Convert.FromBase64String(base64);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);

                // The decoded file bytes are the request body, sent with the shared digest.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
            }

            catch (WebException ex)
            {
                // The first failure, whatever its cause, leads to one retry under a new name with
                // count 2; only the second attempt's error is inspected.
                if (count == 1)
                {
                    config.Tracing.Trace(string.Format("{0}: Error Occurred!", functionName));
                    traceLog.AppendLine(string.Format("{0}: Error Occurred!", functionName));

                    config.Tracing.Trace(string.Format("{0}: {1}", functionName, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message));
                    traceLog.AppendLine(string.Format("{0}: {1}", functionName, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message));

                    // The name is split at every dot, and the last part is kept as the extension.
                    var initialString = fileName.Split('.');

                    var extension = initialString[initialString.Length - 1];

                    initialString = initialString.Slice(0, initialString.Length - 1);

                    // DateTime.Now.Ticks is inserted before the extension, so report.v2.pdf turns
                    // into a name ending in _<ticks>.pdf, which is unlikely to clash with an
                    // existing file.
                    var modifiedFileName = string.Format("{0}_{1}.{2}", string.Join(".", initialString), DateTime.Now.Ticks, extension);

                    // The retry passes count 2, so a second failure goes to the branch below
                    // instead of renaming again in this branch.
                    UploadFile(modifiedFileName, path, base64, overwrite, connector, folderMetadata, config, ref traceLog, count: 2);
                }

                else
                {
                    using (WebResponse resp = ex.Response)
                    {
                        HttpWebResponse httpResponse = (HttpWebResponse)resp;

                        Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                        using (Stream data = resp.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();

                            RootObject erroreturn = text.Deserialize<RootObject>();

                            // Code "2130575257", written without a minus sign, renames again and
                            // retries with count 2. This repeats for as long as the service keeps
                            // returning that code.
                            if (erroreturn.error.code == "2130575257")
                            {
                                var initialString = fileName.Split('.');

                                var extension = initialString[initialString.Length - 1];

                                initialString = initialString.Slice(0, initialString.Length - 1);

                                var modifiedFileName = string.Format("{0}_{1}.{2}", string.Join(".", initialString), DateTime.Now.Ticks, extension);

                                UploadFile(modifiedFileName, path, base64, overwrite, connector, folderMetadata, config, ref traceLog, count: 2);
                            }
                            else if (erroreturn.error.code != "-2130575293")
                            {
                                // Other codes, except "-2130575293", are rethrown with the service
                                // message; that code is swallowed and the upload call returns
                                // normally.
                                throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Non-web failures, such as bad base64 or a missing UniqueId, are rethrown with
                // the inner message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Bearer-token version of UploadFile with the same rename-once retry. Its second-attempt
        /// check compares the full code text including the exception type name.
        /// </summary>
        internal void App_UploadFile(string fileName, string path, string base64, bool overwrite, Connector connector, FolderMetadata App_folderMetadata, Config config, ref StringBuilder traceLog, string accessToken, int count = 1)
        {
            #region Local Variables
            string functionName = "App_UploadFile";

            string absoluteURL = string.Empty;

            Decryption decryption = new Decryption();
            #endregion

            try
            {

                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));

                config.Tracing.Trace(string.Format("{0}: FileName: {1}", functionName, fileName));
                traceLog.AppendLine(string.Format("{0}: FileName: {1}", functionName, fileName));
                config.Tracing.Trace(string.Format("{0}: Path: {1}", functionName, path));
                traceLog.AppendLine(string.Format("{0}: Path: {1}", functionName, path));

                // The trimmed site URL is the base for both the Uri and the request below.
                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                string overwriteString = (overwrite) ? "true" : "false";

                // Quotes are doubled because the name sits inside url='...'.
                fileName = fileName.Replace("'", "''");

                // URI and the request address describe the same Files/Add call; the Uri is handed
                // to HttpHelper together with the request.
                var URI = new Uri(string.Format("{0}{1}", absoluteURL, "/_api/web/GetFolderById('" + App_folderMetadata.d.UniqueId + "')/Files/Add(url='" + fileName + "', overwrite=" + overwriteString + ")"));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteURL + string.Format("/_api/web/GetFolderById('{0}')/Files/Add(url='{1}', overwrite={2})", App_folderMetadata.d.UniqueId, fileName, overwriteString));

                request.Method = "POST";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // A fresh digest is fetched for this upload; on a retry another one is fetched.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                // ContentLength below is the decoded byte count, not the base64 length: 8 base64
                // characters without padding decode to 6 bytes.
                byte[] byteArray = Convert.FromBase64String(base64);

                request.ContentType = "application/json;odata=verbose";

                // The content type says OData JSON while the body is the raw file bytes.
                request.ContentLength = byteArray.Length;

                // HttpHelper.SendODataJsonRequest receives null in place of _spo, so
                // authentication comes from the bearer header set on the request.
                var response = HttpHelper.SendODataJsonRequest(URI, "POST", byteArray, request, null);

                string jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);
            }

            catch (WebException ex)
            {
                // Any first failure is traced and retried once under a timestamped name with count
                // 2.
                if (count == 1)
                {
                    config.Tracing.Trace(string.Format("{0}: Error Occurred!", functionName));
                    traceLog.AppendLine(string.Format("{0}: Error Occurred!", functionName));

                    config.Tracing.Trace(string.Format("{0}: {1}", functionName, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message));
                    traceLog.AppendLine(string.Format("{0}: {1}", functionName, (ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message));

                    var initialString = fileName.Split('.');

                    var extension = initialString[initialString.Length - 1];

                    initialString = initialString.Slice(0, initialString.Length - 1);

                    var modifiedFileName = string.Format("{0}_{1}.{2}", string.Join(".", initialString), DateTime.Now.Ticks, extension);

                    // The retry reuses the same access token and folder metadata.
                    App_UploadFile(modifiedFileName, path, base64, overwrite, connector, App_folderMetadata, config, ref traceLog, accessToken, count: 2);
                }

                else
                {
                    using (WebResponse resp = ex.Response)
                    {
                        HttpWebResponse httpResponse = (HttpWebResponse)resp;

                        Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                        using (Stream data = resp.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();

                            RootObject erroreturn = text.Deserialize<RootObject>();

                            // On the second attempt only this exact code text triggers another
                            // rename.
                            if (erroreturn.error.code == "-2130575257, Microsoft.SharePoint.SPException")
                            {
                                var initialString = fileName.Split('.');

                                var extension = initialString[initialString.Length - 1];

                                initialString = initialString.Slice(0, initialString.Length - 1);

                                var modifiedFileName = string.Format("{0}_{1}.{2}", string.Join(".", initialString), DateTime.Now.Ticks, extension);

                                App_UploadFile(modifiedFileName, path, base64, overwrite, connector, App_folderMetadata, config, ref traceLog, accessToken, count: 2);
                            }
                            else
                            {
                                // Any other error is rethrown as a plain Exception carrying the
                                // whole body. Thrown from this handler, it leaves the method
                                // without passing through the general catch, so callers get
                                // Exception rather than InvalidPluginExecutionException.
                                throw new Exception(text);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Downloads a file from a folder and returns its content base64-encoded in a
        /// DownloadContent, with status "statussplittrue" when bytes arrived and "statussplitfalse"
        /// when the reply was empty.
        /// </summary>
        internal DownloadContent DownloadFile(string relativePath, string fileName, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "DownloadFile";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            Uri absoluteUri = null;
            DownloadContent downloadContent = null;
            string base64 = string.Empty;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // Created before any request, so a swallowed service error returns this object
                // with no status set.
                downloadContent = new DownloadContent();

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // Both the folder path and the file name sit inside quoted OData literals, so both
                // get their quotes doubled.
                relativePath = relativePath.Replace("'", "''");
                fileName = fileName.Replace("'", "''");
                relativePath = Utility.RemoveStartingSlash(relativePath, config, ref traceLog);
                relativePath = Utility.RemoveTrailingSlash(relativePath, config, ref traceLog);
                // The $value segment asks for the raw file content; binaryStringResponseBody=true
                // is appended to the query as given.
                odataQuery = string.Format("_api/web/getFolderByServerRelativeUrl('{0}')/files('{1}')/$value?binaryStringResponseBody=true", relativePath, fileName);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;

                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                absoluteUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo, null, "download");

                // A null or zero-length reply is treated as no content rather than as an error.
                if (response != null && response.Length > 0)
                {
                    config.Tracing.Trace(string.Format("{0}: result contains data.", functionName));
                    traceLog.AppendLine(string.Format("{0}: result contains data.", functionName));
                    // Base64 grows the payload by a third, since 3 bytes become 4 characters; a 3
                    // MB file comes back as about 4 MB of text.
                    base64 = Convert.ToBase64String(response);
                    downloadContent.base64 = base64;
                    // The status strings are fixed literals that callers compare against; fileName
                    // is filled only on success.
                    downloadContent.status = "statussplittrue";
                    downloadContent.fileName = fileName;
                }
                else
                {
                    config.Tracing.Trace(string.Format("{0}: result is null or empty.", functionName));
                    traceLog.AppendLine(string.Format("{0}: result is null or empty.", functionName));
                    downloadContent.base64 = "";
                    // On an empty reply base64 is set to an empty string, not null, and fileName
                    // stays unset.
                    downloadContent.status = "statussplitfalse";
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the DownloadContent created at the start is
                        // returned without base64 or status.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return downloadContent;
        }
        /// <summary>
        /// Bearer-token version of DownloadFile, with the same base64 result and status strings.
        /// </summary>
        internal DownloadContent App_DownloadFile(string relativePath, string fileName, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_DownloadFile";


            DownloadContent downloadContent = null;
            byte[] byteArray = null;

            string base64 = string.Empty;

            Decryption decryption = new Decryption();

            Uri URI = null;
            string absoluteURL = string.Empty;
            string oDataQuery = string.Empty;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                downloadContent = new DownloadContent();
                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // Quotes are doubled in both the folder path and the file name for their OData
                // literals.
                relativePath = relativePath.Replace("'", "''");

                fileName = fileName.Replace("'", "''");

                config.Tracing.Trace(string.Format("{0}: Relative Path: {1}", functionName, relativePath));
                traceLog.AppendLine(string.Format("{0}: Relative Path: {1}", functionName, relativePath));

                // The first character is always removed, assuming a leading slash: /Lib/A becomes
                // Lib/A. An empty path makes Substring throw, and the general catch rethrows that.
                relativePath = relativePath.Substring(1, relativePath.Length - 1);

               // Same $value query as DownloadFile; here it starts with "/".
               oDataQuery = string.Format("/_api/web/getFolderByServerRelativeUrl('{0}')/files('{1}')/$value?binaryStringResponseBody=true", relativePath, fileName);



                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, oDataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, oDataQuery));

                // The query is joined to the trimmed site URL with a "/" between them.
                URI = new Uri(string.Format("{0}/{1}", absoluteURL, oDataQuery));
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(URI);

                // The digest is fetched before the bearer header is added; GetAppDigest sends its
                // own bearer header on its own request.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);


                var response = HttpHelper.SendODataJsonRequest(URI, "GET", byteArray, request, _spo, null, "download");

                if (response != null && response.Length > 0)
                {
                    config.Tracing.Trace(string.Format("{0}: result contains data.", functionName));
                    traceLog.AppendLine(string.Format("{0}: result contains data.", functionName));
                    base64 = Convert.ToBase64String(response);
                    downloadContent.base64 = base64;
                    downloadContent.status = "statussplittrue";
                    downloadContent.fileName = fileName;
                }
                else
                {
                    config.Tracing.Trace(string.Format("{0}: result is null or empty.", functionName));
                    traceLog.AppendLine(string.Format("{0}: result is null or empty.", functionName));
                    downloadContent.base64 = "";
                    downloadContent.status = "statussplitfalse";
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the DownloadContent created at the start is
                        // returned without status.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return downloadContent;
        }


        /// <summary>
        /// Fetches the list item behind a file through
        /// getfilebyserverrelativeurl(...)/ListItemAllFields with a bearer token. The returned
        /// FolderMetadata carries the __metadata uri and type that App_RenameFile posts to.
        /// </summary>
        internal FolderMetadata App_RetrieveFileMetadata(string path, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_RetrieveFileMetadata";

            string absoluteURL = string.Empty;

            FolderMetadata folderMetadata = null;
            string oDataQuery = string.Empty;
            byte[] byteArray = null;
            string jsonResponse = string.Empty;

            Uri absoluteUri = null;
            #endregion


            try
            {

                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                // Created before the request, so a swallowed service error returns this empty
                // object.
                folderMetadata = new FolderMetadata();

                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                config.Tracing.Trace(string.Format("{0}: absoluteURL - {1}.", functionName, absoluteURL));
                traceLog.AppendLine(string.Format("{0} absoluteURL - {1}.", functionName, absoluteURL));

                // Quotes are doubled for the OData literal before the path is trimmed.
                path = path.Replace("'", "''");

                path = Utility.RemoveTrailingSlash(path, config, ref traceLog);
                // ListItemAllFields returns the file's list item rather than the file object,
                // which is what a FileLeafRef rename updates.
                oDataQuery = string.Format("_api/web/getfilebyserverrelativeurl('{0}')/ListItemAllFields", path);


                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, oDataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, oDataQuery));

                // The query has no leading slash, so it is joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", absoluteURL, oDataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                // The request object gets both the digest and the bearer header before HttpHelper
                // sends it.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                var response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);

                jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                folderMetadata = jsonResponse.Deserialize<FolderMetadata>();

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    // This handler writes the status code and the full error body to both logs
                    // before the code check, which the other handlers do not do.
                    config.Tracing.Trace("Error code 1: {0}", httpResponse.StatusCode);
                    traceLog.AppendLine(string.Format("{0}: Error code 1: {1}.", functionName, httpResponse.StatusCode));

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        config.Tracing.Trace("Error text: {0}", text);
                        traceLog.AppendLine(string.Format("{0}: Error text: {1}.", functionName, text));
                        RootObject erroreturn = text.Deserialize<RootObject>();


                        // Codes other than "-2130575293" are rethrown; that code returns the empty
                        // FolderMetadata created at the start.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}. Exception:- {1}", functionName, ((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message)));
                traceLog.AppendLine(string.Format("Exited from {0}.  Exception:- {1}", functionName, ((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message)));
                // Non-web failures are traced with their message and then rethrown with the inner
                // message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return folderMetadata;
        }

        /// <summary>
        /// Renames a file by merging a new FileLeafRef into its list item, addressed by the uri
        /// from App_RetrieveFileMetadata.
        /// </summary>
        internal void App_RenameFile(FolderMetadata folderMetadata, string newName, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_RenameFile";

            string absoluteURL = string.Empty;

            string odataQuery = string.Empty;

            Uri absoluteUri = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // The target address is folderMetadata.d.__metadata.uri exactly as received; no
                // site URL is added to it.
                odataQuery = folderMetadata.d.__metadata.uri;

                absoluteUri = new Uri(string.Format(odataQuery));

                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // The request goes to the same uri; absoluteUri is what HttpHelper receives
                // alongside it.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(folderMetadata.d.__metadata.uri);

                request.Method = "POST";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // The digest is taken from the trimmed connector site, while the target uri comes
                // from the metadata.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                // POST with X-HTTP-Method MERGE updates only the fields sent in the body.
                request.Headers.Add("X-HTTP-Method", "MERGE");
                // If-Match * applies the change whatever the item's current ETag is, so a
                // concurrent edit does not block it.
                request.Headers.Add("If-Match", "*");

                // newName and the type are concatenated into the JSON text, so newName must not
                // contain characters that JSON needs escaped, such as a double quote or a
                // backslash. The type has to repeat the item's __metadata.type.
                byte[] byteArray = Encoding.UTF8.GetBytes("{\"__metadata\": { \"type\": \"" + folderMetadata.d.__metadata.type + "\" },\"FileLeafRef\":\"" + newName + "\"}");

                request.ContentType = "application/json;odata=verbose";

                // ContentLength is the UTF-8 byte count of the JSON, so a name with non-ASCII
                // letters counts more bytes than characters.
                request.ContentLength = byteArray.Length;

                // null is passed in place of _spo, so only the bearer header authenticates this
                // request.
                var response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, null);
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the rename is treated as done and the method
                        // returns normally.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Plain version of App_RetrieveFileMetadata that goes through _spo and the cached digest.
        /// </summary>
        internal FolderMetadata RetrieveFileMetadata(string path, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "RetrieveFileMetadata";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            string jsonResponse = string.Empty;

            Uri absoluteUri = null;
            FolderMetadata folderMetadata = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                folderMetadata = new FolderMetadata();

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // Quotes are doubled for the OData literal; the path is otherwise used as passed,
                // with no slash trimming.
                path = path.Replace("'", "''");
                // ListItemAllFields gives the file's list item, whose __metadata uri and type
                // RenameFile needs.
                odataQuery = string.Format("_api/web/getfilebyserverrelativeurl('{0}')/ListItemAllFields", path);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The trimmed SiteUrl and the query are joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                request.Headers.Add("X-RequestDigest", _digest);

                // A GET with no body, sent with the shared digest.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);

                jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // The parsed reply replaces the empty FolderMetadata created at the start.
                folderMetadata = jsonResponse.Deserialize<FolderMetadata>();

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the empty FolderMetadata created at the start is
                        // returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return folderMetadata;
        }

        /// <summary>
        /// Plain version of App_RenameFile: the same MERGE of FileLeafRef, sent through _spo with
        /// the cached digest.
        /// </summary>
        internal void RenameFile(FolderMetadata folderMetadata, string newName, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "RenameFile";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            Uri absoluteUri = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                // The target is the item uri taken from the metadata reply, not built from the
                // site URL.
                odataQuery = folderMetadata.d.__metadata.uri;

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                // string.Format with no arguments returns the uri unchanged, but a brace in the
                // uri would make it throw FormatException.
                absoluteUri = new Uri(string.Format(odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                config.Tracing.Trace(string.Format("{0}: New Name: {1}.", functionName, newName));
                traceLog.AppendLine(string.Format("{0}: New Name: {1}.", functionName, newName));

                config.Tracing.Trace(string.Format("{0}: Folder Metadata Type:{1}", functionName, folderMetadata.d.__metadata.type));
                traceLog.AppendLine(string.Format("{0}: Folder Metadata Type:{1}", functionName, folderMetadata.d.__metadata.type));

                // The same JSON text as in App_RenameFile; newName must not contain characters
                // that JSON needs escaped.
                byteArray = Encoding.UTF8.GetBytes("{\"__metadata\": { \"type\": \"" + folderMetadata.d.__metadata.type + "\" },\"FileLeafRef\":\"" + newName + "\"}");

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                request.Headers.Add("X-RequestDigest", _digest);
                // MERGE tunnelled over POST updates only FileLeafRef, and If-Match * ignores the
                // item's ETag.
                request.Headers.Add("X-HTTP-Method", "MERGE");
                request.Headers.Add("If-Match", "*");

                // HttpHelper receives _spo here, unlike the App_ version, which passes null.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the method returns as if the rename had
                        // succeeded.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion

        #region Folder Operations

        /// <summary>
        /// Fetches a folder's list item through getFolderByServerRelativeUrl(...)/ListItemAllFields
        /// via _spo. RenameFolder posts to the __metadata uri and type in the result.
        /// </summary>
        internal FolderMetadata RetrieveFolderMetadata(string path, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "RetrieveFolderMetadata";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            string jsonResponse = string.Empty;

            Uri absoluteUri = null;
            FolderMetadata folderMetadata = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                folderMetadata = new FolderMetadata();

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                path = path.Replace("'", "''");
                // ListItemAllFields targets the folder's list item, whereas RetrieveFolderUniqueId
                // reads the folder object itself.
                odataQuery = string.Format("_api/web/getFolderByServerRelativeUrl('{0}')/ListItemAllFields", path);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The trimmed SiteUrl and the query are joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                request.Headers.Add("X-RequestDigest", _digest);

                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);

                jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // The parsed reply replaces the empty FolderMetadata created at the start.
                folderMetadata = jsonResponse.Deserialize<FolderMetadata>();

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the empty FolderMetadata is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return folderMetadata;
        }

        /// <summary>
        /// Fetches the folder resource itself rather than its list item, so the result's d.UniqueId
        /// can address the folder in UploadFile's GetFolderById call.
        /// </summary>
        internal FolderMetadata RetrieveFolderUniqueId(string path, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "RetrieveFolderUniqueId";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            string jsonResponse = string.Empty;

            Uri absoluteUri = null;
            FolderMetadata folderMetadata = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                folderMetadata = new FolderMetadata();

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // Quotes are doubled before the leading slash is checked.
                path = path.Replace("'", "''");

                // One leading slash is dropped: /Lib/A becomes Lib/A, while //Lib keeps one slash.
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1, path.Length - 1);
                }

                // No $expand and no ListItemAllFields, so the reply describes only the folder.
                odataQuery = string.Format("_api/web/getFolderByServerRelativeUrl('{0}')", path);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The trimmed SiteUrl and the query are joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                request.Headers.Add("X-RequestDigest", _digest);

                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);

                jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // The parsed reply carries the folder's UniqueId that the upload methods read.
                folderMetadata = jsonResponse.Deserialize<FolderMetadata>();

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the empty FolderMetadata is returned and d is
                        // not filled in.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));

                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return folderMetadata;
        }
        /// <summary>
        /// Renames a folder the same way RenameFile renames a file: a MERGE of FileLeafRef on the
        /// list item uri from RetrieveFolderMetadata.
        /// </summary>
        internal void RenameFolder(FolderMetadata folderMetadata, string newName, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "RenameFolder";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            Uri absoluteUri = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                // The item uri from the metadata reply is the full target address.
                odataQuery = folderMetadata.d.__metadata.uri;

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                absoluteUri = new Uri(string.Format(odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                config.Tracing.Trace(string.Format("{0}: New Name: {1}.", functionName, newName));
                traceLog.AppendLine(string.Format("{0}: New Name: {1}.", functionName, newName));

                config.Tracing.Trace(string.Format("{0}: Folder Metadata Type:{1}", functionName, folderMetadata.d.__metadata.type));
                traceLog.AppendLine(string.Format("{0}: Folder Metadata Type:{1}", functionName, folderMetadata.d.__metadata.type));

                // FileLeafRef is the name field for folders as well; newName must not contain
                // characters that JSON needs escaped.
                byteArray = Encoding.UTF8.GetBytes("{\"__metadata\": { \"type\": \"" + folderMetadata.d.__metadata.type + "\" },\"FileLeafRef\":\"" + newName + "\"}");

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                request.Headers.Add("X-RequestDigest", _digest);
                // MERGE tunnelled over POST updates only the field sent, and If-Match * ignores
                // the ETag.
                request.Headers.Add("X-HTTP-Method", "MERGE");
                request.Headers.Add("If-Match", "*");

                // Sent with _spo and the shared digest; the reply is not examined.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the method returns as if the rename had
                        // succeeded.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Bearer-token version of RetrieveFolderMetadata. It reads the reply itself with
        /// GetResponse and adds no form digest header.
        /// </summary>
        internal FolderMetadata App_RetrieveFolderMetadata(string path, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_RetrieveFolderMetadata";

            string absoluteURL = string.Empty;

            FolderMetadata folderMetadata = null;

            string responseAsString = string.Empty;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                // Created before the request, so a swallowed error returns this empty object.
                folderMetadata = new FolderMetadata();

                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // The path is only quote-doubled; its slashes are kept as passed.
                path = path.Replace("'", "''");
                config.Tracing.Trace(string.Format("Path {0}", path));
                config.Tracing.Trace(string.Format("absoluteURL {0}", absoluteURL));


                // The list-item address is built directly from the trimmed site URL and the path.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(string.Format("{0}/_api/web/getFolderByServerRelativeUrl('{1}')/ListItemAllFields", absoluteURL, path));

                request.Method = "GET";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // A zero length marks the GET as bodyless.
                request.ContentLength = 0;

                // The whole reply is read as UTF-8 and parsed before the response is closed; the
                // using block also disposes it.
                using (WebResponse response = request.GetResponse())
                {
                    Stream stream = response.GetResponseStream();

                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    responseAsString = reader.ReadToEnd();

                    // The list item's __metadata uri and type are what App_RenameFolder uses.
                    folderMetadata = responseAsString.Deserialize<FolderMetadata>();

                    response.Close();
                    reader.Close();
                }

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the empty FolderMetadata created at the start is
                        // returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return folderMetadata;
        }

        /// <summary>
        /// Bearer-token version of RetrieveFolderUniqueId; the d.UniqueId it returns is what
        /// App_UploadFile uses in its GetFolderById call.
        /// </summary>
        internal FolderMetadata App_RetrieveFolderUniqueId(string path, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_RetrieveFolderUniqueId";

            string absoluteURL = string.Empty;

            FolderMetadata folderMetadata = null;


            string responseAsString = string.Empty;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                folderMetadata = new FolderMetadata();

                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // Quotes are doubled for the OData literal first.
                path = path.Replace("'", "''");

                path = Utility.RemoveStartingSlash(path, config, ref traceLog);

                path = Utility.RemoveTrailingSlash(path, config, ref traceLog);


                // Removes one leading slash if the Utility helpers above left one.
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1, path.Length - 1);
                }

                // URI and the request address below describe the same folder call.
                var URI = new Uri(string.Format("{0}{1}", absoluteURL, "/_api/web/getFolderByServerRelativeUrl('" + path + "')"));

                // The request is created from the string form; the Uri above goes to HttpHelper
                // with it.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(string.Format("{0}/_api/web/getFolderByServerRelativeUrl('{1}')", absoluteURL, path));

                request.Method = "GET";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // A fresh digest is fetched even though this is a read.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                request.ContentLength = 0;

                // Sent through HttpHelper.SendODataJsonRequest with no body and null for both _spo
                // and the following argument.
                var response = HttpHelper.SendODataJsonRequest(URI, "GET", null, request, null, null);

                responseAsString = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // The parsed reply replaces the empty FolderMetadata created at the start.
                folderMetadata = responseAsString.Deserialize<FolderMetadata>();

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the empty FolderMetadata is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return folderMetadata;
        }

        /// <summary>
        /// Bearer-token version of RenameFolder: a MERGE of FileLeafRef on the folder's list item
        /// uri.
        /// </summary>
        internal void App_RenameFolder(FolderMetadata folderMetadata, string newName, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_RenameFolder";

            string absoluteURL = string.Empty;

            string odataQuery = string.Empty;

            Uri absoluteUri = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // The trimmed site URL is used only for fetching the digest; the target comes from
                // the metadata.
                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // The item uri from App_RetrieveFolderMetadata is the full target address.
                odataQuery = folderMetadata.d.__metadata.uri;

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                absoluteUri = new Uri(string.Format(odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                // The request goes to the same uri; absoluteUri is passed to HttpHelper alongside
                // it.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(folderMetadata.d.__metadata.uri);

                request.Method = "POST";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // A fresh digest is fetched for this rename.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                // MERGE tunnelled over POST updates only FileLeafRef, and If-Match * applies it
                // regardless of the ETag.
                request.Headers.Add("X-HTTP-Method", "MERGE");
                request.Headers.Add("If-Match", "*");

                // newName must not contain characters that JSON needs escaped, since it is
                // concatenated into the body text.
                byte[] byteArray = Encoding.UTF8.GetBytes("{\"__metadata\": { \"type\": \"" + folderMetadata.d.__metadata.type + "\" },\"FileLeafRef\":\"" + newName + "\"}");

                request.ContentType = "application/json;odata=verbose";

                request.ContentLength = byteArray.Length;

                // null stands in for _spo and the next argument, so the bearer header alone
                // authenticates the call.
                var response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, null,null);
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the method returns as if the rename had
                        // succeeded.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion

        #region File Operations

        /// <summary>
        /// Generates Shareable Link
        /// </summary>
        /// <param name="createLink">The <see cref="CreateLink"/> instance</param>
        /// <param name="connector">The <see cref="Connector"/> instance containing user credentials</param>
        /// <param name="config">The <see cref="Config"/> instance containing configurations set</param>
        /// <returns></returns>
        /// <exception cref="InvalidPluginExecutionException"></exception>
        internal ShareLinkContent CreateShareLink(CreateLink createLink, Connector connector, Config config, ref StringBuilder traceLog, string fileName)
        {
            #region Local Variables
            string functionName = "CreateShareLink";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            Uri absoluteUri = null;
            string url = string.Empty;

            ShareLinkContent shareLink = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("{0}: fileName:{1}", functionName, fileName));


                // SiteUri is used only if _spo still has to be built.
                SiteUri = new Uri(connector.absolute_url);

                // Created before any request, so a swallowed error returns an empty
                // ShareLinkContent.
                shareLink = new ShareLinkContent();

                // Reuses the shared sign-in, or builds it from this connector on first use.
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // The shared digest is fetched here if no earlier plain call has done so.
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                // SP.Web.CreateAnonymousLink is called at the site root; the file is identified by
                // the absolute URL placed in createLink.url.
                odataQuery = "_api/SP.Web.CreateAnonymousLink";

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                // The trimmed site URL is used below to make createLink.url absolute.
                url = _spo.SiteUrl.OriginalString;

                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                absoluteUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));


                // createLink.url is changed in place, so the caller's object ends up holding the
                // absolute URL.
                createLink.url = Utility.RemoveStartingSlash(createLink.url, config, ref traceLog);

                // Site URL and relative path are joined with "/": a url of Lib/a.pdf becomes
                // <site>/Lib/a.pdf.
                createLink.url = string.Format("{0}/{1}", url, createLink.url);

                // The serialized CreateLink, with its absolute url, is the POST body.
                string json = createLink.Serialize<CreateLink>();

                config.Tracing.Trace(string.Format("{0}: JSON: {1}", functionName, json));
                traceLog.AppendLine(string.Format("{0}: JSON: {1}", functionName, json));

                byteArray = Encoding.UTF8.GetBytes(json);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                // The shared digest authorises the POST.
                request.Headers.Add("X-RequestDigest", _digest);


                // HttpHelper sends the JSON through _spo and returns the reply bytes.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);

                traceLog.AppendLine(string.Format("{0}: fileName: {1}.", functionName, fileName));

                // The whole reply body, in whatever format the service returns it, becomes the
                // link text.
                string result = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // An empty reply leaves url and fileName unset in the returned object.
                if (result != null && result.Length > 0)
                {
                    shareLink.fileName = fileName;
                    shareLink.url = result;
                }
                config.Tracing.Trace(string.Format("{0}: URL: {1}", functionName, result));
                traceLog.AppendLine(string.Format("{0}: URL: {1}", functionName, result));
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code an empty ShareLinkContent is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return shareLink;
        }

        /// <summary>
        /// Generates Shareable Link
        /// </summary>
        /// <param name="createLink">The <see cref="CreateLink"/> instance</param>
        /// <param name="connector">The <see cref="Connector"/> instance containing user credentials</param>
        /// <param name="config">The <see cref="Config"/> instance containing configurations set</param>
        /// <returns></returns>
        /// <exception cref="InvalidPluginExecutionException"></exception>
        internal ShareLinkContent App_CreateShareLink(CreateLink createLink, Connector connector, Config config, ref StringBuilder traceLog, string fileName, string accessToken)
        {
            #region Local Variables
            string functionName = "App_CreateShareLink";
            string result = string.Empty;
            string absoluteURL = string.Empty;

            byte[] byteArray = null;

            ShareLinkContent shareLink = null;

            string odataQuery = string.Empty;
            Uri uri = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));


                // The trimmed site URL serves as the base for the endpoint, the digest and the
                // file URL.
                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                config.Tracing.Trace(string.Format("{0}: absoluteURL - {1}", functionName, absoluteURL));
                traceLog.AppendLine(string.Format("{0} absoluteURL - {1}", functionName, absoluteURL));

                // The same anonymous-link endpoint as CreateShareLink.
                odataQuery = "_api/SP.Web.CreateAnonymousLink";

                // The query has no leading slash, so it is joined with "/".
                uri = new Uri(string.Format("{0}/{1}", absoluteURL, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL - {1}", functionName, uri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0} URL - {1}", functionName, uri.AbsoluteUri));

                config.Tracing.Trace(string.Format("{0}: createLink - {1}", functionName, createLink));
                traceLog.AppendLine(string.Format("{0} createLink - {1}", functionName, createLink));

                config.Tracing.Trace(string.Format("{0}: createLink.url - {1}", functionName, createLink.url));
                traceLog.AppendLine(string.Format("{0} createLink.url - {1}", functionName, createLink.url));

                // Created before the request, so a swallowed error returns an empty object.
                shareLink = new ShareLinkContent();



                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);

                // Bearer header for the link request.
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // The digest is fetched before createLink.url is rewritten.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));



                // Site URL and createLink.url are joined with no separator, so createLink.url must
                // start with "/": /Lib/a.pdf gives <site>/Lib/a.pdf. The caller's object keeps the
                // new value.
                createLink.url = string.Format("{0}{1}", absoluteURL, createLink.url);
                config.Tracing.Trace(string.Format("{0}: createLink.url updated - {1}", functionName, createLink.url));
                traceLog.AppendLine(string.Format("{0} createLink.url updated - {1}", functionName, createLink.url));

                // The serialized CreateLink with its absolute url is the POST body.
                string json = createLink.Serialize<CreateLink>();

                config.Tracing.Trace(string.Format("{0}: json - {1}", functionName, json));
                traceLog.AppendLine(string.Format("{0} json - {1}", functionName, json));

                byteArray = Encoding.UTF8.GetBytes(json);


                config.Tracing.Trace(string.Format("{0}: Before Request", functionName));
                traceLog.AppendLine(string.Format("{0} Before Request", functionName));
                // SendODataJsonRequestNew receives the Uri, the POST verb, the JSON bytes, the
                // prepared request and config.
                var response = HttpHelper.SendODataJsonRequestNew(uri, "POST", byteArray, request, null, config, null, "");

                config.Tracing.Trace(string.Format("{0}: After Request", functionName));
                traceLog.AppendLine(string.Format("{0} After Request", functionName));

                // The whole reply body becomes the link text.
                result = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);
                config.Tracing.Trace(string.Format("{0}: RESPONSE: {1}", functionName, result));
                traceLog.AppendLine(string.Format("{0}: RESPONSE: {1}", functionName, result));

                // An empty reply leaves url and fileName unset.
                if (result != null && result.Length > 0)
                {
                    shareLink.fileName = fileName;
                    shareLink.url = result;
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code an empty ShareLinkContent is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return shareLink;
        }

        internal List<GridDefinition> Search(Connector connector, string list, string path, string searchWord, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "Search";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            List<GridDefinition> gridDefinition = null;
            Uri absoluteUri = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));
                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                // Created before the request, so a swallowed error returns an empty list.
                gridDefinition = new List<GridDefinition>();

                // searchWord is percent-encoded because it goes into the query string; a space
                // becomes %20.
                searchWord = Uri.EscapeDataString(searchWord);

                config.Tracing.Trace(string.Format("{0}: Search Word: {1}", functionName, searchWord));
                traceLog.AppendLine(string.Format("{0}: Search Word: {1}", functionName, searchWord));

                // path is percent-encoded in the same way for the RootFolder parameter.
                path = Uri.EscapeDataString(path);

                config.Tracing.Trace(string.Format("{0}: Path: {1}", functionName, path));
                traceLog.AppendLine(string.Format("{0}: Path: {1}", functionName, path));

                // Quote doubling runs after the encoding. list is not percent-encoded, so the list
                // name must already be safe to place in a URL.
                list = list.Replace("'", "''");
                searchWord = searchWord.Replace("'", "''");
                path = path.Replace("'", "''");
                // @listUrl is given as %27%2F{list}%27, the URL-encoded form of '/{list}', so the
                // list is addressed by its site-relative URL; the search text and folder go in
                // InplaceSearchQuery and RootFolder.
                odataQuery = string.Format("_api/web/GetList(@listUrl)/RenderListDataAsStream?@listUrl=%27%2F{0}%27&InplaceSearchQuery={1}&RootFolder={2}", list, searchWord, path);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                // Fixed RenderListDataParameters body. The filtering comes from InplaceSearchQuery
                // and RootFolder in the URL, not from this body.
                byteArray = Encoding.UTF8.GetBytes("{\"parameters\":{\"__metadata\":{\"type\":\"SP.RenderListDataParameters\"},\"AllowMultipleValueFilterForTaxonomyFields\":true,\"AddRequiredFields\":true}}");

                string url = _spo.SiteUrl.OriginalString;

                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The trimmed SiteUrl and the query are joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                // The shared digest authorises the POST.
                request.Headers.Add("X-RequestDigest", _digest);

                // RenderListDataAsStream is called with POST even though it only reads.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
                string jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // GenerateGridDefinitionSearch maps the reply's Row entries onto grid rows.
                gridDefinition = GenerateGridDefinitionSearch(jsonResponse, config, ref traceLog);
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the empty list is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return gridDefinition;
        }

        /// <summary>
        /// Bearer-token version of Search. list, searchWord and path go into the URL exactly as
        /// passed, with no percent-encoding or quote doubling, so callers must prepare them.
        /// </summary>
        internal List<GridDefinition> App_Search(Connector connector, string list, string path, string searchWord, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_Search";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            List<GridDefinition> gridDefinition = null;
            Uri absoluteUri = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // Same query shape as Search.
                odataQuery = string.Format("_api/web/GetList(@listUrl)/RenderListDataAsStream?@listUrl=%27%2F{0}%27&InplaceSearchQuery={1}&RootFolder={2}", list, searchWord, path);

                // The same fixed parameters body as Search.
                string body = "{\"parameters\":{\"__metadata\":{\"type\":\"SP.RenderListDataParameters\"},\"AllowMultipleValueFilterForTaxonomyFields\":true,\"AddRequiredFields\":true}}";

                // ASCII is enough for this fixed body, which contains no non-ASCII characters.
                byteArray = Encoding.ASCII.GetBytes(body);

                config.Tracing.Trace(string.Format("{0}: connector = {1}", functionName, connector));
                traceLog.AppendLine(string.Format("{0}: connector = {1}", functionName, connector));

                config.Tracing.Trace(string.Format("{0}: connector.absolute_url = {1}", functionName, connector.absolute_url));
                traceLog.AppendLine(string.Format("{0}: connector.absolute_url = {1}", functionName, connector.absolute_url));


                SiteUri = new Uri(connector.absolute_url);

                // The URL is built from connector.absolute_url as given, joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", connector.absolute_url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: url.AbsoluteUri = {1}", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: url.AbsoluteUri = {1}", functionName, absoluteUri.AbsoluteUri));


                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                string absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // Bearer header for the search POST.
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // The digest is fetched from the trimmed site URL.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                config.Tracing.Trace(string.Format("{0}: Digest Generated", functionName));
                traceLog.AppendLine(string.Format("{0}: Digest Generated", functionName));

                config.Tracing.Trace(string.Format("{0}: Before Request", functionName));
                traceLog.AppendLine(string.Format("{0}: Before Request", functionName));


                // SendODataJsonRequestNew receives config along with the request and body.
                var response = HttpHelper.SendODataJsonRequestNew(absoluteUri, "POST", byteArray, request, null, config, null, "");

                config.Tracing.Trace(string.Format("{0}: After Request", functionName));
                traceLog.AppendLine(string.Format("{0}: After Request", functionName));

                // The full reply is traced, so large result sets make large log entries.
                string jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                config.Tracing.Trace(string.Format("{0}: response = {1}", functionName, jsonResponse));
                traceLog.AppendLine(string.Format("{0}: response = {1}", functionName, jsonResponse));


                config.Tracing.Trace(string.Format("{0}: Before GenerateGridDefinitionSearch", functionName));
                traceLog.AppendLine(string.Format("{0}: Before GenerateGridDefinitionSearch", functionName));

                // The same row mapping as Search.
                gridDefinition = GenerateGridDefinitionSearch(jsonResponse, config, ref traceLog);

                config.Tracing.Trace(string.Format("{0}: After GenerateGridDefinitionSearch", functionName));
                traceLog.AppendLine(string.Format("{0}: After GenerateGridDefinitionSearch", functionName));
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the method returns null, because gridDefinition
                        // is never assigned on that path.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return gridDefinition;
        }

        /// <summary>
        /// Parses a RenderListDataAsStream reply into grid rows, one per entry in Row, in the order
        /// the service returns them.
        /// </summary>
        internal List<GridDefinition> GenerateGridDefinitionSearch(string response, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "GenerateGridDefinition";

            // Starts empty, so a reply with no rows returns an empty list.
            List<GridDefinition> gridDefinition = new List<GridDefinition>();

            // Replaced by the deserialized reply below.
            SearchContent content = new SearchContent();
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // Internal field names encode spaces as _x0020_. Renaming File_x0020_Size and
                // File_x0020_Type to File_Size and File_Type lets them bind to the SearchContent
                // members.
                response = response.Replace("File_x0020_Size", "File_Size");
                response = response.Replace("File_x0020_Type", "File_Type");

                // A reply without Row makes the loop below throw, and the general catch rethrows
                // that.
                content = response.Deserialize<SearchContent>();
                // Each row is traced with its name, type and size before it is mapped.
                foreach (var obj in content.Row)
                {
                    config.Tracing.Trace("FileLeafRef: " + obj.FileLeafRef);
                    config.Tracing.Trace("content.File_Type: " + obj.File_Type);
                    config.Tracing.Trace("content.File_Size: " + obj.File_Size);
                    // An entry with a null or empty File_Type counts as a folder and anything else
                    // as a file. A null or empty File_Size becomes "", and the creation time, not
                    // the modification time, fills modified_on.
                    var gridDefination = new GridDefinition()
                    {
                        fileName = obj.FileLeafRef,
                        fileType = (string.IsNullOrEmpty(obj.File_Type) && string.IsNullOrWhiteSpace(obj.File_Type)) ? "folder" : "file",
                        isChecked = false,
                        path_display = obj.FileRef,
                        size = (!string.IsNullOrEmpty(obj.File_Size) || !string.IsNullOrWhiteSpace(obj.File_Size)) ? obj.File_Size : "",
                        modified_on = obj.CreatedOn
                    };
                    // Rows are added in reply order; no sorting happens here, unlike
                    // GenerateGridDefinition.
                    gridDefinition.Add(gridDefination);
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                // Deserialization or mapping failures are rethrown with the inner message
                // preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return gridDefinition;
        }

        /// <summary>
        /// Deletes the file uploadPath/oldName through _spo by tunnelling DELETE over POST.
        /// </summary>
        internal void DeleteFile(string uploadPath, string oldName, string newName, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "DeleteFile";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            Uri absoluteUri = null;
            string oldFilePath = string.Empty;
            string newFilepath = string.Empty;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }
                // Paths are joined with "/": uploadPath Lib and oldName a.pdf give Lib/a.pdf.
                oldFilePath = string.Format("{0}/{1}", uploadPath, oldName);
                newFilepath = string.Format("{0}/{1}", uploadPath, newName);

                // Quotes are doubled for the OData literal.
                oldFilePath = oldFilePath.Replace("'", "''");
                newFilepath = newFilepath.Replace("'", "''");

                // getfilebyserverrelativeurl addresses the file by its server-relative path.
                odataQuery = string.Format("_api/web/getfilebyserverrelativeurl('{0}')", oldFilePath);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The trimmed SiteUrl and the query are joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);

                // The shared digest authorises the delete.
                request.Headers.Add("X-RequestDigest", _digest);
                // X-HTTP-Method DELETE turns the POST into a delete, and the zero ContentLength
                // matches the null body.
                request.Headers.Add("X-HTTP-Method", "DELETE");
                request.ContentLength = 0;

                // The reply is not examined; the absence of an exception means the delete went
                // through.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the method returns as if the file had been
                        // deleted.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Bearer-token delete of uploadPath/oldName using a real HTTP DELETE.
        /// </summary>
        internal void App_DeleteFile(string uploadPath, string oldName, string newName, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_DeleteFile";


            string oldFilePath = string.Empty;

            string newFilepath = string.Empty;

            string responseAsString = string.Empty;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // Paths are joined with "/" just as in DeleteFile.
                oldFilePath = string.Format("{0}/{1}", uploadPath, oldName);
                newFilepath = string.Format("{0}/{1}", uploadPath, newName);

                oldFilePath = oldFilePath.Replace("'", "''");

                newFilepath = newFilepath.Replace("'", "''");

                // A "/" is put in front of the joined path, so uploadPath Lib gives '/Lib/a.pdf';
                // the path is not slash-trimmed first.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(connector.absolute_url + "/_api/web/getfilebyserverrelativeurl('/" + oldFilePath + "')");

                // A real DELETE verb is sent here, unlike the POST tunnelling in DeleteFile.
                request.Method = "DELETE";

                request.Accept = "application/json;odata=verbose";

                string absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // A fresh digest from the trimmed site URL authorises the delete.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, absoluteURL, string.Empty, config, ref traceLog));

                // Zero length, since DELETE carries no body.
                request.ContentLength = 0;

                // The reply body is read and discarded; success means no exception was raised.
                using (WebResponse response = request.GetResponse())
                {
                    Stream stream = response.GetResponseStream();

                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    responseAsString = reader.ReadToEnd();

                    response.Close();
                    reader.Close();
                }

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code the method returns as if the file had been
                        // deleted.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Creates a document library titled path with a bearer token and, when the service
        /// answers, deletes it again. It returns "true" for the full cycle and "false" otherwise.
        /// </summary>
        internal string App_CreateDocumentLibrary(Connector connector, string path, Config config, ref StringBuilder traceLog, string accessToken, string uploadPath = null, int count = 1)
        {
            #region Local Variables
            string functionName = "App_CreateDocumentLibrary";


            string appDigest = string.Empty, result = string.Empty;

            // Stays "false" unless the delete that follows creation returns "true".
            string folderAlreadyCreated = "false";
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // appDigest holds the trimmed site URL here, not a digest; the digest is fetched
                // below.
                appDigest = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // POST to the site's lists collection creates a new list.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(appDigest + "/_api/web/lists");

                request.Method = "POST";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // A fresh digest authorises the creation.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, appDigest, string.Empty, config, ref traceLog));

                // BaseTemplate 101, with Title and Description both set to path. The same path
                // string is then used as the server-relative folder URL in the delete that
                // follows.
                var content = new createDocumentLibrary()
                {
                    __metadata = new Metadata1 { type = "SP.List" },
                    BaseTemplate = 101,
                    Description = path,
                    Title = path
                };

                config.Tracing.Trace(string.Format("{0}: Create Document Library Metadata: {1}.", functionName, (content.Serialize<createDocumentLibrary>())));
                traceLog.AppendLine(string.Format("{0}: Create Document Library Metadata: {1}.", functionName, (content.Serialize<createDocumentLibrary>())));

                byte[] byteArray = Encoding.UTF8.GetBytes((content.Serialize<createDocumentLibrary>()));

                // Verbose OData JSON is sent, matching the __metadata wrapper in the body.
                request.ContentType = "application/json;odata=verbose";

                request.ContentLength = byteArray.Length;

                // Exceptions thrown by the inner handlers are raised inside the outer try, so the
                // outer general catch rethrows them with the same message.
                try
                {
                    // SendHttpRequestUsingToken returns the reply as a string.
                    result = HttpHelper.SendHttpRequestUsingToken(request, byteArray);

                    config.Tracing.Trace(string.Format("{0}: response: {1}.", functionName, result));
                    traceLog.AppendLine(string.Format("{0}: response: {1}.", functionName, result));

                    // Any non-empty reply counts as created, and the delete result becomes the
                    // return value.
                    if (!string.IsNullOrEmpty(result))
                    {
                        // App_DeleteDocumentLibrary returns "true" on success or an empty string
                        // when its error was swallowed, so the return value can also be "".
                        folderAlreadyCreated = App_DeleteDocumentLibrary(path, connector, config, ref traceLog, accessToken);

                        config.Tracing.Trace(string.Format("{0}: output: {1}.", functionName, folderAlreadyCreated));
                        traceLog.AppendLine(string.Format("{0}: output: {1}.", functionName, folderAlreadyCreated));


                    }
                }
                catch (WebException ex)
                {
                    using (WebResponse resp = ex.Response)
                    {
                        HttpWebResponse httpResponse = (HttpWebResponse)resp;

                        Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                        using (Stream data = resp.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();

                            RootObject erroreturn = text.Deserialize<RootObject>();

                            // With the swallowed code folderAlreadyCreated stays "false".
                            if (erroreturn.error.code != "-2130575293")
                            {
                                throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Inner non-web failures are traced and rethrown, and the outer general catch
                    // then rethrows them again.
                    config.Tracing.Trace(string.Format("{0}: Error: {1}.", functionName, ex.Message));
                    throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // The outer handler applies the same code rule to web errors raised before
                        // the inner try, such as the digest request.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            // "true", "false" or "" as described above.
            return folderAlreadyCreated;
        }

        /// <summary>
        /// Plain version of App_CreateDocumentLibrary: creates a library titled path through _spo
        /// and, when the service answers, deletes it again. It returns "true" for the full cycle
        /// and "false" otherwise.
        /// </summary>
        internal string CreateDocumentLibrary(Connector connector, string path, Config config, ref StringBuilder traceLog, string uploadPath = null, int count = 1)
        {
            #region Local Variables
            string functionName = "CreateDocumentLibrary";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            string result = string.Empty;
            Uri absoluteUri = null;
            // Stays "false" unless DeleteDocumentLibrary returns "true".
            string folderAlreadyCreated = "false";
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));
                // SiteUri is used only if _spo still has to be built.
                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // The site's lists collection, to which a POST adds a list.
                odataQuery = "_api/web/lists";

                // BaseTemplate 101, with Title and Description both set to path;
                // DeleteDocumentLibrary later addresses the same path as a folder URL.
                var content = new createDocumentLibrary()
                {
                    __metadata = new Metadata1 { type = "SP.List" },
                    BaseTemplate = 101,
                    Description = path,
                    Title = path
                };

                config.Tracing.Trace(string.Format("{0}: Create Document Library Metadata: {1}", functionName, (content.Serialize<createDocumentLibrary>())));

                // The JSON body is serialized once more for the byte array; the trace calls
                // serialize it separately.
                byteArray = Encoding.UTF8.GetBytes((content.Serialize<createDocumentLibrary>()));

                traceLog.AppendLine(string.Format("{0}: Create Document Library Metadata: {1}.", functionName, (content.Serialize<createDocumentLibrary>())));

                // The shared digest is fetched only if no earlier plain call fetched it.
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;

                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The target is _spo.SiteUrl followed by "/" and the lists query.
                absoluteUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);
                // The reply bytes are decoded so their presence can be checked below.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
                result = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                config.Tracing.Trace(string.Format("{0}: response: {1}.", functionName, result));
                traceLog.AppendLine(string.Format("{0}: response: {1}.", functionName, result));

                // A non-empty reply counts as created.
                if (!string.IsNullOrEmpty(result))
                {
                    // The delete result, "true" or "false", becomes the return value.
                    folderAlreadyCreated = DeleteDocumentLibrary(connector, config, ref traceLog, path);

                    config.Tracing.Trace(string.Format("{0}: output: {1}.", functionName, folderAlreadyCreated));
                    traceLog.AppendLine(string.Format("{0}: output: {1}.", functionName, folderAlreadyCreated));
                }

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code "false" is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            // "true" only when the library was both created and deleted.
            return folderAlreadyCreated;
        }

        /// <summary>
        /// Variant of DoesPathExist used by Authenticate. It follows the same true-on-success,
        /// false-on-error rule, expands Files and Folders, and traces only to config.Tracing.
        /// </summary>
        internal bool DoesPathExist(string path, Connector connector, Config config)
        {
            #region Local Variables
            string functionName = "DoesPathExist";
            // Starts as true and is set to false only by the catch blocks.
            bool exists = true;

            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            Uri absoluteUri = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));

                SiteUri = new Uri(connector.absolute_url);

                // Builds the shared _spo on first use, without touching traceLog.
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }
                config.Tracing.Trace(string.Format("{0}:path.", functionName) + path);
                // Quotes are doubled for the OData literal.
                path = path.Replace("'", "''");
                // $expand=Files,Folders makes the reply larger but does not change the existence
                // test.
                odataQuery = string.Format("/_api/web/getFolderByServerRelativeUrl('{0}')?$expand=Files,Folders", path);
                config.Tracing.Trace(string.Format("{0}:odataQuery.", functionName) + odataQuery);

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                // The query starts with "/", so it is appended to _spo.SiteUrl with no separator.
                absoluteUri = new Uri(string.Format("{0}{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);
                // The reply is not read; completing the GET is enough for true.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);
            }
            catch (WebException ex)
            {
                config.Tracing.Trace(string.Format("Exited 1 from {0}.", functionName));
                var httpResponse = ex.Response as HttpWebResponse;
                config.Tracing.Trace((ex.InnerException != null && ex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, httpResponse.StatusDescription) : string.Format("{0}: Status Description: {1}", ex.Message, httpResponse.StatusDescription));
                // A web failure is traced with its status description and reported as false.
                exists = false;
            }
            catch (Exception ex)
            {
                // Non-web failures are also reported as false rather than thrown.
                exists = false;
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
            }

            return exists;
        }

        /// <summary>
        /// Deletes the folder or library at folderPath through _spo by tunnelling DELETE over POST.
        /// It returns "true" when the request completes and "false" when the service error was
        /// swallowed.
        /// </summary>
        internal string DeleteDocumentLibrary(Connector connector, Config config, ref StringBuilder traceLog, string folderPath)
        {
            #region Local Variables
            string functionName = "DeleteDocumentLibrary";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            string result = string.Empty;

            Uri absoluteUri = null;
            // Becomes "true" only after the delete request returns.
            string folderAlreadyCreated = "false";
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // Quotes are doubled for the OData literal.
                folderPath = folderPath.Replace("'", "''");
                // The folder is addressed by its server-relative URL, the same string
                // CreateDocumentLibrary used as the title.
                odataQuery = string.Format("/_api/web/getFolderByServerRelativeUrl('{0}')?$expand=Files,Folders", folderPath);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }


                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                // The query starts with "/" and is joined with another "/" after the trimmed
                // SiteUrl.
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                // The shared digest authorises the delete.
                request.Headers.Add("X-RequestDigest", _digest);
                // X-HTTP-Method DELETE with a zero-length body turns the POST into a delete.
                request.Headers.Add("X-HTTP-Method", "DELETE");
                request.ContentLength = 0;

                // null is passed as the body, matching the zero ContentLength.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);

                result = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);
                // Any completed request counts as deleted, whatever the reply says.
                folderAlreadyCreated = "true";

                config.Tracing.Trace(string.Format("{0}: response: {1}.", functionName, result));
                traceLog.AppendLine(string.Format("{0}: response: {1}.", functionName, result));
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code "false" is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            // "true" or "false"; other errors have already been thrown.
            return folderAlreadyCreated;
        }

        /// <summary>
        /// Bearer-token version of DeleteDocumentLibrary using a real HTTP DELETE. It returns
        /// "true" on success and an empty string when the service error was swallowed.
        /// </summary>
        internal string App_DeleteDocumentLibrary(string filePath, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_DeleteDocumentLibrary";
            string result = string.Empty;

            string appDigest = string.Empty;
            // Starts empty rather than "false", so callers can see "" on the swallowed-error path.
            string folderAlreadyCreated = string.Empty;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // appDigest holds the trimmed site URL here, not a digest.
                appDigest = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                config.Tracing.Trace(string.Format("{0} :AbsoluteURL: {1}.", functionName, appDigest));
                traceLog.AppendLine(string.Format("{0} :AbsoluteURL: {1}.", functionName, appDigest));

                // filePath goes into the quoted literal as given, without the quote doubling other
                // methods apply, so callers pass it already escaped.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(string.Format("{0}/_api/web/getFolderByServerRelativeUrl('{1}')?$expand=Files,Folders", appDigest, filePath));

                // A real DELETE verb, not POST tunnelling.
                request.Method = "DELETE";

                request.Accept = "application/json;odata=verbose";

                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                // A fresh digest authorises the delete.
                request.Headers.Add("X-RequestDigest", GetAppDigest(accessToken, appDigest, string.Empty, config, ref traceLog));

                request.ContentLength = 0;

                // SendHttpRequestUsingToken sends the bodyless DELETE and returns the reply text.
                result = HttpHelper.SendHttpRequestUsingToken(request, null);

                // Any completed request counts as deleted.
                folderAlreadyCreated = "true";

                config.Tracing.Trace(string.Format("{0}: response: {1}.", functionName, result));
                traceLog.AppendLine(string.Format("{0}: response: {1}.", functionName, result));
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code "" is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            // "true" or "".
            return folderAlreadyCreated;
        }

        /// <summary>
        /// Builds a view link without calling the service. The file's site URL plus "?web=1" is
        /// wrapped in the JSON shape of a share-link reply and deserialized into FileMetadata, so
        /// callers read it from d.ShareLink.sharingLinkInfo.Url.
        /// </summary>
        internal FileMetadata ViewFile(string path, string newName, Connector connector, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "ViewFile";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            string absoluteURL = string.Empty;


            Uri absoluteUri = null;
            FileMetadata fileMetadata = null;
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));
                // The trimmed site URL is the base of the link.
                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);
                // Site and path are joined with "/": site S and path Lib/a.pdf give
                // S/Lib/a.pdf?web=1.
                string fileurl = absoluteURL + "/" + path + "?web=1";

                config.Tracing.Trace(string.Format("{0}: fileurl: {1}.", functionName, fileurl));
                traceLog.AppendLine(string.Format("{0}: fileurl: {1}.", functionName, fileurl));

                // The URL is placed into the JSON text unescaped, so path must not contain
                // characters that JSON needs escaped, such as a double quote or a backslash.
                string SharedUrl = "{\"d\":{\"ShareLink\":{\"sharingLinkInfo\":{\"Url\":\"" + fileurl + "\"}}}}";

                config.Tracing.Trace(string.Format("{0}: sharedUrl: {1}.", functionName, SharedUrl));
                traceLog.AppendLine(string.Format("{0}: sharedUrl: {1}.", functionName, SharedUrl));

                // Deserializing the built text gives the same object shape a service reply would
                // produce.
                fileMetadata = SharedUrl.Deserialize<FileMetadata>();
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code null is returned, because fileMetadata is
                        // assigned only at the end of the try.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return fileMetadata;
        }

        /// <summary>
        /// Same link building as ViewFile, returning the same FileMetadata shape; no request is
        /// sent.
        /// </summary>
        internal FileMetadata App_ViewFile(string path, string newName, Connector connector, Config config, ref StringBuilder traceLog, string accessToken)
        {
            #region Local Variables
            string functionName = "App_ViewFile";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;


            Uri absoluteUri = null;
            FileMetadata fileMetadata = null;
            string absoluteURL = string.Empty;

            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                SiteUri = new Uri(connector.absolute_url);

                // The trimmed site URL is the base of the link.
                absoluteURL = Utility.RemoveTrailingSlash(connector.absolute_url, config, ref traceLog);

                // Site and path are joined with "/", with ?web=1 appended.
                String fileurl = absoluteURL + "/" + path + "?web=1";

                config.Tracing.Trace(string.Format("{0}: fileurl: {1}.", functionName, fileurl));
                traceLog.AppendLine(string.Format("{0}: fileurl: {1}.", functionName, fileurl));

                // The same hand-built JSON text as ViewFile; path must not contain characters that
                // JSON needs escaped.
                string SharedUrl = "{\"d\":{\"ShareLink\":{\"sharingLinkInfo\":{\"Url\":\"" + fileurl + "\"}}}}";

                config.Tracing.Trace(string.Format("{0}: sharedUrl: {1}.", functionName, SharedUrl));
                traceLog.AppendLine(string.Format("{0}: sharedUrl: {1}.", functionName, SharedUrl));

                // Deserializing gives callers the link at d.ShareLink.sharingLinkInfo.Url.
                fileMetadata = SharedUrl.Deserialize<FileMetadata>();
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                traceLog.AppendLine(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return fileMetadata;
        }

        /// <summary>
        /// Creates a SharePoint group and removes it again to verify access
        /// </summary>
        /// <param name="connector">The <see cref="Connector"/> instance containing credentials for logging to SharePoint</param>
        /// <param name="groupName">The name of the group to create</param>
        /// <param name="config">The <see cref="Config"/> instance containing configurations specified</param>
        /// <returns>Returns "true" when the group was created and removed, otherwise "false"</returns>
        /// <exception cref="InvalidPluginExecutionException"></exception>
        internal string CreateGroup(Connector connector, string groupName, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "CreateGroup";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;

            string result = string.Empty;
            Uri absoluteUri = null;
            // Stays "false" unless the group is created and DeleteGroup returns "true".
            string folderAlreadyCreated = "false";
            GroupMetadata root = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));
                // SiteUri is used only if _spo still has to be built.
                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // POST to the site's sitegroups collection creates a group.
                odataQuery = "_api/web/sitegroups";

                // SP.Group with Title and Description both set to groupName.
                var content = new CreateGroupMetadata()
                {
                    __metadata = new Metadata1 { type = "SP.Group" },
                    Title = groupName,
                    Description = groupName
                };

                config.Tracing.Trace(string.Format("{0}: Create Group Metadata: {1}", functionName, (content.Serialize<CreateGroupMetadata>())));
                // The JSON body is serialized once more for the byte array.
                byteArray = Encoding.UTF8.GetBytes((content.Serialize<CreateGroupMetadata>()));

                traceLog.AppendLine(string.Format("{0}: Create Group Metadata: {1}.", functionName, (content.Serialize<CreateGroupMetadata>())));

                config.Tracing.Trace(string.Format("Group content :{0}", byteArray));

                // The shared digest is fetched only if no earlier plain call fetched it.
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;

                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);
                absoluteUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", functionName, absoluteUri.AbsoluteUri));
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);
                // The POST goes through _spo with the shared digest.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);

                config.Tracing.Trace(string.Format("{0}: group result: {1}", functionName, response));
                traceLog.AppendLine(string.Format("{0}: group result: {1}.", functionName, response));

                // The reply bytes are decoded so the created group's id can be read.
                result = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);
                // The created group's id is read from d.Id.
                root = result.Deserialize<GroupMetadata>();

                config.Tracing.Trace(string.Format("{0}: response: {1}.", functionName, result));
                traceLog.AppendLine(string.Format("{0}: response: {1}.", functionName, result));

                // A non-empty reply counts as created.
                if (!string.IsNullOrEmpty(result))
                {
                    folderAlreadyCreated = "true";

                    // The interim "true" is replaced by DeleteGroup's answer. Convert.ToInt32
                    // throws on a non-numeric id, and the general catch rethrows that.
                    folderAlreadyCreated = DeleteGroup(connector, Convert.ToInt32(root.d.Id), config, ref traceLog);

                    config.Tracing.Trace(string.Format("{0}: output: {1}.", functionName, folderAlreadyCreated));
                    traceLog.AppendLine(string.Format("{0}: output: {1}.", functionName, folderAlreadyCreated));
                }

            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code "false" is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            // "true" only when the delete also returned content.
            return folderAlreadyCreated;
        }

        /// <summary>
        /// Deletes a SharePoint group by its id
        /// </summary>
        /// <param name="connector">The <see cref="Connector"/> instance containing credentials for logging to SharePoint</param>
        /// <param name="groupId">The id of the group to delete</param>
        /// <param name="config">The <see cref="Config"/> instance containing configurations specified</param>
        /// <returns>Returns "true" when the service answered the delete request, otherwise "false"</returns>
        /// <exception cref="InvalidPluginExecutionException"></exception>
        internal string DeleteGroup(Connector connector, int groupId, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "DeleteGroup";
            Uri SiteUri = null;
            string odataQuery = string.Empty;
            byte[] byteArray = null;
            string result = string.Empty;

            Uri absoluteUri = null;
            // Becomes "true" only when the delete reply has content.
            string folderAlreadyCreated = "false";
            #endregion
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // SiteUri is used only if _spo still has to be built.
                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // removebyid is given the id inside quotes, for example removebyid('17').
                odataQuery = string.Format("_api/web/sitegroups/removebyid('{0}')", groupId);

                config.Tracing.Trace(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));
                traceLog.AppendLine(string.Format("{0}: ODataQuery: {1}.", functionName, odataQuery));

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _digest is null.", functionName));
                    // The shared digest is fetched here if no earlier plain call fetched it.
                    _digest = _spo.GetRequestDigest();
                }


                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config, ref traceLog);

                // The trimmed SiteUrl and the query are joined with "/".
                absoluteUri = new Uri(string.Format("{0}/{1}", url, odataQuery));

                config.Tracing.Trace(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));
                traceLog.AppendLine(string.Format("{0}: URL: {1}.", functionName, absoluteUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", _digest);
                // X-HTTP-Method DELETE with a zero-length body turns the POST into a delete.
                request.Headers.Add("X-HTTP-Method", "DELETE");
                request.ContentLength = 0;

                // null is passed as the body, matching the zero ContentLength.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "POST", byteArray, request, _spo);
                result = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);
                // A reply with any content counts as removed; an empty reply leaves "false".
                if (result.Length > 0)
                {
                    folderAlreadyCreated = "true";
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code "false" is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            return folderAlreadyCreated;
        }

        /// <summary>
        /// Retrieves Groups
        /// </summary>
        /// <param name="connector">The <see cref="Connector"/> instance containing credentials for logging to SharePoint</param>
        /// <param name="groupName">groupName</param>
        /// <param name="config">The <see cref="Config"/> instance containing configurations specified</param>
        /// <returns>Returns the id of the first group whose title starts with the given name, or 0 when none exists</returns>
        /// <exception cref="InvalidPluginExecutionException"></exception>
        internal int RetrieveGroups(Connector connector, string groupName, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "RetrieveGroups";

            Uri SiteUri = null;

            // 0 means no matching group, both for Authenticate's loop and on the swallowed-error
            // path.
            int groupId = 0;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", functionName));
                traceLog.AppendLine(string.Format("Inside {0}", functionName));

                // SiteUri is used only if _spo still has to be built.
                SiteUri = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", functionName));
                    traceLog.AppendLine(string.Format("{0}: _spo is null.", functionName));
                    _spo = SpoAuthUtility.Create(SiteUri, _id, System.Net.WebUtility.HtmlEncode(_secret), false);
                }

                // groupName is inserted without quote doubling, so a name containing ' must be
                // escaped by the caller. startswith also matches longer titles: 'Team' finds 'Team
                // A'.
                string oDataQuery = "_api/web/sitegroups?$filter=startswith(Title,'" + groupName + "')";
                byte[] byteArray = null;

                string digest = null;
                // Unlike the other plain methods, a new digest is requested on every call instead
                // of using _digest.
                if (digest == null) digest = _spo.GetRequestDigest();

                // _spo.SiteUrl and the query are joined with "/".
                Uri absoluteUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, oDataQuery));

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUri);
                request.Headers.Add("X-RequestDigest", digest);
                // A GET with no body.
                byte[] response = HttpHelper.SendODataJsonRequest(absoluteUri, "GET", byteArray, request, _spo);
                string jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);
                // The reply is parsed as RootObjectGroup, whose d.results lists the matching
                // groups.
                RootObjectGroup rootObjectGroup = jsonResponse.Deserialize<RootObjectGroup>();

                // Only the first match is used. With no match the id stays 0, which ends
                // Authenticate's delete loop.
                if (rootObjectGroup.d.results.Count > 0)
                {
                    // The first group's Id, in the order the service lists them.
                    groupId = rootObjectGroup.d.results[0].Id;
                }
            }

            catch (WebException ex)
            {
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        RootObject erroreturn = text.Deserialize<RootObject>();

                        // With the swallowed code 0 is returned.
                        if (erroreturn.error.code != "-2130575293")
                        {
                            throw new InvalidPluginExecutionException(erroreturn.error.message.value);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }

            // A group id, or 0 when none matched.
            return groupId;
        }

        #endregion

        #region Tokens

        /// <summary>
        /// Method to generate Tokens
        /// </summary>
        /// <param name="connector">The <see cref="Connector"/> instance containing Client details</param>
        /// <param name="dataToPost">The data to be posted</param>
        /// <param name="tenant_id">Tenant Id of the current user</param>
        /// <param name="config">The <see cref="Config"/> instance containing configuration settings</param>
        /// <returns>Returns <see cref="TokensParam"/> instance containing newly generated tokens.</returns>
        /// <exception cref="InvalidPluginExecutionException"></exception>
        internal TokensParam GetTokens(Connector connector, string dataToPost, string tenant_id, Config config, ref StringBuilder traceLog)
        {
            #region Local Variables
            string functionName = "GetTokens";
            string jsonResponse = string.Empty;
            // Stays null unless the token reply is parsed, so callers that read tokens must handle
            // a failed call.
            TokensParam tokensParam = null;
            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));
                // dataToPost is sent as its UTF-8 bytes, already URL-encoded by the caller.
                byte[] postBytes = Encoding.UTF8.GetBytes(dataToPost);
                // Token endpoint: Hosts.Login + "/" + tenant_id + "/oauth2/token".
                Uri callURI = new Uri(Hosts.Login + "/" + tenant_id + "/oauth2/token");

                config.Tracing.Trace(string.Format("{0}: url {1}.", functionName, callURI));
                traceLog.AppendLine(string.Format("{0} url {1}.", functionName, callURI));

                // The login request is created from the same Uri.
                HttpWebRequest request2Login = (HttpWebRequest)HttpWebRequest.Create(callURI);
                // Form encoding matches the key=value body built by App_Authenticate.
                request2Login.ContentType = "application/x-www-form-urlencoded";

                config.Tracing.Trace(string.Format("{0}: Request Created.", functionName));
                traceLog.AppendLine(string.Format("{0} Request Created.", functionName));

                // HttpHelper.SendODataJsonRequestForTokens posts the form and returns the reply
                // bytes.
                byte[] response = HttpHelper.SendODataJsonRequestForTokens(callURI, "POST", postBytes, request2Login, null, config);

                jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // The reply JSON fills a TokensParam carrying access_token and refresh_token.
                tokensParam = jsonResponse.Deserialize<TokensParam>();
            }

            catch (WebException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0} WebException.", functionName));
                // On an HTTP failure the error body is read and rethrown as a plain Exception
                // whose message is the raw text.
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        var erroreturn = text.Deserialize<Error>();
                        // Thrown from this handler, it leaves the method without passing through
                        // the general catch; App_Authenticate searches this text for the
                        // already-redeemed phrase.
                        throw new Exception(text);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0} Exception.", functionName));

                // Non-web failures are rethrown as InvalidPluginExecutionException with the inner
                // message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
            return tokensParam;
        }

        #endregion

        #region Common Methods

        /// <summary>
        /// Asks the site's /_api/contextinfo endpoint for a form digest with a bearer token and
        /// returns FormDigestValue. The App_ methods call it once per request and put the value in
        /// X-RequestDigest.
        /// </summary>
        public string GetAppDigest(string accessToken, string sharePointSite, string relativePath, Config config, ref StringBuilder traceLog)
        {
            string functionName = "GetAppDigest";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", functionName));
                traceLog.AppendLine(string.Format("Inside {0}.", functionName));

                // contextinfo is appended directly to sharePointSite, so the site URL passed in
                // must not end with "/".
                string urlTemplate = "/_api/contextinfo";

                byte[] postBytes = null;
                Uri uri = new Uri(string.Format("{0}{1}", sharePointSite, urlTemplate));

                config.Tracing.Trace(string.Format("{0}: url - {1}.", functionName, uri));
                traceLog.AppendLine(string.Format("{0} url - {1}.", functionName, uri));

                // The request is created from the same address as uri.
                var request = (HttpWebRequest)WebRequest.Create(sharePointSite + "/_api/contextinfo");

                // Only the bearer token authenticates this request; no digest exists yet.
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);

                traceLog.AppendLine(string.Format("{0} webRequest Created.", functionName));
                // An empty POST (postBytes is null) is sent to contextinfo.
                var response = HttpHelper.SendODataJsonRequestNew(uri, "POST", postBytes, request, null, config, null, "");

                config.Tracing.Trace(string.Format("{0}: SendODataJsonRequest Sent.", functionName));
                traceLog.AppendLine(string.Format("{0} SendODataJsonRequest Sent.", functionName));

                // The reply bytes are decoded as UTF-8 before parsing.
                string jsonResponse = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

                // The reply is parsed with the AppDigest type from WorkFlows.BusinessEntity.
                var digest = jsonResponse.Deserialize<WorkFlows.BusinessEntity.AppDigest>();

                config.Tracing.Trace(string.Format("{0}: response - {1}.", functionName, jsonResponse));
                traceLog.AppendLine(string.Format("{0} response - {1}.", functionName, jsonResponse));

                // The digest sits at d.GetContextWebInformation.FormDigestValue in the verbose
                // reply.
                return digest.d.GetContextWebInformation.FormDigestValue;

            }

            catch (WebException ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0} WebException.", functionName));
                // On an HTTP failure the raw error body is rethrown as a plain Exception, which
                // leaves the method without passing through the general catch.
                using (WebResponse resp = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)resp;

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = resp.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();

                        var erroreturn = text.Deserialize<Error>();
                        throw new Exception(text);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0} Exception.", functionName));

                // Non-web failures, such as a reply without the expected fields, are rethrown with
                // the inner message preferred.
                throw new InvalidPluginExecutionException((ex.InnerException != null && ex.InnerException.Message != null) ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Reads all content of a Stream
        /// </summary>
        /// <param name="stream">The Stream instance</param>
        /// <returns>Returns all content of the stream as a byte array</returns>
        public static byte[] ReadToEnd(System.IO.Stream stream)
        {
            // Remembers the caller's position so the finally block can restore it; when the stream
            // can seek, the read always starts at 0.
            long originalPosition = 0;

            // Non-seekable streams are read from their current position and are left wherever
            // reading ends.
            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                // Rewinding means the whole stream is returned even if the caller had already read
                // part of it.
                stream.Position = 0;
            }

            try
            {
                // Initial 4096-byte buffer; it grows only when it fills and another byte is still
                // available.
                byte[] readBuffer = new byte[4096];

                // Count of bytes stored so far; it is also the offset where the next Read writes.
                int totalBytesRead = 0;
                int bytesRead;

                // Each Read fills the free space after totalBytesRead, and the loop ends when Read
                // returns 0. With exactly 4096 bytes, the probe finds no more data, the next Read
                // asks for 0 bytes and returns 0, and the full buffer is returned as is.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    // A full buffer is the only moment a probe is needed.
                    if (totalBytesRead == readBuffer.Length)
                    {
                        // The one-byte probe tells a full buffer apart from the end of the stream
                        // without growing the buffer for nothing.
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            // Doubles the size and copies what was read. For a 5000-byte stream
                            // the buffer grows to 8192 holding 4097 bytes, the next Read adds 903,
                            // and the result is trimmed to 5000.
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            // The probed byte goes right after the copied data, so no byte is
                            // lost.
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            // Counts the probed byte, so the next Read writes after it.
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // Trims to the exact count; an empty stream returns a zero-length array.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                // Runs even if Read throws, so a seekable stream is put back at the position it
                // had on entry.
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }

        #endregion
    }
}
