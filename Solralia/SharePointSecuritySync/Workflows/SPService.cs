/*
 * Manages SharePoint site groups and folder permissions through the SharePoint REST API: it
 * creates, finds and deletes site groups, adds and removes group members, breaks or resets
 * permission inheritance on folders, grants or revokes role assignments, and deletes role
 * definitions. Most operations come in two forms. The plain form authenticates through an
 * SpoAuthUtility kept in _spo and reuses one request digest cached in _digest. The _App form sends
 * the _accessToken field as a Bearer token and, for writes, fetches a fresh digest from
 * GetRequestDigest_App. When an _App call sees an expired-JWT message, it calls
 * GetTokenFromRefreshToken (which resolves the tenant through GetTenantId and replaces both token
 * fields), saves the new pair to the connection-detail record, and runs itself again. SharePoint
 * error bodies are read as ErrorRootObject, and each method lets certain error codes pass without
 * throwing.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Solralia.SharePointSecuritySync.Workflows.BusinessEntity;
using Solralia.SharePointSecuritySync.Workflows.Helper;
using Microsoft.Crm.Sdk.Messages;

namespace Solralia.SharePointSecuritySync.Workflows
{
    /// <summary>
    /// Each instance holds credentials, a lazily built _spo session, a cached digest and the
    /// current token pair. Its methods change these fields and nothing here synchronises access to
    /// them, so one instance carries state from one call to the next.
    /// </summary>
    public class SPService
    {

        private const string contextInfoQuery = "_api/contextinfo";
        private string _id = string.Empty;
        /// <summary>
        /// Holds the decrypted secret: both parameterised constructors run the stored value through
        /// Decryption.decryptKey before keeping it. It is reused both for SpoAuthUtility.Create and
        /// as the client_secret in the refresh-token request.
        /// </summary>
        private string _secret = string.Empty;
        private string _siteUrl = string.Empty;
        /// <summary>
        /// Built by the first constructor, or lazily by any plain method that finds it null, and
        /// reused afterwards. The _App methods never read it.
        /// </summary>
        private SpoAuthUtility _spo = null;
        /// <summary>
        /// Filled on the first plain call and then sent unchanged by every later plain call on this
        /// instance. No code path here clears or renews it.
        /// </summary>
        private string _digest = null;

        /// <summary>
        /// Base address for SpoAuthUtility.Create and for the contextinfo call in
        /// GetRequestDigest_App. Only the two parameterised constructors set it, so after the
        /// parameterless constructor it stays null.
        /// </summary>
        Uri spSite = null;
        /// <summary>
        /// Both token fields hold decrypted values. GetTokenFromRefreshToken overwrites them, and
        /// every _App request reads _accessToken at the moment it builds its Authorization header.
        /// That is how a retried call picks up the new token without using its accessToken
        /// argument.
        /// </summary>
        string _accessToken = string.Empty;
        string _refreshToken = string.Empty;
        /// <summary>
        /// Keeps only the URI scheme of the Dynamics address (see the second constructor).
        /// GetTokenFromRefreshToken puts "://" after it to build the redirect URL.
        /// </summary>
        private string _crmUrl = string.Empty;

        private Decryption decrypt = new Decryption();
        /// <summary>
        /// Username and password mode. The password is decrypted and the _spo session is built at
        /// once, so the plain methods find _spo already set and use _siteUrl as spSite.
        /// </summary>
        public SPService(string username, string password, string siteUrl)
        {
            Decryption d = new Decryption();
            this._id = username;
            this._secret = d.decryptKey(password);
            this._siteUrl = siteUrl;
            spSite = new Uri(siteUrl);

            // The secret is HTML-encoded before it is passed here, and so is it in the
            // folder-level plain methods. The group-level plain methods (RemoveUsersFromGroup,
            // CreateGroup, RetrieveGroups and the rest) pass it without encoding when they rebuild
            // _spo.
            this._spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
        }

        /// <summary>
        /// App mode. The connector supplies the client id and the encrypted client secret, and the
        /// access and refresh tokens arrive encrypted and are decrypted here. No _spo is built, so
        /// this set-up serves the _App methods.
        /// </summary>
        internal SPService(string siteUrl, string accessToken, string refreshToken, Connector connector, string crmUrl)
        {
            _id = connector.id;
            _secret = decrypt.decryptKey(connector.secret); ;
            _siteUrl = siteUrl;
            spSite = new Uri(_siteUrl);

            _accessToken = decrypt.decryptKey(accessToken);
            _refreshToken = decrypt.decryptKey(refreshToken);
            _crmUrl = crmUrl.Split('?')[0].Split(':')[0];
        }
        /// <summary>
        /// Leaves spSite null and the token and credential fields empty. GetTenantId and
        /// UpdateConnectionDetailsRecord need none of these fields.
        /// </summary>
        internal SPService()
        {

        }


        /// <summary>
        /// Posts the resetroleinheritance action to the list item behind the folder. SharePoint
        /// then drops the item's unique role assignments and makes it inherit from its parent
        /// again. No response data is used.
        /// </summary>
        internal void ResetRoleInheritanceOfSPFolder(string relativeUrl)
        {
            string func = "ResetRoleInheritanceOfSPFolder";
            try
            {
                if (this._spo == null)
                {
                    this._spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // ODataLiteral doubles each single quote because the path sits inside a
                // single-quoted OData literal. For example, Bob's Files is sent as 'Bob''s Files'.
                var odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/resetroleinheritance";

                byte[] content = null;
                // Only the first plain call on an instance fetches the digest. Every later call,
                // in this or any other plain method, reuses the cached value.
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // SharePoint requires a form digest on REST write requests. The request object is
                // built here so the header can be attached, and then HttpHelper sends it with the
                // _spo session.
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);

            }
            catch (WebException ex)
            {
                // The response to a failed HTTP exchange carries a SharePoint JSON error body,
                // which is read into ErrorRootObject below.
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        // An error whose code string is exactly -2146232832,
                        // Microsoft.SharePoint.SPException is tolerated and the method returns
                        // normally. Any other code is rethrown as InvalidPluginExecutionException
                        // with SharePoint's message text.
                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                // Handles only exceptions raised in the try body that are not WebException; an
                // exception thrown inside the WebException handler above is not caught here. The
                // message is expected to be JSON error text. The same code is tolerated, and any
                // other code is rethrown as a plain Exception.
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json.error.message.value);
            }

        }

        /// <summary>
        /// Removes one user from one site group by their numeric ids through
        /// sitegroups(id)/users/removebyid. It uses the plain _spo session and cached digest, and
        /// reports its progress through config.Tracing.
        /// </summary>
        internal void RemoveUsersFromGroup(string sharepointSite, string groupId, string userId, WorkflowConfig config)
        {
            string func = "RemoveUsersFromGroup";
            try
            {
                config.Tracing.Trace("Inside " + func + ".");
                // Both ids go into the path unquoted, so they must be numeric principal ids. For
                // example, groupId 7 and userId 12 give sitegroups(7)/users/removebyid(12).
                string odataQuery = "_api/web/sitegroups(" + groupId + ")/users/removebyid(" + userId + ")";
                if (this._spo == null)
                {
                    config.Tracing.Trace(func + ": _spo is null.");
                    this._spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                byte[] content = null;
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                config.Tracing.Trace(func + ": result: " + result.Length + ".");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace(func + ": User Removed from group successfully.");

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    config.Tracing.Trace("Exited from  " + func + ".");
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    config.Tracing.Trace("Exited from:" + func + " Error code: " + httpResponse.StatusCode + "");
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace("Exited from  " + func + ".");
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        // As in the folder methods, only the -2146232832 SPException code is
                        // tolerated; any other HTTP failure becomes
                        // InvalidPluginExecutionException.
                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike most plain methods, this catch does not parse the message. Every non-HTTP
                // failure is rethrown, using the inner exception's message when there is one.
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(
                    ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }
        }

        /// <summary>
        /// Creates a site group and returns its numeric id. If SharePoint refuses with the
        /// -2130575293 SPException code, the method looks the group up by title through
        /// RetrieveGroups and returns that id. Any other error code is rethrown.
        /// </summary>
        internal int CreateGroup(string groupName, string groupDescription, WorkflowConfig config)
        {
            string func = "CreateGroup";
            GroupSP json = null;

            int grpId = 0;
            try
            {
                config.Tracing.Trace("Inside " + func + ": ");

                string odataQuery = "_api/web/sitegroups";

                if (this._spo == null)
                {
                    config.Tracing.Trace(func + ": _spo is null.");
                    this._spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }
                byte[] content = Encoding.ASCII.GetBytes("{ '__metadata':{ 'type': 'SP.Group' }, 'Title':'" + JsonText(groupName) + "', 'Description':'" + JsonText(groupDescription) + "'}");
                config.Tracing.Trace("get Digest: ");
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }
                config.Tracing.Trace("Digest got: ");

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace($"Url {url}: ");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                // A successful create returns the new group under d, and its Id is converted to
                // int for the return value.
                json = res.Deserialize<GroupSP>();

                grpId = Convert.ToInt32(json.d.Id);

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {

                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        config.Tracing.Trace($"{text}");
                        ErrorRootObject spUpdateError = text.Deserialize<ErrorRootObject>();

                        // This is the only code that changes the outcome. Instead of failing, the
                        // method queries the group by the same name and returns the existing id,
                        // so a repeat create with that title still yields a usable id.
                        if (spUpdateError.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                        {
                            config.Tracing.Trace("Retrieve Groups.");

                            grpId = this.RetrieveGroups(groupName, config);
                            config.Tracing.Trace($"Retrieved Group {grpId}");
                        }

                        else
                            throw new InvalidPluginExecutionException(spUpdateError.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                // This is the same fallback for exceptions that are not WebException, applied when
                // their message parses as a SharePoint error with the same code.
                ErrorRootObject spUpdateError = ex.Message.Deserialize<ErrorRootObject>();
                if (spUpdateError.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                {
                    config.Tracing.Trace("Retrieve Role Definitions.");

                    grpId = this.RetrieveGroups(groupName, config);
                    config.Tracing.Trace($"Retrieved Group {grpId}");

                }
                else
                    throw new Exception(spUpdateError.error.message.value);
            }
            return grpId;
        }

        /// <summary>
        /// Finds a site group by exact title and returns the Id of the first match. The tracing
        /// func label names another operation, but the request is a sitegroups query.
        /// </summary>
        internal int RetrieveGroups(string name, WorkflowConfig config)
        {
            string func = "RetrieveRoleDefinition";
            SPGroups json = null;
            try
            {
                json = new SPGroups();
                if (this._spo == null)
                {
                    this._spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                // The name is quote-doubled for the OData literal and then percent-encoded because
                // it sits in the query string. For example, Sales & Ops becomes Sales%20%26%20Ops,
                // so the ampersand does not split the query.
                var odataQuery = $"_api/web/sitegroups/?$filter=Title eq '{Uri.EscapeDataString(ODataLiteral(name))}'";

                config.Tracing.Trace($"{odataQuery}");

                byte[] content = null;
                // This is a GET, but the method still makes sure a digest exists and attaches it,
                // in the same way as the write methods.
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace($"{this._spo.SiteUrl + odataQuery}");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "GET", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace(res);
                json = res.Deserialize<SPGroups>();
                config.Tracing.Trace($"got gr");

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = wr.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        ErrorRootObject json1 = text.Deserialize<ErrorRootObject>();
                        config.Tracing.Trace($"{text}");

                        if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json1.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json1 = ex.Message.Deserialize<ErrorRootObject>();
                if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json1.error.message.value);
            }

            // Takes the first element of d.results. If several groups share the title, the first
            // one SharePoint returns wins. If none match, the result set is empty and the indexing
            // throws.
            return json.d.results[0].Id;

        }

        /// <summary>
        /// Reads the folder item's role assignments with their RoleDefinitionBindings expanded in
        /// the same response, so one call shows every principal and the permission levels it holds
        /// on the folder.
        /// </summary>
        internal GroupOfFolder RetrieveGroupsFromFolder(string relativeUrl, WorkflowConfig config)
        {
            string func = "RetrieveGroupsFromFolder";
            GroupOfFolder json = null;
            try
            {
                // A new GroupOfFolder is created before the request. If an error is tolerated
                // below, this default object is what the method returns.
                json = new GroupOfFolder();
                if (this._spo == null)
                {
                    this._spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                // $expand=RoleDefinitionbindings asks SharePoint to embed each assignment's role
                // definitions instead of returning deferred links, which saves one request per
                // assignment.
                var odataQuery = string.Format("_api/web/getFolderByServerRelativeUrl('{0}')/ListItemAllFields/RoleAssignments?$expand=RoleDefinitionbindings", ODataLiteral(relativeUrl));

                config.Tracing.Trace($"{odataQuery}");

                byte[] content = null;
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                config.Tracing.Trace($"{this._spo.SiteUrl + odataQuery}");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "GET", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace(res);
                json = res.Deserialize<GroupOfFolder>();
                config.Tracing.Trace($"got gr");

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = wr.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        ErrorRootObject json1 = text.Deserialize<ErrorRootObject>();
                        config.Tracing.Trace($"{text}");

                        if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json1.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json1 = ex.Message.Deserialize<ErrorRootObject>();
                if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json1.error.message.value);
            }

            return json;

        }

        /// <summary>
        /// Adds each listed user to the group, one POST per user, and returns the raw JSON body of
        /// the last successful add, or an empty string if none succeeded. The try sits inside the
        /// loop, so a tolerated error for one user lets the loop go on to the next.
        /// </summary>
        internal string AddUserToGroup(int grpId, IEnumerable<UserList> userEmail, WorkflowConfig config)
        {
            string func = "AddUserToGroup";
            string jsonresult = string.Empty;
            config.Tracing.Trace("Inside " + func + ": ");
            // Count() and ToList() enumerate the sequence again on every pass. The sequence must
            // therefore give the same items in the same order each time, or index i may point at a
            // different user.
            for (var i = 0; i < userEmail.Count(); i++)
            {
            try
            {
                {
                    string odataQuery = "_api/web/sitegroups(" + grpId + ")/users";

                    config.Tracing.Trace("odataQuery " + odataQuery + ": ");

                    if (this._spo == null)
                    {
                        config.Tracing.Trace(func + ": _spo is null.");
                        this._spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                    }
                    // The email is placed after the i:0#.f|membership| prefix, which is the
                    // claims-encoded login name SharePoint Online uses for directory users.
                    // JsonText keeps quotes in the address from breaking the single-quoted body.
                    byte[] content = Encoding.ASCII.GetBytes("{ '__metadata': { 'type': 'SP.User' }, 'LoginName':'i:0#.f|membership|" + JsonText(userEmail.ToList()[i].UserEmail) + "' }");
                    if (this._digest == null)
                    {
                        this._digest = this._spo.GetRequestDigest();
                    }

                    Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                    config.Tracing.Trace("odataQuery url " + url.AbsolutePath + ": ");
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Headers.Add("X-RequestDigest", this._digest);

                    var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                    jsonresult = Encoding.UTF8.GetString(result, 0, result.Length);
                    config.Tracing.Trace("Got Response  " + "");
                }

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)

                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);


                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        // Here the -2130575293 SPException code is the tolerated one, not the
                        // -2146232832 code used by the removal methods. When it appears, that user
                        // is skipped and the loop continues.
                        if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                    throw new Exception(json.error.message.value);
            }
            }
            return jsonresult;
        }

        /// <summary>
        /// Deletes a role definition by id. The roleId string goes into the path unquoted, so it
        /// must be the numeric id, for example roledefinitions(1073741830).
        /// </summary>
        internal void DeleteRoleDefinition(string roleId, WorkflowConfig config)
        {
            string func = "DeleteRoleDefinition";
            try
            {
                config.Tracing.Trace("Delete Role Definition");
                string odataQuery = string.Format("_api/web/roledefinitions({0})", roleId);

                if (this._spo == null)
                {
                    config.Tracing.Trace(func + ": _spo is null.");
                    this._spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }


                byte[] content = null;
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);
                // SharePoint REST takes deletes as a POST with X-HTTP-Method set to DELETE, which
                // is why the call below still passes POST.
                request.Headers.Add("X-HTTP-Method", "DELETE");

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                config.Tracing.Trace("Permission Deleted");

                var res = Encoding.UTF8.GetString(result, 0, result.Length);

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        // A failure with the -2130575293 SPException code is tolerated, so the
                        // method returns normally. Every other code is rethrown.
                        if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                    throw new Exception(json.error.message.value);
            }
        }

        /// <summary>
        /// Deletes a site group by id. Unlike RemoveUsersFromGroup, the id is placed inside quotes
        /// after ODataLiteral, for example removebyid('7').
        /// </summary>
        internal void DeleteGroup(string grpId, WorkflowConfig config)
        {
            string func = "DeleteGroup";
            try
            {
                config.Tracing.Trace("Inside " + func + ": ");

                string odataQuery = "_api/web/sitegroups/removebyid('" + ODataLiteral(grpId) + "')";

                if (this._spo == null)
                {
                    config.Tracing.Trace(func + ": _spo is null.");
                    this._spo = SpoAuthUtility.Create(spSite, _id, _secret, false);
                }

                config.Tracing.Trace(odataQuery + ":odataQuery.");
                byte[] content = null;
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json.error.message.value);
            }
        }



        /// <summary>
        /// Gives the folder item its own permission scope. Afterwards its role assignments can be
        /// edited without affecting the parent.
        /// </summary>
        internal void BreakInheritanceOfSPFolder(string relativeUrl)
        {
            string func = "BreakInheritanceOfSPFolder";
            try
            {
                if (this._spo == null)
                {
                    this._spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // copyRoleAssignments=false starts the folder with no assignments copied from its
                // parent. clearSubscopes=true makes child items that had unique permissions
                // inherit from this folder again.
                var odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/breakroleinheritance(copyRoleAssignments=false,clearSubscopes=true)";

                byte[] content = null;
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);

            }
            catch (WebException ex)
            {
                // HTTP failures are not inspected for error codes here. Each one is rethrown as a
                // new WebException whose message joins the exception text with the server's status
                // description, for example "...: Status Description: Forbidden".
                HttpWebResponse exres = ex.Response as HttpWebResponse;
                throw new WebException(ex.InnerException != null && ex.InnerException.Message != null ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, exres.StatusDescription) : string.Format("{0}: Status Description: {1}", ex.Message, exres.StatusDescription));
            }
            catch (Exception ex)
            {
                // Only the ResourceNotFoundException code (the string beginning with -1) is
                // tolerated for non-HTTP failures. Any other parsed code is rethrown.
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-1, Microsoft.SharePoint.Client.ResourceNotFoundException"))
                    throw new Exception(json.error.message.value);
            }
        }

        /// <summary>
        /// Grants a principal a permission level on the folder through addroleassignment.
        /// SharePoint rejects role-assignment changes on an item that still inherits, and
        /// CheckAlreadyBreakInheritedFolder and BreakInheritanceOfSPFolder can put the folder into
        /// that state first.
        /// </summary>
        internal void AssignGroupOrUserToFolder(string relativeUrl, string groupId, string permissionId)
        {
            string func = "AssignGroupToFolder";
            try
            {
                if (this._spo == null)
                {
                    this._spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                // Both ids go into the path unquoted, for example principalid=15,roleDefId=3.
                // groupId can be any principal id, group or user.
                var odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/roleassignments/addroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";

                byte[] content = null;
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                HttpWebResponse exres = ex.Response as HttpWebResponse;
                throw new WebException(ex.InnerException != null && ex.InnerException.Message != null ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, exres.StatusDescription) : string.Format("{0}: Status Description: {1}", ex.Message, exres.StatusDescription));
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-1, Microsoft.SharePoint.Client.ResourceNotFoundException"))
                    throw new Exception(json.error.message.value);
            }
        }


        /// <summary>
        /// Removes a principal's role assignment from the folder. With permissionId it removes only
        /// that one binding; without it, the request names only the principal.
        /// </summary>
        internal void RemoveGroupOrUserFromFolder(string relativeUrl, string groupId, string permissionId = null)
        {
            string func = "RemoveGroupFromFolder";
            string odataQuery = "";
            try
            {
                if (this._spo == null)
                {
                    this._spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }
                // A null permissionId selects the shorter removeroleassignment form. Any other
                // value, including an empty string, is placed into the roleDefId argument as it
                // is.
                if (permissionId != null)
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";
                }
                else
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ")";

                }
                byte[] content = null;
                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "POST", content, request, _spo, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);


            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        // HTTP failures with the -2146232832 SPException code are tolerated. Other
                        // failures, handled in the next catch, are tolerated only for the
                        // ResourceNotFoundException code.
                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-1, Microsoft.SharePoint.Client.ResourceNotFoundException"))
                    throw new Exception(json.error.message.value);
            }
        }




        /// <summary>
        /// Returns true when the folder item already has unique role assignments, that is, when its
        /// inheritance is already broken. Every failure is rethrown and no error code is tolerated.
        /// </summary>
        internal bool CheckAlreadyBreakInheritedFolder(string relativeUrl)
        {
            string func = "CheckAlreadyBreakInheritedFolder";
            string jsonresult = "";
            byte[] content = null;
            bool CheckAlreadyBreakInheritedFolder = false;
            UniquePermissions json = new UniquePermissions();
            try
            {
                if (this._spo == null)
                {
                    this._spo = SpoAuthUtility.Create(spSite, _id, WebUtility.HtmlEncode(_secret), false);
                }

                var odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/HasUniqueRoleAssignments";

                if (this._digest == null)
                {
                    this._digest = this._spo.GetRequestDigest();
                }

                Uri url = new Uri(string.Format("{0}/{1}", _spo.SiteUrl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", this._digest);

                var result = HttpHelper.SendODataJsonRequest(url, "GET", content, request, _spo, null, "");
                jsonresult = Encoding.UTF8.GetString(result, 0, result.Length);
                json = jsonresult.Deserialize<UniquePermissions>();
                // Convert.ToBoolean accepts either a boolean or the text True/False, whichever the
                // deserialised property holds, and gives false for null.
                CheckAlreadyBreakInheritedFolder = Convert.ToBoolean(json.d.HasUniqueRoleAssignments);

            }
            catch (WebException ex)
            {
                HttpWebResponse exres = ex.Response as HttpWebResponse;
                throw new WebException(ex.InnerException != null && ex.InnerException.Message != null ? string.Format("{0}: Status Description: {1}", ex.InnerException.Message, exres.StatusDescription) : string.Format("{0}: Status Description: {1}", ex.Message, exres.StatusDescription));
            }
            catch (Exception ex)
            {
                // The outer message is replaced by the inner exception's message when one exists,
                // so callers see the innermost text.
                string ei = ex.InnerException != null && ex.InnerException.Message != null
                                    ? ex.InnerException.Message
                                    : ex.Message;
                throw new Exception(ei);
            }

            return CheckAlreadyBreakInheritedFolder;
        }
        /// <summary>
        /// App form of ResetRoleInheritanceOfSPFolder. The request goes to connector.absolute_url
        /// with a Bearer token and a freshly fetched digest. Its accessToken argument is not used
        /// for the header; the _accessToken field is.
        /// </summary>
        internal void ResetRoleInheritanceOfSPFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string accessToken, WorkflowConfig config)
        {
            string func = "ResetRoleInheritanceOfSPFolder_App";
            string siteurl = string.Empty;
            try
            {
                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/resetroleinheritance";

                byte[] content = null;
                // Each _App write asks for a new digest instead of caching one. That call can
                // itself refresh and persist the tokens if they have expired.
                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);
                // The site comes from connector.absolute_url, not spSite. It is passed through
                // Utility.RemoveTrailingSlash before the "/" join.
                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                Uri url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                // Verbose JSON wraps every payload in a d object, which is the shape the
                // deserialised types read.
                request.Accept = "application/json;odata=verbose";

                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {

                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse;

                    using (Stream data = wr.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        // Expiry is detected by a case-insensitive substring match on the error
                        // body. When it matches, the steps run in order: refresh the tokens into
                        // the fields, save them to the connection record, then call this method
                        // again, which reads the new _accessToken.
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            // The refresh must come first, because UpdateConnectionDetailsRecord
                            // is given the fields, which only hold the new pair after
                            // GetTokenFromRefreshToken returns.
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            this.ResetRoleInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                            return;
                        }
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the message does not parse to the ResourceNotFoundException code, this throws
                // at once. Otherwise it goes on to the expiry check and, if that does not match,
                // throws the InvalidPluginExecutionException below.
                ErrorRootObject json = ex.Message.Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-1, Microsoft.SharePoint.Client.ResourceNotFoundException"))
                    throw new Exception(json.error.message.value);



                string msg = ex.InnerException != null && ex.InnerException.Message != null
                                    ? ex.InnerException.Message
                                    : ex.Message;
                if (msg.ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    this.ResetRoleInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                    return;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }

        /// <summary>
        /// App form of RemoveUsersFromGroup. It uses the same unquoted numeric ids, a fresh digest
        /// and a Bearer token, and it retries after a token refresh.
        /// </summary>
        internal void RemoveUsersFromGroup_App(Connector connector, Guid connectionDetailsId, string sharepointSite, string groupId, string userId, string accessToken, WorkflowConfig config)
        {
            string func = "RemoveUsersFromGroup_App";
            string siteurl = string.Empty;
            try
            {
                config.Tracing.Trace("Inside " + func + ".");
                string odataQuery = "_api/web/sitegroups(" + groupId + ")/users/removebyid(" + userId + ")";

                byte[] content = null;
                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                Uri url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";

                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                config.Tracing.Trace(func + ": result: " + result.Length + ".");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                config.Tracing.Trace(func + ": User Removed from group successfully.");

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    config.Tracing.Trace("Exited from  " + func + ".");
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    config.Tracing.Trace("Exited from:" + func + " Error code: " + httpResponse.StatusCode + "");
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        // The HTTP path checks for expiry before it parses the body as an
                        // ErrorRootObject, so an expired-token reply never reaches the error-code
                        // comparison.
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            this.RemoveUsersFromGroup_App(connector, connectionDetailsId, sharepointSite, groupId, userId, _accessToken, config);
                            return;
                        }

                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                // ex.ToString() includes the inner exceptions and the stack text, so the expiry
                // phrase is found anywhere in the exception chain, not only in the top-level
                // message.
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    this.RemoveUsersFromGroup_App(connector, connectionDetailsId, sharepointSite, groupId, userId, _accessToken, config);
                    return;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(
                    ex.InnerException != null && ex.InnerException.Message != null
                        ? ex.InnerException.Message
                        : ex.Message);
            }

        }

        /// <summary>
        /// App form of CreateGroup. It sends the same verbose JSON body, falls back to
        /// RetrieveGroups_App for the -2130575293 SPException code, and re-runs itself after a
        /// token refresh.
        /// </summary>
        internal int CreateGroup_App(Connector connector, Guid connectionDetailsId, string groupName, string groupDescription, string accessToken, WorkflowConfig config)
        {
            string func = "CreateGroup_App";
            GroupSP json = null;
            string siteurl = string.Empty;
            int grpId = 0;
            try
            {
                config.Tracing.Trace("Inside " + func + ": ");

                string odataQuery = "_api/web/sitegroups";
                byte[] content = Encoding.ASCII.GetBytes("{ '__metadata':{ 'type': 'SP.Group' }, 'Title':'" + JsonText(groupName) + "', 'Description':'" + JsonText(groupDescription) + "'}");

                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);
                config.Tracing.Trace("DIgest " + _digest + "");

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                Uri url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                config.Tracing.Trace(" Url  " + url + " ");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                // This call and the user-add call are the only _App requests that carry a body,
                // and they set ContentType and ContentLength explicitly to match the JSON bytes.
                request.ContentType = "application/json;odata=verbose";
                request.Accept = "application/json;odata=verbose";
                request.ContentLength = content.Length;

                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                json = res.Deserialize<GroupSP>();

                grpId = Convert.ToInt32(json.d.Id);

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        // The recursive call re-sends the whole create, including a new digest
                        // request, with the refreshed token.
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            grpId = this.CreateGroup_App(connector, connectionDetailsId, groupName, groupDescription, _accessToken, config);
                            return grpId;
                        }
                        ErrorRootObject spUpdateError = text.Deserialize<ErrorRootObject>();

                        // As in CreateGroup, this code switches from creating to finding: the
                        // existing group's id is looked up by title and returned.
                        if (spUpdateError.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                        {
                            config.Tracing.Trace("Retrieve Groups.");

                            grpId = this.RetrieveGroups_App(connector, connectionDetailsId, groupName, _accessToken, config);
                            config.Tracing.Trace("Retrieved Group " + grpId + "");
                        }

                        else
                            throw new InvalidPluginExecutionException(spUpdateError.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                // For non-HTTP failures the full ToString text, not just Message, is what gets
                // parsed as an ErrorRootObject.
                ErrorRootObject spUpdateError = ex.ToString().Deserialize<ErrorRootObject>();
                if (spUpdateError.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                {
                    config.Tracing.Trace("Retrieve Role Definitions.");

                    grpId = this.RetrieveGroups_App(connector, connectionDetailsId, groupName, _accessToken, config);
                    config.Tracing.Trace("Retrieved Group " + grpId + "");

                }
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    grpId = this.CreateGroup_App(connector, connectionDetailsId, groupName, groupDescription, _accessToken, config);
                    return grpId;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return grpId;
        }

        /// <summary>
        /// App form of RetrieveGroups: the same Title filter and first-match result, sent with only
        /// a Bearer token. A GET needs no digest, so none is requested.
        /// </summary>
        internal int RetrieveGroups_App(Connector connector, Guid connectionDetailsId, string name, string accessToken, WorkflowConfig config)
        {
            string func = "RetrieveGroups_App";
            SPGroups json = null;
            string siteurl = string.Empty;
            try
            {
                json = new SPGroups();
                // The escaping is the same as in RetrieveGroups: quotes are doubled for the OData
                // literal, then the result is percent-encoded for the query string.
                string odataQuery = string.Format("_api/web/sitegroups/?$filter=Title eq '{0}'", Uri.EscapeDataString(ODataLiteral(name)));

                byte[] content = null;
                string _digest = null;

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                var url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";

                var result = HttpHelper.SendODataJsonRequestNew(url, "GET", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                json = res.Deserialize<SPGroups>();

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = wr.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            return this.RetrieveGroups_App(connector, connectionDetailsId, name, _accessToken, config);
                        }

                        ErrorRootObject json1 = text.Deserialize<ErrorRootObject>();

                        if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json1.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json1 = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json1.error.message.value);

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    return this.RetrieveGroups_App(connector, connectionDetailsId, name, _accessToken, config);
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // Returns the first match, so an empty result set makes the indexing throw, exactly as
            // in the plain form.
            return json.d.results[0].Id;

        }

        /// <summary>
        /// App form of CheckAlreadyBreakInheritedFolder. It reads HasUniqueRoleAssignments with a
        /// Bearer token, requests no digest, and returns true when the folder already has its own
        /// permissions.
        /// </summary>
        internal bool CheckAlreadyBreakInheritedFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string accessToken, WorkflowConfig config)
        {
            string func = "CheckAlreadyBreakInheritedFolder_App";
            SPGroups json = null;
            string jsonresult = "";
            string siteurl = string.Empty;
            byte[] content = null;
            bool CheckAlreadyBreakInheritedFolder = false;
            UniquePermissions json1 = new UniquePermissions();
            try
            {
                json = new SPGroups();

                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/HasUniqueRoleAssignments";

                string _digest = null;

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                var url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";

                var result = HttpHelper.SendODataJsonRequestNew(url, "GET", content, request, null, null, "");
                jsonresult = Encoding.UTF8.GetString(result, 0, result.Length);
                json1 = jsonresult.Deserialize<UniquePermissions>();
                // Convert.ToBoolean maps True/False or a boolean to the result, and null to false.
                CheckAlreadyBreakInheritedFolder = Convert.ToBoolean(json1.d.HasUniqueRoleAssignments);

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = wr.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            CheckAlreadyBreakInheritedFolder = this.CheckAlreadyBreakInheritedFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                            return CheckAlreadyBreakInheritedFolder;
                        }
                        ErrorRootObject json2 = text.Deserialize<ErrorRootObject>();

                        if (!json2.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json2.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json2 = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json2.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json2.error.message.value);

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    CheckAlreadyBreakInheritedFolder = this.CheckAlreadyBreakInheritedFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                    return CheckAlreadyBreakInheritedFolder;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return CheckAlreadyBreakInheritedFolder;
        }

        /// <summary>
        /// App form of RetrieveGroupsFromFolder. It returns the folder's role assignments with
        /// their bindings expanded, and hands the default GroupOfFolder back when a -2146232832
        /// SPException error is tolerated.
        /// </summary>
        internal GroupOfFolder RetrieveGroupsFromFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string accessToken, WorkflowConfig config)
        {
            string func = "RetrieveGroupsFromFolder_App";
            GroupOfFolder json = null;
            string siteurl = string.Empty;
            try
            {
                json = new GroupOfFolder();
                string odataQuery = string.Format("_api/web/getFolderByServerRelativeUrl('{0}')/ListItemAllFields/RoleAssignments?$expand=RoleDefinitionbindings", ODataLiteral(relativeUrl));

                byte[] content = null;
                string _digest = null;

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                config.Tracing.Trace("a1 " + odataQuery + "");
                var url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";

                var result = HttpHelper.SendODataJsonRequestNew(url, "GET", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                json = res.Deserialize<GroupOfFolder>();

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    config.Tracing.Trace("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = wr.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            json = this.RetrieveGroupsFromFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                            return json;
                        }

                        ErrorRootObject json1 = text.Deserialize<ErrorRootObject>();

                        if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json1.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json1 = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json1.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json1.error.message.value);

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    json = this.RetrieveGroupsFromFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                    return json;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return json;

        }

        /// <summary>
        /// App form of DeleteRoleDefinition. It tunnels DELETE through POST and tolerates the
        /// -2130575293 SPException code.
        /// </summary>
        internal void DeleteRoleDefinition_App(Connector connector, Guid connectionDetailsId, string roleId, string accessToken, WorkflowConfig config)
        {
            string func = "DeleteRoleDefinition_App";
            string siteurl = string.Empty;
            try
            {
                string odataQuery = string.Format("_api/web/roledefinitions({0})", roleId);

                byte[] content = null;

                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                var url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                // As in the plain form, the real verb travels in X-HTTP-Method while the HTTP
                // method stays POST.
                request.Headers.Add("X-HTTP-Method", "DELETE");
                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            this.DeleteRoleDefinition_App(connector, connectionDetailsId, roleId, _accessToken, config);
                            return;
                        }

                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                    throw new Exception(json.error.message.value);

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    this.DeleteRoleDefinition_App(connector, connectionDetailsId, roleId, _accessToken, config);
                    return;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// App form of DeleteGroup. The group id is quoted with ODataLiteral in the removebyid
        /// call, and the -2146232832 SPException code is tolerated.
        /// </summary>
        internal void DeleteGroup_App(Connector connector, Guid connectionDetailsId, string grpId, string accessToken, WorkflowConfig config)
        {
            string func = "DeleteGroup_App";
            string siteurl = string.Empty;
            try
            {
                config.Tracing.Trace("Inside " + func + ": ");

                string odataQuery = "_api/web/sitegroups/removebyid('" + ODataLiteral(grpId) + "')";
                config.Tracing.Trace($"{odataQuery}:odataQuery.");
                byte[] content = null;
                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);
                var url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";
                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            this.DeleteGroup_App(connector, connectionDetailsId, grpId, _accessToken, config);
                            return;
                        }
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                    throw new Exception(json.error.message.value);

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    this.DeleteGroup_App(connector, connectionDetailsId, grpId, _accessToken, config);
                    return;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// App form of AddUserToGroup. Here the try surrounds the whole loop, so the first error of
        /// any kind ends the loop, even a tolerated one, and later users are not added. A token
        /// refresh restarts the loop from the first user.
        /// </summary>
        internal string AddUserToGroup_App(Connector connector, Guid connectionDetailsId, int grpId, IEnumerable<UserList> userEmail, string accessToken, WorkflowConfig config)
        {
            string func = "AddUserToGroup_App";
            string jsonresult = string.Empty;
            string siteurl = string.Empty;
            try
            {
                config.Tracing.Trace("Inside " + func + ": ");
                for (var i = 0; i < userEmail.Count(); i++)
                {
                    string odataQuery = "_api/web/sitegroups(" + grpId + ")/users";

                    config.Tracing.Trace("odataQuery " + odataQuery + ": ");
                    // The claims login name and the JsonText escaping are the same as in the plain
                    // form.
                    byte[] content = Encoding.ASCII.GetBytes("{ '__metadata': { 'type': 'SP.User' }, 'LoginName':'i:0#.f|membership|" + JsonText(userEmail.ToList()[i].UserEmail) + "' }");

                    // A new digest is requested for every user, so n users cost 2n requests on the
                    // success path.
                    string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);
                    siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                    Uri url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                    config.Tracing.Trace("odataQuery url " + url.AbsolutePath + ": ");
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Headers.Add("X-RequestDigest", _digest);
                    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                    request.ContentType = "application/json;odata=verbose";
                    request.Accept = "application/json;odata=verbose";
                    request.ContentLength = content.Length;

                    var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                    jsonresult = Encoding.UTF8.GetString(result, 0, result.Length);
                    config.Tracing.Trace("Got Response  .");
                }

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)

                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            // The retry passes the full userEmail list again, so users added
                            // before the expiry are posted a second time.
                            jsonresult = this.AddUserToGroup_App(connector, connectionDetailsId, grpId, userEmail, _accessToken, config);
                            return jsonresult;
                        }
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();
                        if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-2130575293, Microsoft.SharePoint.SPException"))
                    throw new Exception(json.error.message.value);

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    jsonresult = this.AddUserToGroup_App(connector, connectionDetailsId, grpId, userEmail, _accessToken, config);
                    return jsonresult;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return jsonresult;
        }

        /// <summary>
        /// App form of BreakInheritanceOfSPFolder, with the same copyRoleAssignments=false and
        /// clearSubscopes=true arguments. Unlike the plain form, HTTP failures are parsed, and the
        /// -2146232832 SPException code is tolerated.
        /// </summary>
        internal void BreakInheritanceOfSPFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string accessToken, WorkflowConfig config)
        {
            string func = "BreakInheritanceOfSPFolder_App";
            string siteurl = string.Empty;
            try
            {
                string odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/breakroleinheritance(copyRoleAssignments=false,clearSubscopes=true)";

                byte[] content = null;

                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);
                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                Uri url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";
                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        // The whole SharePoint error body is written to the trace before it is
                        // examined.
                        config.Tracing.Trace("text " + text + ".");
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            this.BreakInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                            return;
                        }
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();
                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited from ex " + func + ".");
                ErrorRootObject json = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-1, Microsoft.SharePoint.Client.ResourceNotFoundException"))
                    throw new Exception(json.error.message.value);
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    this.BreakInheritanceOfSPFolder_App(connector, connectionDetailsId, relativeUrl, _accessToken, config);
                    return;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// App form of AssignGroupOrUserToFolder. It adds a role assignment with unquoted principal
        /// and role-definition ids, for example principalid=15,roleDefId=3.
        /// </summary>
        internal void AssignGroupOrUserToFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string groupId, string permissionId, string accessToken, WorkflowConfig config)
        {
            string func = "AssignGroupOrUserToFolder_App";
            string siteurl = string.Empty;
            try
            {
                var odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/roleassignments/addroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";

                byte[] content = null;

                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                Uri url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                config.Tracing.Trace("URl : " + siteurl + "/" + odataQuery + "");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";
                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            this.AssignGroupOrUserToFolder_App(connector, connectionDetailsId, relativeUrl, groupId, permissionId, _accessToken, config);
                            return;
                        }
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-1, Microsoft.SharePoint.Client.ResourceNotFoundException"))
                    throw new Exception(json.error.message.value);

                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    this.AssignGroupOrUserToFolder_App(connector, connectionDetailsId, relativeUrl, groupId, permissionId, _accessToken, config);
                    return;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// App form of RemoveGroupOrUserFromFolder. permissionId is the last, optional parameter,
        /// and it is passed through unchanged on the token-refresh retry so the same binding is
        /// targeted.
        /// </summary>
        internal void RemoveGroupOrUserFromFolder_App(Connector connector, Guid connectionDetailsId, string relativeUrl, string groupId, string accessToken, WorkflowConfig config, string permissionId = null)
        {
            string func = "RemoveGroupOrUserFromFolder_App";
            string odataQuery = "";
            string siteurl = string.Empty;
            try
            {
                // As in the plain form, only null selects the principal-only removeroleassignment
                // call.
                if (permissionId != null)
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ",roleDefId=" + permissionId + ")";

                }
                else
                {
                    odataQuery = "_api/web/getFolderByServerRelativeUrl('" + ODataLiteral(relativeUrl) + "')/ListItemAllFields/roleassignments/removeroleassignment(principalid=" + groupId + ")";
                }

                byte[] content = null;

                string _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);

                siteurl = Utility.RemoveTrailingSlash(connector.absolute_url, config);

                Uri url = new Uri(string.Format("{0}/{1}", siteurl, odataQuery));
                config.Tracing.Trace("URL 1 " + spSite + "/" + odataQuery + ".");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("X-RequestDigest", _digest);
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                request.Accept = "application/json;odata=verbose";
                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);


            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = wr.GetResponseStream())
                    {
                        string text = new StreamReader(data).ReadToEnd();

                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            this.RemoveGroupOrUserFromFolder_App(connector, connectionDetailsId, relativeUrl, groupId, _accessToken, config, permissionId);
                            return;
                        }
                        ErrorRootObject json = text.Deserialize<ErrorRootObject>();

                        if (!json.error.code.Equals("-2146232832, Microsoft.SharePoint.SPException"))
                            throw new InvalidPluginExecutionException(json.error.message.value);

                    }
                }
            }
            catch (Exception ex)
            {
                ErrorRootObject json = ex.ToString().Deserialize<ErrorRootObject>();
                if (!json.error.code.Equals("-1, Microsoft.SharePoint.Client.ResourceNotFoundException"))
                    throw new Exception(json.error.message.value);
                if (ex.ToString().ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    this.RemoveGroupOrUserFromFolder_App(connector, connectionDetailsId, relativeUrl, groupId, _accessToken, config, permissionId);
                    return;

                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }

        /// <summary>
        /// Posts to the site's _api/contextinfo with the Bearer token and returns
        /// d.GetContextWebInformation.FormDigestValue. It takes its base address from spSite, not
        /// from the connector. On expiry it refreshes, persists and retries like the other _App
        /// methods.
        /// </summary>
        public string GetRequestDigest_App(WorkflowConfig config, Connector connector, Guid connectionDetailsId)
        {
            string func = "GetRequestDigest_App";
            Digest json = null;
            string _digest = string.Empty;
            try
            {
                config.Tracing.Trace($"Inside : {func}");
                string odataQuery = "/" + "_api/contextinfo";
                byte[] content = null;
                Uri url = new Uri(string.Format("{0}{1}", spSite, odataQuery));
                config.Tracing.Trace($"Url {url}");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(spSite + "/" + "_api/contextinfo");
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _accessToken);
                var result = HttpHelper.SendODataJsonRequestNew(url, "POST", content, request, null, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);
                json = res.Deserialize<Digest>();
                // The digest is read from the verbose-JSON shape d.GetContextWebInformation. Every
                // _App write calls this method once per request.
                _digest = json.d.GetContextWebInformation.FormDigestValue;

            }
            catch (WebException ex)
            {
                using (WebResponse wr = ex.Response)
                {
                    config.Tracing.Trace("Exited from  " + func + ".");
                    HttpWebResponse httpResponse = (HttpWebResponse)wr;
                    config.Tracing.Trace("Exited from :" + func + " Error code: " + httpResponse.StatusCode + "");
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);

                    using (Stream data = wr.GetResponseStream())

                    {
                        string text = new StreamReader(data).ReadToEnd();
                        if (text.ToLower().Contains("invalid jwt token. the token is expired."))
                        {
                            GetTokenFromRefreshToken(_refreshToken, connector, config);
                            Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                            _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);
                            return _digest;
                        }
                        config.Tracing.Trace("Exited from  " + func + ".");
                        ErrorRootObject json1 = text.Deserialize<ErrorRootObject>();
                        // No error code is tolerated here. Any HTTP failure other than token
                        // expiry is rethrown with SharePoint's message, because a write cannot go
                        // on without a digest.
                        throw new InvalidPluginExecutionException(json1.error.message.value);
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is checked first. This lets an expiry reported by
                // a wrapped exception still trigger the refresh.
                string msg = ex.InnerException != null && ex.InnerException.Message != null
                                    ? ex.InnerException.Message
                                    : ex.Message;
                if (msg.ToLower().Contains("invalid jwt token. the token is expired"))
                {
                    GetTokenFromRefreshToken(_refreshToken, connector, config);
                    Utility.UpdateConnectionDetailsRecord(connectionDetailsId, _accessToken, _refreshToken, config);
                    _digest = this.GetRequestDigest_App(config, connector, connectionDetailsId);
                    return _digest;
                }
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

            return _digest;
        }

        private static T Deserialize<T>(byte[] data)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var ms = new MemoryStream(data);

            var result = (T)serializer.ReadObject(ms);
            return result;
        }

        /// <summary>
        /// A null value is treated as empty, and each single quote is doubled so the value stays
        /// inside an OData string literal. For example, it's becomes it''s.
        /// </summary>
        private static string ODataLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Escapes a value so it can be embedded in the single-quoted JSON bodies built above. A
        /// null value gives an empty string.
        /// </summary>
        private static string JsonText(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\' || c == '\'' || c == '"' || c < ' ')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the directory tenant id of a SharePoint Online site by sending a request with an
        /// empty Bearer token. The 401 challenge that comes back carries the tenant id in the realm
        /// of its WWW-Authenticate header.
        /// </summary>
        internal string GetTenantId(string sharepointSiteToPing, WorkflowConfig config)
        {
            string func = "GetTenantId";
            string tenantId = string.Empty;

            try
            {
                config.Tracing.Trace($"Inside {func}");
                WebRequest oReq = WebRequest.Create(sharepointSiteToPing);

                // The empty Bearer value makes the server reply with an authentication challenge
                // rather than content, which turns the response into a WebException.
                oReq.Headers.Add("Authorization: Bearer ");
                using (oReq.GetResponse()) { } // This will always throw
                config.Tracing.Trace("Got TenantID");
            }
            catch (WebException ex)
            {
                var headers = ex.Response.Headers;
                var data = headers["WWW-Authenticate"];
                const string key = "Bearer realm=\"";
                // The key Bearer realm=" is 14 characters long. When it starts at index 0, the id
                // is read from index 14 onward.
                var keyIndex = data.IndexOf(key, StringComparison.Ordinal);
                var guidIndex = keyIndex + key.Length;

                // A tenant id is a 36-character GUID string. If fewer than 36 characters follow
                // the key, tenantId stays empty and that empty value is returned.
                if (data.Length >= guidIndex + 36)
                {
                    tenantId = data.Substring(guidIndex, 36);
                    Guid tenantGuid;
                    if (Guid.TryParse(tenantId, out tenantGuid))
                    {
                    }
                    config.Tracing.Trace("Got TenantID " + tenantId + "");
                }


            }
            catch (Exception ex)
            {
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return tenantId;
        }

        /// <summary>
        /// Exchanges the refresh token for a new access and refresh token at the tenant's
        /// oauth2/token endpoint, and stores both in the instance fields. It does not persist them;
        /// the caller does that next.
        /// </summary>
        public void GetTokenFromRefreshToken(string _refreshToken, Connector connector, WorkflowConfig config)
        {
            string func = "GetTokenFromRefreshToken";
            try
            {

                config.Tracing.Trace($"Inside {func}");
                config.Tracing.Trace($"_AccessToken {(string.IsNullOrEmpty(_accessToken) ? "missing" : "present")}.");
                config.Tracing.Trace($"RefreshToken {(string.IsNullOrEmpty(_refreshToken) ? "missing" : "present")}.");
                string client_id = connector.id;
                // The redirect URI is built from the scheme kept in _crmUrl, a host value returned
                // by Utility.ReadLicenseRecords, and a fixed web-resource path. It is sent as
                // redirect_uri in the form below.
                string redirectURL = _crmUrl + "://" + Utility.ReadLicenseRecords(config) + "/WebResources/lorleza_/Attach2Dynamics/Callback.html";
                config.Tracing.Trace($"redirectURL {redirectURL}.");
                // Each value is URL-encoded separately, so characters such as + or & in the secret
                // or token cannot break the form.
                string formData = "client_id=" + WebUtility.UrlEncode(client_id) + "&refresh_token=" + WebUtility.UrlEncode(_refreshToken) + "&client_secret=" + WebUtility.UrlEncode(_secret) +
                                  "&grant_type=refresh_token&redirect_uri=" + WebUtility.UrlEncode(redirectURL);

                Byte[] postData = Encoding.UTF8.GetBytes(formData);

                //make the request
                Uri getTokenUrl = new Uri(Hosts.Login + "/" + this.GetTenantId(connector.absolute_url, config) + "/oauth2/token");
                config.Tracing.Trace($"URL {getTokenUrl}.");
                HttpWebRequest getTokenRequest = (HttpWebRequest)WebRequest.Create(getTokenUrl);

                getTokenRequest.ContentType = "application/x-www-form-urlencoded";

                var result = HttpHelper.SendODataJsonRequestForTokens(getTokenUrl, "POST", postData, getTokenRequest, null, config, null, "");
                var res = Encoding.UTF8.GetString(result, 0, result.Length);

                Attach2Dynamics.SharePoint.Helper.TokensParam tokens = res.Deserialize<Attach2Dynamics.SharePoint.Helper.TokensParam>();
                // The parameter _refreshToken hides the field of the same name, so the new refresh
                // token has to be written through this._refreshToken. _accessToken has no local
                // namesake and always refers to the field.
                _accessToken = tokens.access_token;
                this._refreshToken = tokens.refresh_token;

            }

            catch (Exception ex)
            {
                // Any failure, including a failed tenant lookup or a token response that does not
                // parse, is rethrown as InvalidPluginExecutionException with the innermost
                // message.
                config.Tracing.Trace("Exited from " + func + ".");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        /// <summary>
        /// Writes the given access and refresh tokens onto the connection-detail record with the
        /// given id, storing the values exactly as passed.
        /// </summary>
        internal void UpdateConnectionDetailsRecord(System.Guid connectionDetailsId, string accessToken, string refreshToken, WorkflowConfig config)
        {
            string func = "UpdateConnectionDetailsRecord";
            Entity connectionDetails = null;
            try
            {
                config.Tracing.Trace($"Function inside {func}.");

                connectionDetails = new Entity("lorleza_connectiondetail");

                // An Update with an Entity that carries only the Id and these two attributes
                // changes just those two columns and leaves the rest of the record as it was.
                connectionDetails.Id = connectionDetailsId;
                connectionDetails["lorleza_accesstoken"] = accessToken;
                connectionDetails["lorleza_refreshtoken"] = refreshToken;

                config.Service.Update(connectionDetails);
                config.Tracing.Trace($"connectiondetail record is updated.");
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                config.Tracing.Trace($"Exited from: {func}.");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace($"Exited from: {func}.");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (System.Exception ex)
            {
                config.Tracing.Trace($"Exited from: {func}.");
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }

        }
    }
}
