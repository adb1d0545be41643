/*
 * Wraps the SharePoint REST (_api) calls used to mirror security: it creates and looks up site
 * groups and role definitions, adds and removes users, and breaks, resets or assigns permissions
 * on folders and lists. Two parallel families exist. Methods without a suffix authenticate through
 * SpoAuthUtility, cache one request digest in a field and send through
 * HttpHelper.SendODataJsonRequest. The _App methods send a bearer token, fetch a fresh digest
 * through GetRequestDigest_App before each write, and use SendODataJsonRequestNew. All methods
 * share the instance's site URL, auth objects and tokens, and the CreateRoleDefinition variants
 * can repoint the instance at the parent site.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Security;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Solralia.SharePointSecuritySync.Plugins.BusinessEntity;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Runtime.Serialization.Json;
using Solralia.SharePointSecuritySync.Plugins.Helper;
using System.Linq;
using static Solralia.SharePointSecuritySync.Plugins.BusinessEntity.Constants;
using WebClient = System.Net.WebClient;
using Solralia.Attach2Dynamics.SharePoint.Helper;
using SharePointSecuritySyncApp.BusinessEntity;

namespace Solralia.SharePointSecuritySync.Plugins.Helper
{
    /// <summary>
    /// One instance serves one site at a time. The _App methods put the _accessToken field into the
    /// Authorization header, so a token refresh made during one call carries over to every later
    /// call on the same instance. The credential-path methods share _spo and _digest in the same
    /// way.
    /// </summary>
    public class SPService
    {
        /// <summary>
        /// Relative endpoint for the context-info POST. Its response carries the form digest that
        /// write requests must send in the X-RequestDigest header.
        /// </summary>
        const string contextInfoQuery = "_api/contextinfo";
        /// <summary>
        /// Holds the login name on the credential path, or connector.id (the OAuth client id) on
        /// the token path. It is handed to SpoAuthUtility.Create whenever _spo has to be rebuilt.
        /// </summary>
        string _id = string.Empty;
        /// <summary>
        /// Holds the decrypted password or client secret in plain text for the life of the
        /// instance. It is reused when _spo is rebuilt lazily and as client_secret in the
        /// refresh-token request.
        /// </summary>
        string _secret = string.Empty;
        /// <summary>
        /// Absolute site URL that every _App method puts in front of its _api path.
        /// CreateRoleDefinition and CreateRoleDefinition_App overwrite it with the parent site URL
        /// when they climb.
        /// </summary>
        string _siteUrl = string.Empty;
        /// <summary>
        /// Auth helper for the credential path. Each non-_App method creates it on demand when it
        /// is null. CreateRoleDefinition sets it back to null after switching sites, so the next
        /// call authenticates against the new spSite.
        /// </summary>
        SpoAuthUtility _spo = null;
        /// <summary>
        /// Cached form digest for the credential path. It is fetched once per instance, or again
        /// after CreateRoleDefinition clears it, and then reused by every later request. The _App
        /// methods hide it behind a local variable that holds a fresh digest.
        /// </summary>
        string _digest = null;
        /// <summary>
        /// Uri form of the site. SpoAuthUtility.Create uses it, and GetRequestDigest_App uses it as
        /// the base for the contextinfo POST. It stays null when the parameterless constructor is
        /// used.
        /// </summary>
        Uri spSite = null;
        /// <summary>
        /// Decrypted bearer token sent by every _App request. GetTokenFromRefreshToken replaces it,
        /// and the retry paths read it again through the field.
        /// </summary>
        string _accessToken = string.Empty;
        /// <summary>
        /// Decrypted refresh token passed to GetTokenFromRefreshToken, which writes the newly
        /// issued refresh token back here after every refresh.
        /// </summary>
        string _refreshToken = string.Empty;
        /// <summary>
        /// Holds only the scheme part of the CRM URL, cut out in the token constructor.
        /// GetTokenFromRefreshToken puts it in front of "://" when it builds the OAuth redirect
        /// URI.
        /// </summary>
        string _crmUrl = string.Empty;
        /// <summary>
        /// Used by the constructors to turn the stored encrypted password, client secret and tokens
        /// into plain text before they go into the fields.
        /// </summary>
        Decryption decrypt = new Decryption();
        Encryption encrypt = new Encryption();

        /// <summary>
        /// Credential-path constructor. It decrypts the password, creates the SpoAuthUtility
        /// session for siteUrl and fetches the request digest at once. Because _spo and _digest are
        /// already set, the lazy null checks in the later methods are skipped. new Uri throws if
        /// siteUrl is not an absolute URI.
        /// </summary>
        public SPService(string username, string password, string siteUrl)
        {

            Decryption decrypt = new Decryption();
            _id = username;
            // password must arrive in its encrypted form. Only the decrypted text is kept in
            // _secret.
            _secret = decrypt.decryptKey(password);
            _siteUrl = siteUrl;
            spSite = new Uri(siteUrl);
            // The secret is HTML-encoded before it is handed to SpoAuthUtility.Create. The field
            // itself keeps the unencoded text.
            _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
            // Getting the digest here means construction already depends on the site accepting the
            // credentials.
            _digest = _spo.GetRequestDigest();

        }
        /// <summary>
        /// Token-path constructor. It decrypts the connector's client secret and both tokens and
        /// stores the site URL. It leaves _spo and _digest null. The _App methods then work only
        /// from _siteUrl, spSite and the bearer token.
        /// </summary>
        internal SPService(string siteUrl, string accessToken, string refreshToken, Connector connector, string crmUrl)
        {
            _id = connector.id;
            _secret = decrypt.decryptKey(connector.secret);
            _siteUrl = siteUrl;
            spSite = new Uri(_siteUrl);
            // Both tokens arrive encrypted. From here on the fields hold the plain tokens that go
            // into headers and into the refresh request.
            _accessToken = decrypt.decryptKey(accessToken);
            _refreshToken = decrypt.decryptKey(refreshToken);

            _crmUrl = crmUrl.Split('?')[0].Split(':')[0];

        }

        /// <summary>
        /// Leaves every field at its initial value, including a null spSite and empty credentials.
        /// Only members that need neither a site nor credentials, such as GetTenantId, can work on
        /// an instance built this way.
        /// </summary>
        internal SPService()
        {

        }

        /// <summary>
        /// Reads the members of one site group with GET sitegroups/GetById(groupId)/users against
        /// the site behind _spo and maps them to a UsersCollection. It returns null when the server
        /// reports the one SPException code that is tolerated below. Every other failure becomes an
        /// InvalidPluginExecutionException.
        /// </summary>
        internal UsersCollection RetrieveUsersInGroup(string sharepointSite, string groupId, PluginConfig config)
        {
            string methodName = "RetrieveUsersInGroup";
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri fileCreationUri = null;
            UsersCollection users = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("Inside {0}. spSite : {1}", methodName, spSite));
                // This lazy setup recurs in every credential-path method: _spo is built only when
                // missing, so one session is reused across calls until CreateRoleDefinition resets
                // it.
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }
                // groupId is inserted into the path as is, so it must already be the numeric group
                // id. For example, 7 gives _api/web/sitegroups/GetById(7)/users.
                odataQuery = "_api/web/sitegroups/GetById(" + groupId + ")/users";

                // The digest is fetched only when the cache is empty and is never renewed here, so
                // a long-lived instance keeps sending the first value it obtained.
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                // The base is _spo.SiteUrl, not _siteUrl. Every credential-path request builds its
                // URI from the session in this way.
                fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, fileCreationUri.AbsoluteUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                // SharePoint requires the form digest on writes. The read methods add it as well,
                // because all methods share the same request setup.
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                //Retrieve users
                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "GET", data, createFileRequest, _spo, null, "");
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                // The response bytes are decoded as UTF-8 before the string Deserialize extension
                // maps the verbose JSON onto the entity type.
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: response: {1}.", methodName, responseFolder));
                users = responseFolder.Deserialize<UsersCollection>();

            }
            catch (WebException we)
            {
                // The failed response's body is read and parsed as an ErrorRootObject. Its code
                // then decides whether the failure is rethrown or tolerated.
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from 12345:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        // An error whose code equals this SPException code is swallowed, and the
                        // method returns users still null. Any other code is rethrown with the
                        // server's message text.
                        if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown inside the WebException handler above is not caught by this
                // sibling clause. Only failures raised in the try body arrive here, and they are
                // rethrown with the inner exception's message when one exists.
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return users;

        }

        /// <summary>
        /// Restores permission inheritance on the list item behind the folder at relativeUrl by
        /// POSTing resetroleinheritance. After this, the folder again takes its permissions from
        /// its parent. The response body is decoded but not examined.
        /// </summary>
        internal void ResetRoleInheritanceOfSPFolder(string relativeUrl)
        {
            string methodName = "ResetRoleInheritanceOfSPFolder";
            try
            {
                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // ODataLiteral doubles every apostrophe, so a folder path ending in Bob's is sent
                // as Bob''s inside the quoted OData string literal.
                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/resetroleinheritance";

                byte[] data = null;

                if (_digest == null)
                {
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        // A failure with this SPException code is treated as success and ignored.
                        // Any other code is rethrown as an InvalidPluginExecutionException.
                        if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                // Treats the exception text as a JSON error body and applies the same code filter.
                // Errors that get through are rethrown as a plain Exception, not an
                // InvalidPluginExecutionException.
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                    throw new Exception(erroResult.error.message.value);
            }


        }

        /// <summary>
        /// Returns the ServerRelativeUrl of the parent web of the current site, read with GET
        /// _api/web/parentweb. CreateRoleDefinition turns this path into an absolute URL when it
        /// has to retry one level up. Every server error is rethrown; no code is tolerated.
        /// </summary>
        internal string GetParentSite(string sharepointSite, PluginConfig config)
        {
            string methodName = "GetParentSite";
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri fileCreationUri = null;
            SiteColl siteColl = null;
            string ParentSiteUrl = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("Inside {0}. spSite : {1}", methodName, spSite));
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }
                odataQuery = "_api/web/parentweb";

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, fileCreationUri.AbsoluteUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "GET", data, createFileRequest, _spo, null, "");
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: response: {1}.", methodName, responseFolder));
                siteColl = responseFolder.Deserialize<SiteColl>();
                // Only the server-relative path is returned, for example "/" or "/sites/p".
                // Callers rebuild the absolute URL from connector.absolute_url.
                ParentSiteUrl = siteColl.d.ServerRelativeUrl;
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from 12345:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                        // The error body is parsed only for its message, which is rethrown
                        // whatever the code.
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return ParentSiteUrl;
        }

        /// <summary>
        /// Makes sure the user exists in the site's user list by POSTing to _api/web/ensureuser,
        /// and returns that user's site Id as a string. It returns an empty string when the
        /// response has no Id. The returned id is what the role-assignment and group-removal calls
        /// take as a principal id.
        /// </summary>
        internal string EnsureUser(string email, string sharepointSite, PluginConfig config)
        {
            string methodName = "EnsureUser";
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri fileCreationUri = null;
            SPUser spUser = new SPUser();
            string UserID = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("Inside {0}. spSite : {1}", methodName, spSite));
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }
                odataQuery = "_api/web/ensureuser";
                data = Encoding.ASCII.GetBytes("{'logonName':'i:0#.f|membership|" + JsonText(email) + "'}");

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, fileCreationUri.AbsoluteUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                spUser = responseFolder.Deserialize<SPUser>();
                // The Id is read as a string. A missing or empty Id leaves UserID empty instead of
                // raising an error, so callers must check for an empty result.
                if (!string.IsNullOrEmpty(spUser.d.Id))
                {
                    UserID = spUser.d.Id;
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from 12345:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                        // Every server error from ensureuser is rethrown with its message, because
                        // no code is tolerated here.
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return UserID;
        }

        /// <summary>
        /// Lists the child webs of the site collection's root web through GET
        /// _api/site/rootWeb/webinfos. The _api/site segment addresses the whole site collection,
        /// so the result is the same whichever web spSite points to.
        /// </summary>
        internal SubsiteColl GetAllSubsitesOfParentSite(string sharepointSite, PluginConfig config)
        {
            string methodName = "GetAllSubsitesOfParentSite";
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri fileCreationUri = null;
            SubsiteColl subsiteColl = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("Inside {0}. spSite : {1}", methodName, spSite));
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }
                odataQuery = "_api/site/rootWeb/webinfos";

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, fileCreationUri.AbsoluteUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "GET", data, createFileRequest, _spo, null, "");
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: response: {1}.", methodName, responseFolder));
                // The raw response is traced in full before it is mapped to SubsiteColl, so large
                // collections make long trace entries.
                subsiteColl = responseFolder.Deserialize<SubsiteColl>();
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from 12345:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return subsiteColl;

        }

        /// <summary>
        /// Creates a permission level named name from the High and Low permission masks and returns
        /// the created definition. If the server answers with one of the two error codes listed
        /// below, it first looks for an existing definition with that name. If none is found, it
        /// repoints the whole instance at the parent web and repeats the create there.
        /// </summary>
        internal SPPermission CreateRoleDefinition(Connector connector, string name, string description, string high, string low, PluginConfig config)
        {
            string methodName = "CreateRoleDefinition";
            string odataQuery = string.Empty;
            string responseFolder = string.Empty;
            SPPermission spPermissions = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                odataQuery = "_api/web/roledefinitions";
                spPermissions = new SPPermission();
                // High and Low are the two halves of SP.BasePermissions and are sent as quoted
                // strings. Every text value goes through JsonText, because the body is built by
                // hand with single-quoted strings. Order is always sent as 0.
                byte[] data = Encoding.ASCII.GetBytes("{ '__metadata': { 'type': 'SP.RoleDefinition' }, 'BasePermissions': { '__metadata': { 'type': 'SP.BasePermissions' }, 'High': '" + JsonText(high) + "' , 'Low': '" + JsonText(low) + "' }, 'Description': '" + JsonText(description) + "', 'Name': '" + JsonText(name) + "', 'Order': 0 }");

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                // Both the success body and any later error body pass through the string
                // Deserialize extension, so the response must be verbose JSON with a d wrapper.
                responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                spPermissions = responseFolder.Deserialize<SPPermission>();

            }
            catch (WebException we)
            {
                // The WebException message is traced before the response is read, so the trace
                // shows the HTTP failure even if parsing the body fails.
                config.Tracing.Trace(string.Format("{0}", we.Message));

                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        // Only these two codes lead to the lookup-and-climb path. Any other server
                        // error is rethrown with its message.
                        if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                        {
                            config.Tracing.Trace("Retrieve Role Definitions.");

                            // A definition with the same name on the current web is returned as it
                            // is. Its permissions are not compared with high and low.
                            spPermissions = RetrieveRoleDefinition(name, config);
                            config.Tracing.Trace("Retrieve Role Definitions done.");
                            // Null means no definition with this name is visible on this web, so
                            // the create is tried again one level up.
                            if (spPermissions == null)
                            {
                                string parentSiteUrl = GetParentSite(_siteUrl, config);
                                config.Tracing.Trace(string.Format("parentSiteUrl:{0}", parentSiteUrl));
                                if (parentSiteUrl == "/")
                                {
                                    // The index 2 access requires absolute_url to contain at least
                                    // two slashes. Otherwise the split yields too few parts and an
                                    // index exception is thrown.
                                    parentSiteUrl = connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[0].ToString() + "/" + parentSiteUrl + connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[2].ToString();
                                    config.Tracing.Trace(string.Format("parentSiteUrl:{0}", parentSiteUrl));
                                }
                                else
                                {
                                    config.Tracing.Trace(string.Format("parentSiteUrl1:{0}", parentSiteUrl));
                                    config.Tracing.Trace(string.Format("parentSiteUrl2:{0}", connector.absolute_url));
                                    config.Tracing.Trace(string.Format("parentSiteUrl3:{0}", connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[0].ToString()));

                                    // For a non-root parent, the part of absolute_url before the
                                    // first occurrence of the parent path is joined with "/" and
                                    // the parent path. If absolute_url does not contain that path,
                                    // the whole URL is used as the prefix.
                                    parentSiteUrl = connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[0].ToString() + "/" + parentSiteUrl;
                                    config.Tracing.Trace(string.Format("parentSiteUrl4:{0}", parentSiteUrl));
                                }
                                // From here on the instance targets the parent web. _siteUrl and
                                // spSite change, and _spo and _digest are cleared so the next
                                // request authenticates and fetches a digest for the parent.
                                // Nothing undoes this, so later calls on this instance also go to
                                // the parent.
                                _siteUrl = parentSiteUrl;
                                spSite = new Uri(parentSiteUrl);
                                _spo = null;
                                _digest = null;
                                config.Tracing.Trace(string.Format("parentSiteUrl5:{0}", parentSiteUrl));
                                // The recursion climbs one web per call. It stops when the create
                                // succeeds, when a definition with the name is found, or when an
                                // error outside the two codes is thrown.
                                spPermissions = CreateRoleDefinition(connector, name, description, high, low, config);
                            }
                        }
                        else
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Applies the same two-code check to the exception text, read as a JSON error
                // body. On a match the lookup result is returned directly, without the parent-site
                // climb used above.
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                {
                    config.Tracing.Trace("Retrieve Role Definitions.");
                    spPermissions = RetrieveRoleDefinition(name, config);

                }
                else
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
            return spPermissions;
        }

        /// <summary>
        /// Removes the user with id userId from site group groupId by POSTing
        /// sitegroups(groupId)/users/removebyid(userId). Both ids are inserted into the path
        /// unescaped, so they must be numeric text. Every failure is rethrown.
        /// </summary>
        internal void RemoveUsersFromGroup(string sharepointSite, string groupId, string userId, PluginConfig config)
        {
            string methodName = "RemoveUsersFromGroup";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                string odataQuery = "_api/web/sitegroups(" + groupId + ")/users/removebyid(" + userId + ")";

                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                byte[] data = null;

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                // This trace is written only after the POST returned without an exception, so it
                // marks a removal the server accepted.
                config.Tracing.Trace(string.Format("{0}: User Removed from group successfully.", methodName));
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from  {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace(string.Format("Exited from  {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Adds one user to site group groupId by POSTing an SP.User entity whose LoginName carries
        /// the claims prefix to sitegroups(groupId)/users. Every failure, including one for a user
        /// already in the group, is rethrown.
        /// </summary>
        internal void AddUsersToGroup(string sharepointSite, string groupId, string userName, PluginConfig config)
        {
            string methodName = "AddUsersToGroup";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                string odataQuery = "_api/web/sitegroups(" + groupId + ")/users";
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                CreateGroupMetadata createGroup = new CreateGroupMetadata();

                // + binds tighter than ??, so LoginName is always the claims prefix followed by
                // userName. A null userName adds an empty string.
                createGroup = new CreateGroupMetadata()
                {
                    __metadata = new Metadata1()
                    {
                        type = "SP.User",
                    },
                    LoginName = "i:0#.f|membership|" + userName ?? "",
                };
                config.Tracing.Trace(string.Format("{0}: Create Folder Metadata: {1}", methodName, createGroup.Serialize()));
                // The body comes from the CreateGroupMetadata serializer, not from a hand-built
                // string, so escaping the login name is left to that serializer.
                byte[] data = Encoding.ASCII.GetBytes(createGroup.Serialize());

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                Uri folderCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFolderRequest = (HttpWebRequest)WebRequest.Create(folderCreationUri);
                createFolderRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(folderCreationUri, "POST", data, createFolderRequest, _spo, null, "");
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: User Added to group successfully.", methodName));
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        /// <summary>
        /// Creates a site group with the given title and description and returns its numeric id. If
        /// the server answers with one of the two listed codes, it instead returns the id that
        /// RetrieveGroups finds for the same title. That id is -1 when no group with the title
        /// exists.
        /// </summary>
        internal int CreateGroup(string groupName, string groupDescription, PluginConfig config)
        {
            string methodName = "CreateGroup";
            GroupSP group = null;
            int grpId = 0;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}: ", methodName));
                string odataQuery = "_api/web/sitegroups";
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                byte[] data = Encoding.ASCII.GetBytes("{ '__metadata':{ 'type': 'SP.Group' }, 'Title':'" + JsonText(groupName) + "', 'Description':'" + JsonText(groupDescription) + "'}");

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));

                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                group = responseFolder.Deserialize<GroupSP>();
                // Convert.ToInt32 turns the response id into an int, the same type RetrieveGroups
                // returns, so both paths hand callers a comparable value.
                grpId = Convert.ToInt32(group.d.Id);

            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    Console.WriteLine(string.Format("Error code: {0}", httpResponse.StatusCode));
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        // Only these two codes are answered by looking up an existing group with
                        // the same title. Every other error is rethrown.
                        if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                        {
                            config.Tracing.Trace("Retrieve Groups.");
                            grpId = RetrieveGroups(groupName, config);
                            config.Tracing.Trace(string.Format("Retrieved Group {0}", grpId));
                        }
                        else
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Applies the same two-code fallback to the exception text, read as a JSON error
                // body. Anything else is rethrown as a plain Exception.
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                {
                    config.Tracing.Trace("Retrieve Role Definitions.");
                    grpId = RetrieveGroups(groupName, config);
                    config.Tracing.Trace(string.Format("Retrieved Group {0}", grpId));

                }
                else
                {
                    throw new Exception(erroResult.error.message.value);
                }

            }


            return grpId;
        }

        /// <summary>
        /// Looks up a site group by exact Title with an OData $filter and returns the Id of the
        /// first match. It returns -1 when nothing matches, and also when the tolerated SPException
        /// code is reported. CreateGroup and AddUserToGroup callers depend on that -1 value to tell
        /// "not found" apart from a real id.
        /// </summary>
        internal int RetrieveGroups(string name, PluginConfig config)
        {
            string methodName = "RetrieveGroups";
            SPGroups reply = null;
            int groupID = -1;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                reply = new SPGroups();
                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }
                // The name is first made into an OData literal, where Bob's becomes Bob''s, and
                // then percent-encoded for the query string, where a space becomes %20. Title eq
                // then compares against the whole title.
                string odataQuery = string.Format("_api/web/sitegroups/?$filter=Title eq '{0}'", Uri.EscapeDataString(ODataLiteral(name)));
                byte[] data = null;
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace(string.Format("Url {0}", fileCreationUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                //Retrieve List Data
                byte[] data1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "GET", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(data1, 0, data1.Length);
                reply = responseFolder.Deserialize<SPGroups>();

                // Only the first result is used; any further matches are ignored.
                if (reply.d.results.Count > 0)
                {
                    groupID = reply.d.results[0].Id;
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        // Errors with this code leave groupID at -1 instead of being thrown.
                        if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
            return Convert.ToInt32(groupID);
        }
        /// <summary>
        /// Adds every entry of userEmail to site group grpId, one POST per user, and returns the
        /// response body of the last POST. The try block surrounds the whole loop. The first error,
        /// whether it is swallowed or rethrown, ends processing, and any users after it are not
        /// added.
        /// </summary>
        internal string AddUserToGroup(int grpId, IEnumerable<UserList> userEmail, PluginConfig config)
        {
            string methodName = "AddUserToGroup";
            string Response = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}: ", methodName));
                for (int i = 0; i < userEmail.Count(); i++)
                {
                    // The path is the same on every pass. Only the body changes with the current
                    // user.
                    string odataQuery = "_api/web/sitegroups(" + grpId + ")/users";
                    config.Tracing.Trace(string.Format("odataQuery {0}: ", odataQuery));
                    if (_spo == null)
                    {
                        config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                        _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                    }
                    // Each user's UserEmail is escaped with JsonText and given the claims prefix,
                    // the same login format that EnsureUser uses.
                    byte[] data = Encoding.ASCII.GetBytes("{ '__metadata': { 'type': 'SP.User' }, 'LoginName':'i:0#.f|membership|" + JsonText(userEmail.ToList()[i].UserEmail) + "' }");
                    if (_digest == null)
                    {
                        config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                        _digest = _spo.GetRequestDigest();
                    }

                    Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                    config.Tracing.Trace(string.Format("odataQuery url {0}: ", fileCreationUri.AbsolutePath));
                    HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                    createFileRequest.Headers.Add("X-RequestDigest", _digest);

                    // Each response replaces Response, so only the last user's body survives the
                    // loop.
                    byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                    Response = Encoding.UTF8.GetString(result1, 0, result1.Length);
                    config.Tracing.Trace("Got Response  ");
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        // A failure with this code is swallowed. The method then returns the last
                        // successful body, or an empty string if the first user already failed.
                        if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Applies the same code filter to the exception text, read as a JSON error body.
                // Other codes are rethrown as a plain Exception.
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }

            }
            return Response;

        }

        /// <summary>
        /// Deletes the role definition with id roleId. Errors with the listed SPException code are
        /// ignored, and any other error is rethrown.
        /// </summary>
        internal void DeleteRoleDefinition(string roleId, PluginConfig config)
        {
            string methodName = "DeleteRoleDefinition";
            try
            {
                string odataQuery = string.Format("_api/web/roledefinitions({0})", roleId);
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                byte[] data = null;

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                // SharePoint REST accepts a delete sent as a POST when the X-HTTP-Method header
                // says DELETE. The request therefore goes out as POST with this override.
                createFileRequest.Headers.Add("X-HTTP-Method", "DELETE");
                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                //No response 
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
        }
        /// <summary>
        /// Removes a site group by POSTing sitegroups/removebyid('grpId'). The id is placed in
        /// quotes without escaping, so it must be plain numeric text. Errors with the tolerated
        /// SPException code are ignored.
        /// </summary>
        internal void DeleteGroup(string grpId, PluginConfig config)
        {
            string methodName = "DeleteGroup";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}: ", methodName));
                string odataQuery = "_api/web/sitegroups/removebyid('" + grpId + "')";
                if (_spo == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _spo is null.", methodName));
                    _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                // Traces the complete query before the digest is fetched, so the trace still shows
                // it if the digest request fails.
                config.Tracing.Trace(string.Format("{0}:odataQuery.", odataQuery));
                byte[] data = null;

                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }

        }

        /// <summary>
        /// Finds a role definition by exact Name. It returns an SPPermission whose d is the first
        /// match, or null when there is none. CreateRoleDefinition relies on that null to decide
        /// whether to climb to the parent site. Errors with the tolerated SPException code leave
        /// the empty SPPermission created above, not null.
        /// </summary>
        public SPPermission RetrieveRoleDefinition(string name, PluginConfig config)
        {
            string methodName = "RetrieveRoleDefinition";

            SPPermissions reply = null;

            SPPermission spPermission = new SPPermission();
            try
            {
                reply = new SPPermissions();
                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                // As in RetrieveGroups, the name is made into an OData literal first and then
                // percent-encoded, so apostrophes and spaces survive the query string.
                string odataQuery = "_api/web/roledefinitions?$filter= Name eq '" + Uri.EscapeDataString(ODataLiteral(name)) + "'";

                byte[] data = null;
                if (_digest == null)
                {
                    config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                    _digest = _spo.GetRequestDigest();
                }
                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                config.Tracing.Trace(string.Format("group name {0} odata {1}", name, odataQuery));
                byte[] data1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "GET", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(data1, 0, data1.Length);
                Console.WriteLine("response: {0}", responseFolder);
                config.Tracing.Trace("response: {0}", responseFolder);
                reply = responseFolder.Deserialize<SPPermissions>();
                config.Tracing.Trace("count: {0}", reply.d.results.Count);
                Console.WriteLine("count: {0}", reply.d.results.Count);
                // An empty result list means the name does not exist on this web.
                if (reply.d.results.Count == 0)
                {
                    config.Tracing.Trace("error");
                    spPermission = null;
                }
                else
                {
                    // Only d is filled. The SPPermission built at the start of the method is the
                    // one returned.
                    spPermission.d = reply.d.results[0];
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
            return spPermission;
        }

        /// <summary>
        /// Gives the folder's list item its own permissions with breakroleinheritance.
        /// copyRoleAssignments=false copies none of the parent's assignments, and
        /// clearSubscopes=true resets unique permissions below the folder. Callers then add access
        /// with AssignGroupOrUserToFolder.
        /// </summary>
        internal void BreakInheritanceOfSPFolder(string relativeUrl)
        {
            string methodName = "BreakInheritanceOfSPFolder";
            try
            {

                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // The folder path is made into an OData literal. The two flags are fixed in the
                // URL, so every call breaks inheritance in the same way.
                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/breakroleinheritance(copyRoleAssignments=false,clearSubscopes=true)";

                byte[] data = null;

                if (_digest == null)
                {
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException ex)
            {
                // Throws a new WebException whose message is the inner (or outer) message, then ":
                // Status Description: ", then the HTTP status description, or the
                // WebExceptionStatus when no HTTP response exists. The new exception carries no
                // response object. Because it is thrown from a catch clause, the catch (Exception)
                // below does not see it.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                throw new WebException(ex.InnerException != null && ex.InnerException.Message != null ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, response != null ? response.StatusDescription : ex.Status.ToString()) : string.Format("{0}: Status Description: {1}", ex.Message, response != null ? response.StatusDescription : ex.Status.ToString()));
            }
            catch (Exception ex)
            {
                // Other failures are parsed as a JSON error. A ResourceNotFoundException code is
                // ignored, so a missing folder does not fail the call.
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
        }

        /// <summary>
        /// Breaks inheritance on the list whose title is passed in relativeUrl, through
        /// lists/getByTitle. It uses the same fixed flags and error handling as
        /// BreakInheritanceOfSPFolder.
        /// </summary>
        internal void BreakInheritanceOfSPSite(string relativeUrl)
        {
            string methodName = "BreakInheritanceOfSPSite";
            try
            {

                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // The value is matched against the list title, not a URL, so callers must pass the
                // title.
                string odataQuery = "_api/web/lists/getByTitle('" + ODataLiteral(relativeUrl) + "')/breakroleinheritance(copyRoleAssignments=false,clearSubscopes=true)";

                byte[] data = null;

                if (_digest == null)
                {
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                throw new WebException(ex.InnerException != null && ex.InnerException.Message != null ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, response != null ? response.StatusDescription : ex.Status.ToString()) : string.Format("{0}: Status Description: {1}", ex.Message, response != null ? response.StatusDescription : ex.Status.ToString()));
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
        }

        /// <summary>
        /// Grants role definition permissionId to principal groupId, which may be a group id or a
        /// user id such as EnsureUser returns, on the folder's list item through addroleassignment.
        /// Web failures are rethrown with the status description; a ResourceNotFoundException code
        /// in other failures is ignored.
        /// </summary>
        internal void AssignGroupOrUserToFolder(string relativeUrl, string groupId, string permissionId)
        {
            string methodName = "AssignGroupToFolder";
            try
            {

                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // Both ids are inserted unquoted into the parameter list, so they must be numeric
                // text. For example, principal 12 and role 1073741826 give
                // addroleassignment(principalid=12,roleDefId=1073741826).
                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/roleassignments/addroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";

                byte[] data = null;

                if (_digest == null)
                {
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                throw new WebException(ex.InnerException != null && ex.InnerException.Message != null ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, response != null ? response.StatusDescription : ex.Status.ToString()) : string.Format("{0}: Status Description: {1}", ex.Message, response != null ? response.StatusDescription : ex.Status.ToString()));
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
        }
        /// <summary>
        /// Removes a principal's role assignment from the folder's list item. When permissionId is
        /// given, only that role definition is removed; otherwise removeroleassignment is called
        /// with principalid alone.
        /// </summary>
        internal void RemoveGroupOrUserFromFolder(string relativeUrl, string groupId, string permissionId = null)
        {
            string methodName = "RemoveGroupFromFolder";
            string odataQuery = "";

            try
            {
                if (_spo == null)
                {
                    _spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // relativeUrl is made into an OData literal once here, and both query forms below
                // use it.
                relativeUrl = ODataLiteral(relativeUrl);
                if (permissionId != null)
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + relativeUrl + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";
                }
                else
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + relativeUrl + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ")";
                }
                byte[] data = null;

                if (_digest == null)
                {
                    _digest = _spo.GetRequestDigest();
                }

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);

                byte[] result1 = HttpHelper.SendODataJsonRequest(fileCreationUri, "POST", data, createFileRequest, _spo, null, "");
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);

            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        // Web failures with the tolerated SPException code are ignored. The catch
                        // below ignores a different code, ResourceNotFoundException, for non-web
                        // failures.
                        if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }

        }

        /// <summary>
        /// Token-path version of RetrieveUsersInGroup. It sends the same GET with the bearer token
        /// and no digest, because it only reads. When the error body says the token expired, it
        /// refreshes both tokens, stores them on the connection details record for
        /// connectionDetailsId, and returns the result of calling itself again.
        /// </summary>
        internal UsersCollection RetrieveUsersInGroup_App(Connector connector, Guid connectionDetailsId, string sharepointSite, string groupId, string accessToken, PluginConfig config)
        {
            string methodName = "RetrieveUsersInGroup_App";
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri fileCreationUri = null;
            UsersCollection users = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("Inside {0}. spSite : {1}", methodName, spSite));
                odataQuery = "_api/web/sitegroups/GetById(" + groupId + ")/users";
                config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));
                // _siteUrl is the base here. If a CreateRoleDefinition_App call moved this
                // instance to the parent site, this read goes there too.
                fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, fileCreationUri.AbsoluteUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                // The header reads the _accessToken field. GetTokenFromRefreshToken overwrites
                // that field, so the retry below goes out with the new token.
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                // Verbose OData wraps entities in a d object, which is the shape UsersCollection
                // and the other entity types are read from.
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "GET", data, createFileRequest, null, null, "", null);
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: response: {1}.", methodName, responseFolder));
                users = responseFolder.Deserialize<UsersCollection>();

            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from {0}. (WebException)", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from:{0} Error code: {1}. (WebException)", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();

                        // Expiry is detected by a case-insensitive text search in the error body.
                        // The refresh replaces _accessToken and _refreshToken,
                        // UpdateConnectionDetailsRecord stores them, and the recursive call's
                        // result is returned. If the retry reports expiry again, the same refresh
                        // happens again.
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            users = RetrieveUsersInGroup_App(connector, connectionDetailsId, sharepointSite, groupId, _accessToken, config);
                            return users;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                            // Errors other than expiry follow the credential-path rule: this
                            // SPException code is tolerated and users is returned null.
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This check scans ex.ToString(), which includes inner exceptions and the stack
                // trace, for the phrase without its trailing period.
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    users = RetrieveUsersInGroup_App(connector, connectionDetailsId, sharepointSite, groupId, _accessToken, config);
                    return users;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return users;

        }

        /// <summary>
        /// Token-path reset of role inheritance on a folder's list item. It gets a fresh digest,
        /// then POSTs resetroleinheritance with both the digest and the bearer token. An
        /// expired-token error body leads to a refresh, storage of the new tokens and a repeat of
        /// the call.
        /// </summary>
        internal void ResetRoleInheritanceOfSPFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string accessToken, PluginConfig config)
        {
            string methodName = "ResetRoleInheritanceOfSPFolder_App";
            try
            {
                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/resetroleinheritance";

                byte[] data = null;

                // The local _digest hides the field. Every _App write asks GetRequestDigest_App
                // for a new digest, and that call may itself refresh the tokens first.
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();

                        // The refresh and store happen before the recursive call, so the retry
                        // reads the new _accessToken and also gets a new digest.
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            ResetRoleInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                            return;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                            // Apart from expiry, only this SPException code is tolerated; every
                            // other server error is rethrown.
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Other failures are parsed as a JSON error, and anything except the
                // ResourceNotFoundException code is rethrown as a plain Exception.
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
                string message1 = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                if (message1.ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    BreakInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }


        }

        /// <summary>
        /// Token-path GetParentSite. It returns the parent web's server-relative URL, refreshing
        /// the tokens and retrying when the error says the token expired. Every other error is
        /// rethrown.
        /// </summary>
        internal string GetParentSite_App(Connector connector, Guid connectionDetailsId, string accessToken, PluginConfig config)
        {
            string methodName = "GetParentSite_App";
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri fileCreationUri = null;
            SiteColl siteColl = null;
            string ParentSiteUrl = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("Inside {0}. spSite : {1}", methodName, spSite));

                odataQuery = "_api/web/parentweb";

                config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));

                // The request goes to _siteUrl, so after a parent-site switch in
                // CreateRoleDefinition_App this returns the parent of the new site.
                fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, fileCreationUri.AbsoluteUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "GET", data, createFileRequest, null, null, "", null);
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: response: {1}.", methodName, responseFolder));
                siteColl = responseFolder.Deserialize<SiteColl>();
                ParentSiteUrl = siteColl.d.ServerRelativeUrl;
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from {0}. (WebException)", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from:{0} Error code: {1}. (WebException)", methodName, httpResponse.StatusCode));

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        // Expiry is checked before the body is parsed as an error, so a non-JSON
                        // expiry message still leads to a retry.
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            ParentSiteUrl = GetParentSite_App(connector, connectionDetailsId, _accessToken, config);
                            return ParentSiteUrl;
                        }

                        config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-web failures mentioning expiry anywhere in ex.ToString() are retried the
                // same way. All others are rethrown with the inner message when there is one.
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    ParentSiteUrl = GetParentSite_App(connector, connectionDetailsId, _accessToken, config);
                    return ParentSiteUrl;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return ParentSiteUrl;
        }


        /// <summary>
        /// Token-path GetAllSubsitesOfParentSite. It lists the root web's child webs with the
        /// bearer token, retrying once per expired-token message after refreshing and storing the
        /// tokens. Every other error is rethrown.
        /// </summary>
        internal SubsiteColl GetAllSubsitesOfParentSite_App(Connector connector,Guid connectionDetailsId, string accessToken, PluginConfig config)
        {
            string methodName = "GetAllSubsitesOfParentSite_App";
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri fileCreationUri = null;
            SubsiteColl subsiteColl = null;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                config.Tracing.Trace(string.Format("Inside {0}. spSite : {1}", methodName, spSite));

                odataQuery = "_api/site/rootWeb/webinfos";

                config.Tracing.Trace(string.Format("{0}: _digest is null.", methodName));

                fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                config.Tracing.Trace(string.Format("{0}: URLs: {1}.", methodName, fileCreationUri.AbsoluteUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";

                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "GET", data, createFileRequest, null, null, "", null);
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: response: {1}.", methodName, responseFolder));
                // As on the credential path, the whole site collection is listed whichever web
                // _siteUrl names.
                subsiteColl = responseFolder.Deserialize<SubsiteColl>();
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from {0}. (WebException)", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from:{0} Error code: {1}. (WebException)", methodName, httpResponse.StatusCode));

                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            subsiteColl = GetAllSubsitesOfParentSite_App(connector, connectionDetailsId, _accessToken, config);
                            return subsiteColl;
                        }
                        config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    subsiteColl = GetAllSubsitesOfParentSite_App(connector, connectionDetailsId, _accessToken, config);
                    return subsiteColl;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return subsiteColl;

        }

        /// <summary>
        /// Token-path CreateRoleDefinition with the same fallback. On one of the two listed codes
        /// it looks for a definition with the same name; if none is found, it moves _siteUrl to the
        /// parent site and repeats the create. It also refreshes the tokens and retries when a
        /// token has expired. config is passed by reference through each recursive call.
        /// </summary>
        internal SPPermission CreateRoleDefinition_App(Connector connector, Guid connectionDetailsId, string name, string description, string high, string low, string accessToken, ref PluginConfig config)
        {
            string methodName = "CreateRoleDefinition_App";
            string odataQuery = string.Empty;
            string responseFolder = string.Empty;
            SPPermission spPermissions = null;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));

                odataQuery = "_api/web/roledefinitions";
                spPermissions = new SPPermission();
                // Same hand-built body as the credential path, with every text value escaped
                // through JsonText for the single-quoted strings.
                byte[] data = Encoding.ASCII.GetBytes("{ '__metadata': { 'type': 'SP.RoleDefinition' }, 'BasePermissions': { '__metadata': { 'type': 'SP.BasePermissions' }, 'High': '" + JsonText(high) + "' , 'Low': '" + JsonText(low) + "' }, 'Description': '" + JsonText(description) + "', 'Name': '" + JsonText(name) + "', 'Order': 0 }");

                // A fresh digest is requested for this write. The refresh inside
                // GetRequestDigest_App may already have replaced _accessToken before the header
                // below reads it.
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                config.Tracing.Trace(string.Format("Inside {0}  SPSite {1}", methodName, spSite));

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                config.Tracing.Trace(string.Format("Url {0}", fileCreationUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                // The content type and length are set here for the body that
                // SendODataJsonRequestNew writes. ContentLength must equal the number of bytes in
                // data.
                createFileRequest.ContentType = "application/json;odata=verbose";
                createFileRequest.Accept = "application/json;odata=verbose";
                createFileRequest.ContentLength = data.Length;
                // Unlike the other _App calls, this one passes config on to the helper.
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", config);
                string responseFolder1 = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("Got Response"));
                spPermissions = responseFolder1.Deserialize<SPPermission>();

            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace(string.Format("{0}", message));
                        // Expiry is checked before the error body is parsed, and it leads straight
                        // to a refresh, storage of the new tokens and a full retry of the create.
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            config.Tracing.Trace("token Expired");
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            spPermissions = CreateRoleDefinition_App(connector, connectionDetailsId, name, description, high, low, _accessToken, ref config);
                            return spPermissions;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            // Only these two codes lead to the name lookup. Any other parsed error
                            // is traced and rethrown.
                            if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                            {
                                config.Tracing.Trace("Retrieve Role Definitions.");

                                // A definition found by name is reused as it is. Its permissions
                                // are not compared with high and low.
                                spPermissions = RetrieveRoleDefinition_App(connector, connectionDetailsId, name, accessToken, config);
                                config.Tracing.Trace("Retrieve Role Definitions done.");
                                if (spPermissions == null)
                                {
                                    string parentSiteUrl = GetParentSite_App(connector, connectionDetailsId, accessToken, config);
                                    config.Tracing.Trace(string.Format("parentSiteUrl:{0}", parentSiteUrl));
                                    if (parentSiteUrl == "/")
                                    {
                                        parentSiteUrl = connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[0].ToString() + "/" + parentSiteUrl + connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[2].ToString();
                                        config.Tracing.Trace(string.Format("parentSiteUrl:{0}", parentSiteUrl));
                                    }
                                    else
                                    {
                                        config.Tracing.Trace(string.Format("parentSiteUrl1:{0}", parentSiteUrl));
                                        config.Tracing.Trace(string.Format("parentSiteUrl2:{0}", connector.absolute_url));
                                        config.Tracing.Trace(string.Format("parentSiteUrl3:{0}", connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[0].ToString()));

                                        parentSiteUrl = connector.absolute_url.Split(new[] { parentSiteUrl }, StringSplitOptions.None)[0].ToString() + "/" + parentSiteUrl;
                                        config.Tracing.Trace(string.Format("parentSiteUrl4:{0}", parentSiteUrl));
                                    }
                                    // Only _siteUrl moves to the parent. spSite, which
                                    // GetRequestDigest_App posts contextinfo to, still names the
                                    // original site. The move lasts for every later call on this
                                    // instance.
                                    _siteUrl = parentSiteUrl;
                                    config.Tracing.Trace(string.Format("parentSiteUrl:{0}", parentSiteUrl));
                                    // Retries the create on the parent with the tokens currently
                                    // held in the fields, and returns that result directly.
                                    spPermissions = CreateRoleDefinition_App(connector, connectionDetailsId, name, description, high, low, _accessToken, ref config);
                                    return spPermissions;
                                }
                            }
                            else
                            {
                                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("{0}", ex));
                config.Tracing.Trace(string.Format("{0}", ex.Message));
                // Treats the inner exception's message as the JSON error body. A match on the two
                // codes triggers the name lookup before the expiry check below runs.
                ErrorRootObject erroResult = ex.InnerException.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                {
                    config.Tracing.Trace(string.Format("Exited from Retrieve Role Definitions."));

                    spPermissions = RetrieveRoleDefinition_App(connector, connectionDetailsId, name, accessToken, config);
                }

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    config.Tracing.Trace(string.Format("token Expired"));
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    spPermissions = CreateRoleDefinition_App(connector, connectionDetailsId, name, description, high, low, _accessToken, ref config);
                    return spPermissions;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
            return spPermissions;
        }

        /// <summary>
        /// Token-path RemoveUsersFromGroup. It POSTs removebyid with a fresh digest and the bearer
        /// token. On an expired-token message it refreshes, stores the tokens and calls itself
        /// again. Every other failure is rethrown.
        /// </summary>
        internal void RemoveUsersFromGroup_App(Connector connector, Guid connectionDetailsId, string sharepointSite, string groupId, string userId, string accessToken, PluginConfig config)
        {
            string methodName = "RemoveUsersFromGroup_App";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                // Both ids go into the path unescaped, so they must be numeric text.
                string odataQuery = "_api/web/sitegroups(" + groupId + ")/users/removebyid(" + userId + ")";

                byte[] data = null;
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: User Removed from group successfully.", methodName));
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from  {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        // The expiry check comes first. Any other error body is parsed only for
                        // its message, which is always rethrown.
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            RemoveUsersFromGroup_App(connector, connectionDetailsId, sharepointSite, groupId, userId, _accessToken, config);
                            return;
                        }

                        config.Tracing.Trace(string.Format("Exited from  {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    RemoveUsersFromGroup_App(connector, connectionDetailsId, sharepointSite, groupId, userId, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
        }

        /// <summary>
        /// Token-path AddUsersToGroup. It POSTs one SP.User with a claims login name to the group's
        /// users collection, with a fresh digest and the bearer token, and retries after a token
        /// refresh when the token has expired. Every other failure is rethrown.
        /// </summary>
        internal void AddUsersToGroup_App(Connector connector, Guid connectionDetailsId, string sharepointSite, string groupId, string userName, string accessToken, PluginConfig config)
        {
            string methodName = "AddUsersToGroup_App";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                string odataQuery = "_api/web/sitegroups(" + groupId + ")/users";

                CreateGroupMetadata createGroup = new CreateGroupMetadata();

                createGroup = new CreateGroupMetadata()
                {
                    __metadata = new Metadata1()
                    {
                        type = "SP.User",
                    },
                    LoginName = "i:0#.f|membership|" + userName ?? "",
                };
                config.Tracing.Trace(string.Format("{0}: Create Folder Metadata: {1}", methodName, createGroup.Serialize()));
                byte[] data = Encoding.ASCII.GetBytes(createGroup.Serialize());
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.ContentType = "application/json;odata=verbose";
                createFileRequest.Accept = "application/json;odata=verbose";
                // ContentLength is taken from the ASCII bytes actually sent, which keeps the
                // header and the written body the same length.
                createFileRequest.ContentLength = data.Length;
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                config.Tracing.Trace(string.Format("{0}: User Added to group successfully.", methodName));
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();

                        // The refreshed tokens are stored before the retry, so a later plugin run
                        // starts from the new refresh token as well.
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            AddUsersToGroup_App(connector, connectionDetailsId, sharepointSite, groupId, userName, _accessToken, config);
                            return;
                        }
                        config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                        throw new InvalidPluginExecutionException(erroResult.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    AddUsersToGroup_App(connector, connectionDetailsId, sharepointSite, groupId, userName, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
        }

        /// <summary>
        /// Token-path CreateGroup. It creates the site group and returns its id. On one of the two
        /// listed codes it returns the id of an existing group with the same title, or -1 when
        /// RetrieveGroups_App finds none. It also refreshes and retries when a token has expired.
        /// </summary>
        internal int CreateGroup_App(Connector connector, Guid connectionDetailsId, string groupName, string groupDescription, string accessToken, PluginConfig config)
        {
            string methodName = "CreateGroup_App";
            GroupSP group = null;
            int grpId = 0;

            try
            {
                config.Tracing.Trace(string.Format("Inside {0}: ", methodName));
                string odataQuery = "_api/web/sitegroups";

                // Title and description are escaped with JsonText for the single-quoted body, as
                // in CreateGroup.
                byte[] data = Encoding.ASCII.GetBytes("{ '__metadata':{ 'type': 'SP.Group' }, 'Title':'" + JsonText(groupName) + "', 'Description':'" + JsonText(groupDescription) + "'}");

                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);
                config.Tracing.Trace(string.Format(" SiteUrl  {0} ", spSite));
                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                config.Tracing.Trace(string.Format(" Url  {0} ", fileCreationUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.ContentType = "application/json;odata=verbose";
                createFileRequest.Accept = "application/json;odata=verbose";
                createFileRequest.ContentLength = data.Length;
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                group = responseFolder.Deserialize<GroupSP>();
                grpId = Convert.ToInt32(group.d.Id);

            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        // The body is parsed before the expiry check here, so the code test runs
                        // first. An expiry body that carries neither code reaches the else branch
                        // and is retried there.
                        if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                        {
                            config.Tracing.Trace("Retrieve Groups.");
                            grpId = RetrieveGroups_App(connector, connectionDetailsId, groupName, accessToken, config);
                            config.Tracing.Trace(string.Format("Retrieved Group {0}", grpId));
                        }
                        else
                        {
                            if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                            {
                                GetTokenFromRefreshToken(_refreshToken, connector, config);
                                Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                                grpId = CreateGroup_App(connector, connectionDetailsId, groupName, groupDescription, _accessToken, config);
                                return grpId;
                            }
                            else
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Here the whole ex.ToString() is parsed as a JSON error body, while the
                // credential path parses only ex.Message.
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                if (erroResult.error.code == "-2130575293, Microsoft.SharePoint.SPException" || erroResult.error.code == "-2147024809, System.ArgumentException")
                {
                    config.Tracing.Trace("Retrieve Role Definitions.");
                    grpId = RetrieveGroups_App(connector, connectionDetailsId, groupName, accessToken, config);
                    config.Tracing.Trace(string.Format("Retrieved Group {0}", grpId));

                }

                // After the code check, the text is still scanned for expiry. Without it, the
                // failure is rethrown with the inner message.
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    grpId = CreateGroup_App(connector, connectionDetailsId, groupName, groupDescription, _accessToken, config);
                    return grpId;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }


            return grpId;
        }

        /// <summary>
        /// Token-path EnsureUser. It POSTs the claims logon name to ensureuser with a fresh digest
        /// and the bearer token, and returns the site user Id as a string, or an empty string when
        /// the response has none. On an expired-token body it refreshes, stores the tokens and
        /// returns the result of the retry.
        /// </summary>
        internal string EnsureUser_App(Connector connector, Guid connectionDetailsId, string email, string accessToken, PluginConfig config)
        {
            string methodName = "EnsureUser_App";
            Uri fileCreationUri = null;
            string odataQuery = string.Empty;
            byte[] data = null;
            Uri folderCreationUri = null;
            SPUser spUser = new SPUser();
            string UserID = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.", methodName));
                odataQuery = "_api/web/ensureuser";
                // Same body as EnsureUser: the claims prefix followed by the JSON-escaped email,
                // in a single-quoted JSON body.
                data = Encoding.ASCII.GetBytes("{'logonName':'i:0#.f|membership|" + JsonText(email) + "'}");
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);


                // fileCreationUri is never assigned in this method, so this trace shows an empty
                // value. The URL actually used is folderCreationUri below.
                config.Tracing.Trace(string.Format(" SiteUrl  {0} ", fileCreationUri));
                folderCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                config.Tracing.Trace(string.Format(" Url  {0} ", folderCreationUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(folderCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.ContentType = "application/json;odata=verbose";
                createFileRequest.Accept = "application/json;odata=verbose";
                createFileRequest.ContentLength = data.Length;

                byte[] result1 = HttpHelper.SendODataJsonRequestNew(folderCreationUri, "POST", data, createFileRequest, null, null, "", null);
                config.Tracing.Trace(string.Format("{0}: result: {1}.", methodName, result1.Length));
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
                spUser = responseFolder.Deserialize<SPUser>();
                if (!string.IsNullOrEmpty(spUser.d.Id))
                {
                    UserID = spUser.d.Id;
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        // The error body is parsed before the expiry test, so it has to be JSON
                        // even when the token has expired.
                        ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            UserID = EnsureUser_App(connector, connectionDetailsId, email, _accessToken, config);
                            return UserID;
                        }
                        else
                        {
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                // Non-web failures are always rethrown here. No expiry retry happens on this path.
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return UserID;
        }

        /// <summary>
        /// Token-path RetrieveGroups. It filters site groups by exact Title with the bearer token
        /// and returns the first Id, or -1 when there is no match or the tolerated SPException code
        /// is reported. Token expiry is answered with a refresh and a retry.
        /// </summary>
        internal int RetrieveGroups_App(Connector connector, Guid connectionDetailsId, string name, string accessToken, PluginConfig config)
        {
            string methodName = "RetrieveGroups_App";
            SPGroups reply = null;
            int groupID = -1;
            try
            {
                reply = new SPGroups();
                // The name is made into an OData literal and then percent-encoded, exactly as in
                // RetrieveGroups.
                string odataQuery = string.Format("_api/web/sitegroups/?$filter=Title eq '{0}'", Uri.EscapeDataString(ODataLiteral(name)));
                byte[] data = null;

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                // A read needs no digest, so only the bearer token and the verbose Accept header
                // are set.
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";

                //Retrieve List Data
                byte[] data1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "GET", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(data1, 0, data1.Length);
                reply = responseFolder.Deserialize<SPGroups>();

                if (reply.d.results.Count > 0)
                {
                    groupID = reply.d.results[0].Id;
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            groupID = RetrieveGroups_App(connector, connectionDetailsId, name, _accessToken, config);
                            return groupID;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            // This code leaves groupID at -1; any other code is rethrown.
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                            {
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Parses ex.ToString() as a JSON error and rethrows as a plain Exception for every
                // code except the tolerated one. Only a tolerated code reaches the expiry check
                // below.
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    groupID = RetrieveGroups_App(connector, connectionDetailsId, name, _accessToken, config);
                    return groupID;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
            return groupID;
        }

        /// <summary>
        /// Token-path DeleteRoleDefinition. It sends a POST carrying the DELETE override header,
        /// with a fresh digest and the bearer token. It refreshes and retries when the token has
        /// expired, and ignores the listed SPException code.
        /// </summary>
        internal void DeleteRoleDefinition_App(Connector connector, Guid connectionDetailsId, string roleId, string accessToken, PluginConfig config)
        {
            string methodName = "DeleteRoleDefinition_App";
            try
            {
                string odataQuery = string.Format("_api/web/roledefinitions({0})", roleId);

                byte[] data = null;
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                // X-HTTP-Method: DELETE lets the POST below act as a delete, as in
                // DeleteRoleDefinition.
                createFileRequest.Headers.Add("X-HTTP-Method", "DELETE");
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                //No response 
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            DeleteRoleDefinition_App(connector, connectionDetailsId, roleId, _accessToken, config);
                            return;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            // Failures with this code are treated as done, and the method returns
                            // normally.
                            if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                            {
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the tolerated code lets a non-web failure reach the expiry retry.
                // Everything else is rethrown as a plain Exception.
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    DeleteRoleDefinition_App(connector, connectionDetailsId, roleId, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
        }
        /// <summary>
        /// Token-path DeleteGroup. It POSTs sitegroups/removebyid('grpId') with a fresh digest and
        /// the bearer token, and retries after a token refresh when the token has expired. The
        /// listed SPException code is ignored.
        /// </summary>
        internal void DeleteGroup_App(Connector connector, Guid connectionDetailsId, string grpId, string accessToken, PluginConfig config)
        {
            string methodName = "DeleteGroup_App";
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}: ", methodName));
                // The group id is quoted but not escaped, so it must be plain numeric text.
                string odataQuery = "_api/web/sitegroups/removebyid('" + grpId + "')";

                config.Tracing.Trace(string.Format("{0}:odataQuery.", odataQuery));
                byte[] data = null;
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            DeleteGroup_App(connector, connectionDetailsId, grpId, _accessToken, config);
                            return;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            // Apart from expiry, only this SPException code is tolerated.
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                            {
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    DeleteGroup_App(connector, connectionDetailsId, grpId, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }

        }
        /// <summary>
        /// Token-path AddUserToGroup. It adds every UserEmail to group grpId, one POST per user,
        /// and returns the last response body. The try block surrounds the whole loop, so the first
        /// failure ends processing. On expiry the tokens are refreshed and stored, and the whole
        /// method runs again.
        /// </summary>
        internal string AddUserToGroup_App(Connector connector, Guid connectionDetailsId, int grpId, IEnumerable<UserList> userEmail, string accessToken, PluginConfig config)
        {
            string methodName = "AddUserToGroup_App";
            string Response = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}: ", methodName));
                for (int i = 0; i < userEmail.Count(); i++)
                {
                    string odataQuery = "_api/web/sitegroups(" + grpId + ")/users";
                    config.Tracing.Trace(string.Format("odataQuery {0}: ", odataQuery));

                    byte[] data = Encoding.ASCII.GetBytes("{ '__metadata': { 'type': 'SP.User' }, 'LoginName':'i:0#.f|membership|" + JsonText(userEmail.ToList()[i].UserEmail) + "' }");
                    // A fresh digest is fetched for each user, so a long list makes one extra
                    // contextinfo request per entry.
                    string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                    Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                    config.Tracing.Trace(string.Format("odataQuery url {0}: ", fileCreationUri.AbsolutePath));
                    HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                    createFileRequest.Headers.Add("X-RequestDigest", _digest);
                    createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                    createFileRequest.ContentType = "application/json;odata=verbose";
                    createFileRequest.Accept = "application/json;odata=verbose";
                    createFileRequest.ContentLength = data.Length;
                    byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                    Response = Encoding.UTF8.GetString(result1, 0, result1.Length);
                    config.Tracing.Trace("Got Response  .");
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            // The retry walks userEmail again from the first entry.
                            Response = AddUserToGroup_App(connector, connectionDetailsId, grpId, userEmail, _accessToken, config);
                            return Response;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            // A failure with this code ends the loop quietly, and the body of the
                            // last successful add is returned.
                            if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                            {
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parses ex.ToString() as a JSON error. Codes other than the tolerated one are
                // rethrown as a plain Exception before the expiry check is reached.
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2130575293, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    Response = AddUserToGroup_App(connector, connectionDetailsId, grpId, userEmail, _accessToken, config);
                    return Response;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
            return Response;

        }
        /// <summary>
        /// Token-path RetrieveRoleDefinition. It returns an SPPermission holding the first
        /// definition whose Name matches, or null when there is none. CreateRoleDefinition_App uses
        /// that null to decide whether to climb to the parent site. Expired tokens are refreshed
        /// and the lookup is repeated.
        /// </summary>
        public SPPermission RetrieveRoleDefinition_App(Connector connector, Guid connectionDetailsId, string name, string accessToken, PluginConfig config)
        {
            string methodName = "RetrieveRoleDefinition";

            SPPermissions reply = null;

            SPPermission spPermission = new SPPermission();
            try
            {
                reply = new SPPermissions();

                // The name is made into an OData literal and then percent-encoded, as in the
                // credential-path lookup.
                string odataQuery = "_api/web/roledefinitions?$filter= Name eq '" + Uri.EscapeDataString(ODataLiteral(name)) + "'";

                byte[] data = null;
                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                config.Tracing.Trace(string.Format("group name {0} odata {1}", name, odataQuery));
                byte[] data1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "GET", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(data1, 0, data1.Length);
                reply = responseFolder.Deserialize<SPPermissions>();

                // An empty result list yields null.
                if (reply.d.results.Count == 0)
                {
                    config.Tracing.Trace("error");
                    spPermission = null;
                }
                else
                {
                    spPermission.d = reply.d.results[0];
                }
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            spPermission = RetrieveRoleDefinition_App(connector, connectionDetailsId, name, _accessToken, config);
                            return spPermission;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            // This SPException code leaves the empty SPPermission from the start
                            // of the method as the result.
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                            {
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-web failures are parsed from ex.Message and filtered by the same code; this
                // path makes no expiry retry.
                ErrorRootObject erroResult = ex.Message.Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
            }
            return spPermission;
        }

        /// <summary>
        /// Token-path BreakInheritanceOfSPFolder. It POSTs breakroleinheritance with
        /// copyRoleAssignments=false and clearSubscopes=true, a fresh digest and the bearer token.
        /// The folder's item then has none of its parent's assignments. Expiry leads to a refresh
        /// and a retry.
        /// </summary>
        internal void BreakInheritanceOfSPFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string accessToken, PluginConfig config)
        {
            string methodName = "BreakInheritanceOfSPFolder_App";
            try
            {
                // Apostrophes are doubled before the path is built, for the single-quoted OData
                // literal.
                relativeUrl = relativeUrl.Replace("'", "''");

                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + relativeUrl + "')/ListItemAllFields/breakroleinheritance(copyRoleAssignments=false,clearSubscopes=true)";

                byte[] data = null;
                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            BreakInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                            return;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            // Web failures with this SPException code are ignored; any other code
                            // is rethrown.
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-web failures are parsed from ex.ToString(). Only the
                // ResourceNotFoundException code goes on to the expiry check; every other code is
                // rethrown as a plain Exception.
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    BreakInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
        }

        /// <summary>
        /// Token-path BreakInheritanceOfSPSite. It breaks inheritance on the list whose title is
        /// passed in relativeUrl, using lists/getByTitle and the same fixed flags, with a fresh
        /// digest and the bearer token. Expiry leads to a refresh and a retry.
        /// </summary>
        internal void BreakInheritanceOfSPSite_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string accessToken, PluginConfig config)
        {
            string methodName = "BreakInheritanceOfSPSite_App";
            try
            {
                // The value is a list title here, and its apostrophes are doubled for the OData
                // literal.
                relativeUrl = relativeUrl.Replace("'", "''");

                string odataQuery = "_api/web/lists/getByTitle('" + relativeUrl + "')/breakroleinheritance(copyRoleAssignments=false,clearSubscopes=true)";

                byte[] data = null;

                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();

                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            BreakInheritanceOfSPSite_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                            return;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    BreakInheritanceOfSPSite_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
        }

        /// <summary>
        /// Token-path AssignGroupOrUserToFolder. It grants role definition permissionId to
        /// principal groupId on the folder's list item, with a fresh digest and the bearer token.
        /// Expiry leads to a refresh and a retry; the listed SPException code is ignored.
        /// </summary>
        internal void AssignGroupOrUserToFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string groupId, string permissionId, string accessToken, PluginConfig config)
        {
            string methodName = "AssignGroupOrUserToFolder_App";
            try
            {
                relativeUrl = relativeUrl.Replace("'", "''");

                // The principal and role ids go unquoted into the parameter list, so both must be
                // numeric text.
                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + relativeUrl + "')/ListItemAllFields/roleassignments/addroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";

                byte[] data = null;

                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            AssignGroupOrUserToFolder_App(connector, connectionDetailsId, relativeUrl, groupId, permissionId, _accessToken, config);
                            return;
                        }
                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                // A ResourceNotFoundException code is tolerated here and then checked for expiry.
                // Other codes are rethrown as a plain Exception.
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    AssignGroupOrUserToFolder_App(connector, connectionDetailsId, relativeUrl, groupId, permissionId, _accessToken, config);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }
        }
        /// <summary>
        /// Token-path RemoveGroupOrUserFromFolder. It removes the principal's role assignment from
        /// the folder's list item, limited to permissionId when one is given. It retries after a
        /// token refresh when the token has expired. permissionId comes last because it is
        /// optional.
        /// </summary>
        internal void RemoveGroupOrUserFromFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string groupId, string accessToken, PluginConfig config, string permissionId = null)
        {
            string methodName = "RemoveGroupOrUserFromFolder_App";
            string odataQuery = "";

            try
            {
                relativeUrl = relativeUrl.Replace("'", "''");
                // A non-null permissionId adds roleDefId to the call; otherwise only principalid
                // is sent.
                if (permissionId != null)
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + relativeUrl + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";
                }
                else
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + relativeUrl + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ")";

                }
                byte[] data = null;

                string _digest = GetRequestDigest_App(config, connector, connectionDetailsId);

                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", _siteUrl, odataQuery));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add("X-RequestDigest", _digest);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                createFileRequest.Accept = "application/json;odata=verbose";
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                string responseFolder = Encoding.UTF8.GetString(result1, 0, result1.Length);

            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    {
                        string message = new StreamReader(data).ReadToEnd();
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            // The retry passes permissionId through, so the repeated call removes
                            // the same assignment form.
                            RemoveGroupOrUserFromFolder_App(connector, connectionDetailsId, relativeUrl, groupId, _accessToken, config, permissionId);
                            return;
                        }

                        else
                        {
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();
                            if (erroResult.error.code != "-2146232832, Microsoft.SharePoint.SPException")
                            {
                                throw new InvalidPluginExecutionException(erroResult.error.message.value);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject erroResult = ex.ToString().Deserialize<ErrorRootObject>();
                // Non-web failures other than the ResourceNotFoundException code are rethrown as a
                // plain Exception.
                if (erroResult.error.code != "-1, Microsoft.SharePoint.Client.ResourceNotFoundException")
                {
                    throw new Exception(erroResult.error.message.value);
                }
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    RemoveGroupOrUserFromFolder_App(connector, connectionDetailsId, relativeUrl, groupId, _accessToken, config, permissionId);
                    return;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }

        }
        /// <summary>
        /// POSTs to _api/contextinfo with the bearer token and returns FormDigestValue from the
        /// verbose response under d.GetContextWebInformation. Every _App write calls it first. On
        /// expiry it refreshes and stores the tokens and calls itself again, so the calling
        /// method's next header already reads the new _accessToken.
        /// </summary>
        public string GetRequestDigest_App(PluginConfig config, Connector connector, Guid connectionDetailsId)
        {
            Digest digestResult = null;
            string methodName = "GetRequestDigest_App";
            string _digest = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                // Evaluating this trace argument calls GetTenantId, which sends its own request to
                // connector.absolute_url before the digest request goes out.
                config.Tracing.Trace(string.Format("Tetant ID : {0}", GetTenantId(connector.absolute_url, config)));
                string odataQuery = contextInfoQuery;
                byte[] data = null;
                // spSite, not _siteUrl, is the base here, so the digest always comes from the site
                // this instance was constructed for.
                Uri fileCreationUri = new Uri(string.Format("{0}/{1}", spSite, odataQuery));
                config.Tracing.Trace(string.Format("Url {0}", fileCreationUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                config.Tracing.Trace(string.Format("Webrequest {0}", createFileRequest));
                byte[] result1 = HttpHelper.SendODataJsonRequestNew(fileCreationUri, "POST", data, createFileRequest, null, null, "", null);
                config.Tracing.Trace(string.Format("response Came"));
                string response = Encoding.UTF8.GetString(result1, 0, result1.Length);
                digestResult = response.Deserialize<Digest>();
                config.Tracing.Trace(string.Format("response Came - Digest {0}", digestResult.d.GetContextWebInformation.FormDigestValue));
                _digest = digestResult.d.GetContextWebInformation.FormDigestValue;
                return _digest;
            }
            catch (WebException we)
            {
                using (WebResponse response = we.Response)
                {
                    config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    config.Tracing.Trace(string.Format("Exited from 12345:{0} Error code: {1}", methodName, httpResponse.StatusCode));
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data1 = response.GetResponseStream())
                    {
                        string message = new StreamReader(data1).ReadToEnd();
                        // An expired token is refreshed and stored, and the digest request is
                        // repeated with the new token.
                        if (message.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            _digest = GetRequestDigest_App(config, connector, connectionDetailsId);
                            return _digest;
                        }
                        else
                        {

                            config.Tracing.Trace(string.Format("Exited from 12345 {0}.", methodName));
                            ErrorRootObject erroResult = message.Deserialize<ErrorRootObject>();

                            // Any other contextinfo failure is rethrown with the server's message,
                            // which also aborts the write that asked for the digest.
                            throw new InvalidPluginExecutionException(erroResult.error.message.value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // For non-web failures the inner message, or the outer one when there is no inner
                // exception, is scanned for the expiry phrase.
                string message1 = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                if (message1.ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    config.Tracing.Trace("token is expired get refresh token.");
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    _digest = GetRequestDigest_App(config, connector, connectionDetailsId);
                    return _digest;
                }
                else
                {
                    config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                    throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
                }
            }


        }

        /// <summary>
        /// Reads a JSON byte array into T with DataContractJsonSerializer. The string responses
        /// elsewhere in this class go through the separate string Deserialize extension instead.
        /// </summary>
        private static T Deserialize<T>(byte[] data)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            var ms = new MemoryStream(data);
            var obj = (T)ser.ReadObject(ms);
            return obj;
        }

        /// <summary>
        /// Prepares a value for a single-quoted OData string literal by doubling every apostrophe,
        /// so Bob's becomes Bob''s. A null value becomes an empty string, which gives the literal
        /// '' in a query.
        /// </summary>
        private static string ODataLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        private static string JsonText(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\' || c == '\'' || c == '"' || c < ' ')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Finds the directory tenant id by sending a request with an empty bearer token to the
        /// given site. It reads the realm from the WWW-Authenticate header of the rejected
        /// response. It returns an empty string if the request unexpectedly succeeds or the header
        /// is too short to hold an id.
        /// </summary>
        internal string GetTenantId(string sharepointSiteToPing, PluginConfig config)
        {
            string methodName = "GetTenantId";
            string tenantId = string.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}", methodName));
                var wr = WebRequest.Create(sharepointSiteToPing);
                // The header carries the Bearer scheme with no token, so the site refuses the
                // request and names its realm in the challenge.
                wr.Headers.Add("Authorization: Bearer ");
                using (var response = wr.GetResponse())
                {
                }
                config.Tracing.Trace(string.Format("Got TenantID"));
            }
            catch (WebException webex)
            {
                // The realm value starts right after the 14-character prefix Bearer realm=". With
                // the prefix at index 0 the id starts at index 14, and a header of at least 50
                // characters yields the 36-character hyphenated GUID.
                var bearer_Response_Header = webex.Response.Headers["WWW-Authenticate"];
                var realmstr = "Bearer realm=\"";
                var realmindex = bearer_Response_Header.IndexOf(realmstr, StringComparison.Ordinal);
                var realmguid_pos = realmindex + realmstr.Length;
                // The length check keeps Substring from reading past the end of a short header. A
                // shorter header leaves tenantId empty.
                if (bearer_Response_Header.Length >= realmguid_pos + 36)
                {
                    tenantId = bearer_Response_Header.Substring(realmguid_pos, 36);

                    config.Tracing.Trace(string.Format("Got TenantID {0}", tenantId));
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return tenantId;
        }

        /// <summary>
        /// Exchanges the refresh token for new tokens at the login host's tenant-specific
        /// oauth2/token endpoint, using a form-encoded refresh_token grant. It then stores the
        /// returned access and refresh tokens in the fields. It does not store them anywhere else;
        /// every caller follows it with UpdateConnectionDetailsRecord.
        /// </summary>
        public void GetTokenFromRefreshToken(string _refreshToken, Connector connector, PluginConfig config)
        {
            string methodName = "GetTokenFromRefreshToken";
            try
            {
                // The parameter named _refreshToken hides the field. The request sends the
                // argument, and the field is set below through this.
                string clientId = connector.id;

                // The redirect URI must match the one registered for the OAuth client. It is built
                // from the CRM scheme in _crmUrl, the value returned by Utility.ReadLicenseRecords
                // and a fixed web resource path.
                string redirectURL = _crmUrl + "://" + Utility.ReadLicenseRecords(config) + "/WebResources/lorleza_/Attach2Dynamics/Callback.html";
                config.Tracing.Trace(string.Format("redirectURL {0}.", redirectURL));
                // Every value is URL-encoded because the body is
                // application/x-www-form-urlencoded. A secret or token containing & or = would
                // otherwise be split into extra fields.
                string tokenParams = "client_id=" + WebUtility.UrlEncode(clientId) + "&refresh_token=" + WebUtility.UrlEncode(_refreshToken) + "&client_secret=" + WebUtility.UrlEncode(_secret) +
                       "&grant_type=refresh_token&redirect_uri=" + WebUtility.UrlEncode(redirectURL);
                byte[] data = Encoding.UTF8.GetBytes(tokenParams);
                // The tenant id from GetTenantId forms the path segment, so each refresh first
                // makes one more request to connector.absolute_url.
                Uri fileCreationUri = new Uri(Hosts.Login + "/" + GetTenantId(connector.absolute_url, config) + "/oauth2/token");
                config.Tracing.Trace(string.Format("URL {0}.", fileCreationUri));
                HttpWebRequest createFileRequest = (HttpWebRequest)WebRequest.Create(fileCreationUri);
                createFileRequest.ContentType = "application/x-www-form-urlencoded";
                byte[] result1 = HttpHelper.SendODataJsonRequestForTokens(fileCreationUri, "POST", data, createFileRequest, null, config, null, "");
                string response = Encoding.UTF8.GetString(result1, 0, result1.Length);
                TokensParam tokenStrings = response.Deserialize<TokensParam>();
                // Both fields are replaced together, so the next request and the next refresh both
                // use the newly issued pair.
                _accessToken = tokenStrings.access_token;
                this._refreshToken = tokenStrings.refresh_token;
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                // Any failure, including a rejected refresh token, is rethrown as an
                // InvalidPluginExecutionException. The caller's retry then does not happen and the
                // old tokens stay in the fields.
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
    }
}
