/*
 * Creates folders, checks whether a folder exists and uploads files on a SharePoint site through
 * its REST API, in two variants. The plain methods sign in through SpoAuthUtility with a user name
 * and decrypted password, and they send a cached form digest with each request. The App_ methods
 * send the decrypted secret as a bearer token instead. The SpoAuthUtility session and the digest
 * are built on first need and reused by later calls on the same instance. When a folder cannot be
 * created, the code creates each folder on its trail by recursion, with a depth limit; a failed
 * upload is retried once under a timestamped name.
 */
using Solralia.Attach2Dynamics.Plugins.BusinessEntity;
using Solralia;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Solralia.Attach2Dynamics.Plugins.Helper
{
    class SPService
    {
        /// <summary>
        /// User name passed to SpoAuthUtility.Create; it stays empty when the one-argument
        /// constructor is used.
        /// </summary>
        string _id = string.Empty;
        /// <summary>
        /// Decrypted credential: the SpoAuthUtility methods use it as the password, and the App_
        /// methods send it as the bearer token.
        /// </summary>
        string _secret = string.Empty;
        string _siteUrl = string.Empty;

        /// <summary>
        /// Built on the first call to CreateFolder, DoesPathExist or UploadFile and then reused, so
        /// later calls keep using its SiteUrl even when they pass a connector with a different
        /// absolute_url.
        /// </summary>
        SpoAuthUtility _spo = null;
        /// <summary>
        /// Form digest sent as X-RequestDigest; it is fetched once from _spo and kept for the life
        /// of the instance.
        /// </summary>
        string _digest = null;

        #region Constructors

        /// <summary>
        /// Decrypts the password once here; every later request uses the decrypted value.
        /// </summary>
        internal SPService(string username, string password)
        {
            Decryption dec = new Decryption();

            _id = username;
            _secret = dec.decryptKey(password);
        }

        /// <summary>
        /// Sets only the secret and leaves _id empty, which is enough for the App_ methods because
        /// they authenticate with the bearer token alone.
        /// </summary>
        internal SPService(string password)
        {
            Decryption dec = new Decryption();            

            _secret = dec.decryptKey(password);
        }
        #endregion

        #region SharePoint

        /// <summary>
        /// Posts an SP.Folder with ServerRelativeUrl set to path. On a WebException it rebuilds the
        /// folders along formattedFolderPath under uploadPath by recursion, and count limits how
        /// deep that recursion goes.
        /// </summary>
        internal void CreateFolder(Connector connector, string path, string formattedFolderPath, PluginConfig config, string uploadPath = null, int count = 1)
        {
            #region Declarations

            string methodName = "CreateFolder";

            Uri site = null;

            string listItemsRestQuery = string.Empty;

            byte[] bytes = null;

            Uri pagingUri = null;

            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                // The connector URL only matters when the session does not exist yet; once _spo is
                // set, the request URL comes from _spo.SiteUrl.
                site = new Uri(connector.absolute_url);

                   if(_spo == null)
                    {
                        config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                        _spo = SpoAuthUtility.Create(site, _id, _secret, false);
                    }

                listItemsRestQuery = "_api/web/folders";

                CreateFolderMetadata folderMetadata = new CreateFolderMetadata()
                {
                    __metadata = new Metadata1
                    {
                        type = "SP.Folder"
                    },
                    ServerRelativeUrl = path
                };

                config.Tracing.Trace(string.Format("{0}: Create Folder Metadata: {1}", methodName, folderMetadata.Serialize()));

                bytes = Encoding.ASCII.GetBytes(folderMetadata.Serialize());

                // We need to obtain form digest value to post json data, this step is required.
                if(_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    // SharePoint rejects a REST POST without a valid digest, so the digest must be
                    // obtained before the request is sent.
                    _digest = _spo.GetRequestDigest();
                }

                string url = _spo.SiteUrl.OriginalString;
                url = Utility.RemoveTrailingSlash(url, config);
                //Create paging url
                pagingUri = new Uri(string.Format("{0}/{1}",_spo.SiteUrl, listItemsRestQuery));
                // The URL is built by joining with a slash, so it comes out as
                // <SiteUrl>/_api/web/folders.
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, pagingUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pagingUri);
                request.Headers.Add("X-RequestDigest", _digest);
                // The HTTP call throws a WebException for a failed request, and that exception
                // drives the folder-trail handling in the catch below.
                var responseByte = HttpHelper.SendODataJsonRequest(pagingUri, "POST", bytes, request, _spo, null, "");
            }
            catch (WebException webex)
            {
                HttpWebResponse response = webex.Response as HttpWebResponse;
                // count begins at 1 and goes up by one per nested call. A failure while count is 1
                // through 10 recurses, and a failure at 11 throws, so at most eleven nested calls
                // are made.
                if (count < 11)
                {
                    config.Tracing.Trace(string.Format("{0}: Current Count: {1}", methodName, count));
                    // Each trail entry is created as its own folder below uploadPath, so parent
                    // folders that are missing get created by the nested calls.
                    string[] folders = Utility.CreateFolderTrail(formattedFolderPath, config);
                    foreach (string folder in folders)
                    {
                        Utility.RemoveTrailingSlash(uploadPath, config);
                        Utility.RemoveStartingSlash(uploadPath, config);
                        Utility.RemoveStartingSlash(folder, config);

                        // For example, uploadPath "Shared Documents" and folder "Accounts" give
                        // the path "Shared Documents/Accounts".
                        path = string.Format("{0}/{1}", uploadPath, folder);
                        Utility.RemoveTrailingSlash(path, config);
                        config.Tracing.Trace(string.Format("{0}:Path: {1}", methodName, path));

                        // The nested call receives the single folder as its formatted path. An
                        // exception thrown from inside this catch is not caught by the catch
                        // (Exception) below, so it reaches the caller unchanged.
                        CreateFolder(connector, path, folder, config, uploadPath, count + 1);
                    }
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    // The message prefers the inner exception's text. It adds the HTTP status
                    // description when a response exists, and otherwise the WebExceptionStatus
                    // name.
                    throw new InvalidPluginExecutionException((webex.InnerException != null && webex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", webex.InnerException.Message, response != null ? response.StatusDescription : webex.Status.ToString()) : string.Format("{0}: Status Description: {1}", webex.Message, response != null ? response.StatusDescription : webex.Status.ToString()));
                }
            }
            catch (Exception exc)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                // Any other failure, such as a malformed connector URL, is wrapped for the plugin
                // host, and no retry is made.
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null) ? exc.InnerException.Message : exc.Message);
            }
        }

        /// <summary>
        /// Bearer-token variant of CreateFolder. It builds the request by hand, needs no session or
        /// digest, and uses the same recursive handling on failure.
        /// </summary>
        internal void App_CreateFolder(Connector connector, string path, string formattedFolderPath, PluginConfig config, string uploadPath = null, int count = 1)
        {
            #region Declarations

            string methodName = "App_CreateFolder";

            #endregion

            #region Declarations

            string url = string.Empty;

            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                // The trailing slash is stripped so that appending "/_api/web/folders" does not
                // produce a double slash.
                url = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + ("/_api/web/folders"));
                request.Method = "POST";
                request.Accept = "application/json;odata=verbose";
                // The decrypted secret is used directly as the OAuth bearer token.
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _secret);


                //put json data to a byteArray begin
                var myDataItem = new CreateFolderMetadata()
                {
                    __metadata = new Metadata1
                    {
                        type = "SP.Folder"
                    },
                    ServerRelativeUrl = path
                };


                config.Tracing.Trace(string.Format("{0}: Create Folder Metadata: {1}", methodName, myDataItem.Serialize()));

                byte[] byteArray = Encoding.ASCII.GetBytes(myDataItem.Serialize());
                //put json data to a byteArray end


                request.ContentType = "application/json;odata=verbose";
                // ContentLength must equal the body's byte count, which here is the ASCII length
                // of the serialized metadata.
                request.ContentLength = byteArray.Length;

                // A failure here surfaces as a WebException and enters the recursion below.
                string status = HttpHelper.SendHttpRequestUsingToken(request, byteArray);
            }
            catch (WebException webex)
            {
                HttpWebResponse response = webex.Response as HttpWebResponse;
                // The same limit as CreateFolder applies: a failure at count 11 throws instead of
                // recursing again.
                if (count < 11)
                {
                    config.Tracing.Trace(string.Format("{0}: Current Count: {1}", methodName, count));
                    string[] folders = Utility.CreateFolderTrail(formattedFolderPath, config);
                    foreach (string folder in folders)
                    {
                        Utility.RemoveTrailingSlash(uploadPath, config);
                        Utility.RemoveStartingSlash(uploadPath, config);
                        Utility.RemoveStartingSlash(folder, config);

                        path = string.Format("{0}/{1}", uploadPath, folder);
                        Utility.RemoveTrailingSlash(path, config);
                        config.Tracing.Trace(string.Format("{0}:Path: {1}", methodName, path));

                        // Recursion stays in the App_ variant, so nested attempts also
                        // authenticate with the bearer token.
                        App_CreateFolder(connector, path, folder, config, uploadPath, count + 1);
                    }
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    // The message is built the same way as in CreateFolder: inner exception text
                    // first, then the HTTP status description or the WebExceptionStatus name.
                    throw new InvalidPluginExecutionException((webex.InnerException != null && webex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", webex.InnerException.Message, response != null ? response.StatusDescription : webex.Status.ToString()) : string.Format("{0}: Status Description: {1}", webex.Message, response != null ? response.StatusDescription : webex.Status.ToString()));
                }
            }
            catch (Exception exc)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null) ? exc.InnerException.Message : exc.Message);
            }
        }

        /// <summary>
        /// Returns true when the GET for the folder succeeds. Any WebException makes it return
        /// false: a missing folder, but also an authorization or network failure. Other exceptions
        /// are rethrown.
        /// </summary>
        internal bool DoesPathExist(string path, Connector connector, PluginConfig config)
        {
            #region Declarations

            string methodName = "DoesPathExist";

            bool isExists = true;

            Uri site = null;

            string listItemsRestQuery = string.Empty;

            byte[] bytes = null;

            Uri pagingUri = null;

            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                site = new Uri(connector.absolute_url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(site, _id, _secret, false);
                }

                // Single quotes are doubled to escape them inside the OData string literal; for
                // example, "O'Brien Files" becomes "O''Brien Files".
                path = path.Replace("'", "''");
                // Expanding Files and Folders makes the server resolve the folder's contents, so a
                // successful response means the folder exists.
                listItemsRestQuery = string.Format("/_api/web/getFolderByServerRelativeUrl('{0}')?$expand=Files,Folders", path);

                if (_digest == null) 
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    // A GET does not need the digest, but fetching it here caches it for any later
                    // POST on this instance.
                    _digest = _spo.GetRequestDigest();
                }

                //Create paging url
                pagingUri = new Uri(string.Format("{0}{1}", _spo.SiteUrl, listItemsRestQuery));
                config.Tracing.Trace(string.Format("{0}: URL: {1}.", methodName, pagingUri.AbsoluteUri));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pagingUri);
                request.Headers.Add("X-RequestDigest", _digest);
               // The GET is sent with a null body, since bytes is never assigned in this method.
               var responseByte = HttpHelper.SendODataJsonRequest(pagingUri, "GET", bytes, request, _spo, null, ""); 
            }
            catch (WebException webex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                HttpWebResponse response = webex.Response as HttpWebResponse;
                config.Tracing.Trace((webex.InnerException != null && webex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", webex.InnerException.Message, response != null ? response.StatusDescription : webex.Status.ToString()) : string.Format("{0}: Status Description: {1}", webex.Message, response != null ? response.StatusDescription : webex.Status.ToString()));
                // The failure is traced but not rethrown, so the caller sees only false.
                isExists = false;
            }
            catch (Exception exc)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null) ? exc.InnerException.Message : exc.Message);
            }

            return isExists;
        }

        /// <summary>
        /// Bearer-token variant of DoesPathExist, with the same true/false rule. Its traces use the
        /// name DoesPathExist.
        /// </summary>
        internal bool App_DoesPathExist(string path, Connector connector, PluginConfig config)
        {
            #region Declarations

            string methodName = "DoesPathExist";

            bool isExists = true;

            string url = string.Empty;

            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));

                url = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                path = path.Replace("'", "''");

                // The trailing slash was removed from url, so the string built here has exactly
                // one slash before _api.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}/_api/web/getFolderByServerRelativeUrl('{1}')?$expand=Files,Folders", url, path));
                request.Method = "GET";
                request.Accept = "application/json;odata=verbose";
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _secret);
                // ContentLength is zero because no body is written for this GET.
                request.ContentLength = 0;

                HttpHelper.SendHttpRequestUsingToken(request, null);
            }
            catch (WebException webex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                HttpWebResponse response = webex.Response as HttpWebResponse;
                config.Tracing.Trace((webex.InnerException != null && webex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", webex.InnerException.Message, response != null ? response.StatusDescription : webex.Status.ToString()) : string.Format("{0}: Status Description: {1}", webex.Message, response != null ? response.StatusDescription : webex.Status.ToString()));
                // Any WebException, whatever its status, reports the folder as missing.
                isExists = false;
            }
            catch (Exception exc)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null) ? exc.InnerException.Message : exc.Message);
            }

            return isExists;
        }

        /// <summary>
        /// Posts the decoded bytes to Files/add in the folder given by path. On a first
        /// WebException it retries once, with count 2, under a name that carries a tick timestamp.
        /// A second failure throws.
        /// </summary>
        internal void UploadFile(string fileName, string path, string base64, bool overwrite, Solralia.Attach2Dynamics.Plugins.BusinessEntity.Connector connector, PluginConfig config, int count = 1)
        {
            #region Declarations

            string methodName = "UploadFile";

            string url = string.Empty;

            Uri site = null;

            string listItemsRestQuery = string.Empty;

            byte[] byteArray = null;

            Uri pagingUri = null;

            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("{0}: FileName: {1}", methodName, fileName));
                config.Tracing.Trace(string.Format("{0}: Path: {1}", methodName, path));

                url = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                url = Utility.RemoveStartingSlash(connector.absolute_url, config);

                // site is only used when _spo has to be created; after that the request URL comes
                // from _spo.SiteUrl.
                site = new Uri(url);

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(site, _id, _secret, false);
                }

                // The value is written as a literal into the URL query, so it must be lowercase
                // true or false.
                string overWriteString = overwrite ? "true" : "false";

                path = path.Replace("'", "''");
                // The slashes at both ends of path are trimmed, because the query inserts path
                // directly between quotes after getFolderByServerRelativeUrl.
                path = Utility.RemoveStartingSlash(path, config);
                path = Utility.RemoveTrailingSlash(path, config);
                // The file name is escaped for the OData literal the same way as the path.
                fileName = fileName.Replace("'", "''");
                listItemsRestQuery = string.Format("/_api/web/getFolderByServerRelativeUrl('{0}')/Files/add(url='{1}', overwrite={2})", path, fileName, overWriteString);

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                //Create paging url
                pagingUri = new Uri(string.Format("{0}{1}", _spo.SiteUrl, listItemsRestQuery));
                config.Tracing.Trace(string.Format("{0}: URL: {1}.", methodName, pagingUri.AbsoluteUri));

                // A string that is not valid base64 throws a FormatException. The catch
                // (Exception) below wraps it, and no renamed retry is made for it.
                byteArray = Convert.FromBase64String(base64);


                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pagingUri);
                request.Headers.Add("X-RequestDigest", _digest);

                // The raw file bytes are sent as the POST body, and the digest header comes from
                // the cached _digest.
                var responseByte = HttpHelper.SendODataJsonRequest(pagingUri, "POST", byteArray, request, _spo, null, "");
            }
            catch (WebException webex)
            {
                // Only the first attempt is retried, and count 2 marks the retry so that a second
                // failure throws.
                if (count == 1)
                {
                    config.Tracing.Trace(string.Format("{0}: Error Occurred!", methodName));
                    config.Tracing.Trace(string.Format("{0}: {1}", methodName, (webex.InnerException != null && webex.InnerException.Message != null) ? webex.InnerException.Message : webex.Message));

                    // Everything after the last dot is treated as the extension.
                    string[] names = fileName.Split('.');
                    string ext = names[names.Length - 1];
                    names = names.Slice(0, names.Length - 1);
                    // For example, "report.final.pdf" gives ext "pdf" and the leading parts
                    // "report.final", which produce "report.final_<ticks>.pdf". A name with no dot
                    // becomes its own extension.
                    string newFileName = string.Format("{0}_{1}.{2}", string.Join(".", names), DateTime.Now.Ticks, ext);
                    // The retry reuses path and base64 and keeps the caller's overwrite flag.
                    UploadFile(newFileName, path, base64, overwrite, connector, config, 2);
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    HttpWebResponse response = webex.Response as HttpWebResponse;
                    // The same message rule as the other methods applies: inner exception text
                    // first, then the HTTP status description or the WebExceptionStatus name.
                    throw new InvalidPluginExecutionException((webex.InnerException != null && webex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", webex.InnerException.Message, response != null ? response.StatusDescription : webex.Status.ToString()) : string.Format("{0}: Status Description: {1}", webex.Message, response != null ? response.StatusDescription : webex.Status.ToString()));
                }
            }
            catch (Exception exc)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null) ? exc.InnerException.Message : exc.Message);
            }
        }

        /// <summary>
        /// Bearer-token variant of UploadFile. It writes the decoded bytes as the request body,
        /// with the same escaping, trimming and single renamed retry.
        /// </summary>
        internal void App_UploadFile(string fileName, string path, string base64, bool overwrite, Solralia.Attach2Dynamics.Plugins.BusinessEntity.Connector connector, PluginConfig config, int count = 1)
        {
            #region Declarations

            string methodName = "App_UploadFile";


            string url = string.Empty;

            #endregion

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("{0}: FileName: {1}", methodName, fileName));
                config.Tracing.Trace(string.Format("{0}: Path: {1}", methodName, path));

                // The trailing slash is removed because the API path appended below begins with a
                // slash.
                url = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                string overWriteString = overwrite ? "true" : "false";

                path = path.Replace("'", "''");
                path = Utility.RemoveStartingSlash(path, config);
                path = Utility.RemoveTrailingSlash(path, config);
                fileName = fileName.Replace("'", "''");

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + string.Format(("/_api/web/getFolderByServerRelativeUrl('{0}')/Files/Add(url='{1}', overwrite={2})"), path, fileName, overWriteString));
                request.Method = "POST";
                request.Accept = "application/json;odata=verbose";
                // The decrypted secret authenticates the upload as a bearer token, with no digest.
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _secret);

                // The decoded file bytes are the request body, so their length must become
                // ContentLength below.
                var byteArray = Convert.FromBase64String(base64);

                request.ContentType = "application/json;odata=verbose";
                request.ContentLength = byteArray.Length;

                // A failure surfaces as a WebException and triggers the rename-and-retry logic
                // below.
                string status = HttpHelper.SendHttpRequestUsingToken(request, byteArray);
            }
            catch (WebException webex)
            {
                // The retry runs only on the first attempt, as in UploadFile, so a second failure
                // throws.
                if (count == 1)
                {
                    config.Tracing.Trace(string.Format("{0}: Error Occurred!", methodName));
                    config.Tracing.Trace(string.Format("{0}: {1}", methodName, (webex.InnerException != null && webex.InnerException.Message != null) ? webex.InnerException.Message : webex.Message));

                    string[] names = fileName.Split('.');
                    string ext = names[names.Length - 1];
                    names = names.Slice(0, names.Length - 1);
                    // The new name follows the UploadFile rule, with ticks inserted before the
                    // last extension, for example "a.b.txt" becoming "a.b_<ticks>.txt".
                    string newFileName = string.Format("{0}_{1}.{2}", string.Join(".", names), DateTime.Now.Ticks, ext);
                    App_UploadFile(newFileName, path, base64, overwrite, connector, config, 2);
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    HttpWebResponse response = webex.Response as HttpWebResponse;
                    throw new InvalidPluginExecutionException((webex.InnerException != null && webex.InnerException.Message != null) ? string.Format("{0}: Status Description: {1}", webex.InnerException.Message, response != null ? response.StatusDescription : webex.Status.ToString()) : string.Format("{0}: Status Description: {1}", webex.Message, response != null ? response.StatusDescription : webex.Status.ToString()));
                }
            }
            catch (Exception exc)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException((exc.InnerException != null && exc.InnerException.Message != null) ? exc.InnerException.Message : exc.Message);
            }
        }

        #endregion
    }
}
