// Part of the SharePoint stand-in: the sign-in. Azure AD's token endpoint ({login}/{tenant}/oauth2/token) for the
// client id and secret the stand-in was started with; the security token service of the claims sign-in
// ({login}/extSTS.srf) for its user and password; the site's sign-in form that turns that token into FedAuth/rtFa
// cookies; and the check that every site request is signed in (a Bearer token, or the cookies with a request digest).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Solralia.Stubs.SharePoint
{
    public static class SignIn
    {
        /// <summary>SharePoint Online's own principal id, which tenant discovery names as client_id.</summary>
        public const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";

        private static readonly HashSet<string> stsTokens = new HashSet<string>();
        private static readonly HashSet<string> sessions = new HashSet<string>();
        private static readonly HashSet<string> digests = new HashSet<string>();

        /// <summary>Answers the sign-in endpoints; false for any other request.</summary>
        public static bool Handle(Server server, Call call)
        {
            if (call.Method == "POST" && call.Path.Equals("/extSTS.srf", StringComparison.OrdinalIgnoreCase))
                SecurityTokenService(server, call);
            else if (call.Method == "POST" && Regex.IsMatch(call.Path, "^/[^/]+/oauth2/token$", RegexOptions.IgnoreCase))
                TokenEndpoint(server, call);
            else if (call.Method == "POST" && call.Path.EndsWith("/_forms/default.aspx", StringComparison.OrdinalIgnoreCase))
                SignInForm(call);
            else
                return false;
            return true;
        }

        private static void SecurityTokenService(Server server, Call call)
        {
            var envelope = XDocument.Parse(call.Body);
            string user = envelope.Descendants().FirstOrDefault(e => e.Name.LocalName == "Username")?.Value;
            string password = envelope.Descendants().FirstOrDefault(e => e.Name.LocalName == "Password")?.Value;
            const string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><S:Envelope xmlns:S=\"http://www.w3.org/2003/05/soap-envelope\" " +
                "xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\" " +
                "xmlns:psf=\"http://schemas.microsoft.com/Passport/SoapServices/SOAPFault\"><S:Body>{0}</S:Body></S:Envelope>";
            string body;
            if (string.Equals(user, server.UserName, StringComparison.OrdinalIgnoreCase) && password == server.Password)
            {
                string token = "t=" + Guid.NewGuid().ToString("N");
                stsTokens.Add(token);
                body = "<wst:RequestSecurityTokenResponse><wst:RequestedSecurityToken><wsse:BinarySecurityToken Id=\"Compact0\">" +
                    WebUtility.HtmlEncode(token + "&p=") + "</wsse:BinarySecurityToken></wst:RequestedSecurityToken></wst:RequestSecurityTokenResponse>";
            }
            else
                body = "<S:Fault><S:Code><S:Value>S:Sender</S:Value></S:Code><S:Reason><S:Text xml:lang=\"en-US\">Authentication Failure</S:Text></S:Reason>" +
                    "<S:Detail><psf:error><psf:value>0x80048821</psf:value><psf:internalerror><psf:code>0x80041012</psf:code>" +
                    "<psf:text>The entered and stored passwords do not match.</psf:text></psf:internalerror></psf:error></S:Detail></S:Fault>";
            Server.Write(call, 200, "application/soap+xml; charset=utf-8", string.Format(soap, body));
        }

        private static void SignInForm(Call call)
        {
            string token = call.Body.Split('&')[0];
            if (!stsTokens.Contains(token))
                throw new SpError(403, "-2147024891, System.UnauthorizedAccessException", "The security token is not valid.");
            string session = Guid.NewGuid().ToString("N");
            sessions.Add(session);
            call.Response.AppendCookie(new Cookie("FedAuth", session, "/") { HttpOnly = true });
            call.Response.AppendCookie(new Cookie("rtFa", Guid.NewGuid().ToString("N"), "/") { HttpOnly = true });
            Server.Write(call, 200, "text/html", "<html><body>Signed in.</body></html>");
        }

        private static void TokenEndpoint(Server server, Call call)
        {
            var form = call.Body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1]));
            Func<string, string> field = name => form.ContainsKey(name) ? form[name] : null;
            string tenant = call.Path.Split('/')[1];
            string grant = field("grant_type");
            if (!string.Equals(tenant, server.State.Tenant, StringComparison.OrdinalIgnoreCase))
                TokenError(call, 400, "invalid_request", "AADSTS90002: Tenant '" + tenant + "' not found.");
            else if (field("client_id") != server.ClientId || field("client_secret") != server.ClientSecret)
                TokenError(call, 401, "invalid_client", "AADSTS7000215: Invalid client secret provided.");
            else if (grant != "refresh_token" && grant != "authorization_code")
                TokenError(call, 400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
            else if (grant == "refresh_token" ? server.State.Tokens.Any(t => t.RefreshToken == field("refresh_token")) : server.State.Codes.Remove(field("code") ?? ""))
                Issue(server, call);
            else
                TokenError(call, 400, "invalid_grant", "AADSTS70000: The provided authorization code or refresh token is invalid or has expired.");
        }

        private static void Issue(Server server, Call call)
        {
            var token = new Token { AccessToken = "sp-access-" + Guid.NewGuid().ToString("N"), RefreshToken = "sp-refresh-" + Guid.NewGuid().ToString("N") };
            server.State.Tokens.Add(token);
            var body = new JObject { ["token_type"] = "Bearer", ["expires_in"] = "3599", ["refresh_token"] = token.RefreshToken, ["access_token"] = token.AccessToken };
            Server.Write(call, 200, "application/json; charset=utf-8", body.ToString());
        }

        private static void TokenError(Call call, int status, string error, string description)
        {
            Server.Write(call, status, "application/json; charset=utf-8", new JObject { ["error"] = error, ["error_description"] = description }.ToString());
        }

        /// <summary>
        /// Whether a site request is signed in; if not, the refusal is already written. An empty Bearer gets tenant
        /// discovery's 401, an expired or unknown token the 401 SharePoint gives it, a cookie POST without a digest a 403.
        /// </summary>
        public static bool Authenticate(Server server, Call call, bool digestRequired)
        {
            string authorization = call.Request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase))
            {
                string accessToken = authorization.Substring(6).Trim();
                var token = server.State.Tokens.FirstOrDefault(t => t.AccessToken == accessToken);
                if (token != null && !token.Expired)
                    return true;
                call.Response.AddHeader("WWW-Authenticate", "Bearer realm=\"" + server.State.Tenant + "\",client_id=\"" + SharePointPrincipal +
                    "\",trusted_issuers=\"00000001-0000-0000-c000-000000000000@*\",authorization_uri=\"https://login.windows.net/common/oauth2/authorize\"");
                if (accessToken.Length == 0)
                    Server.Fail(call, 401, "-2147024891, System.UnauthorizedAccessException", "Access denied. You do not have permission to perform this action or access this resource.");
                else
                    Server.Write(call, 401, "application/json", "{\"error_description\":\"Invalid JWT token. The token is expired.\"}");
                return false;
            }
            var session = call.Request.Cookies["FedAuth"];
            if (session == null || !sessions.Contains(session.Value))
                Server.Fail(call, 403, "-2147024891, System.UnauthorizedAccessException", "Access denied. You do not have permission to perform this action or access this resource.");
            else if (digestRequired && call.Method != "GET" && !digests.Contains(call.Request.Headers["X-RequestDigest"] ?? ""))
                Server.Fail(call, 403, "-2130575252, Microsoft.SharePoint.SPException", "The security validation for this page is invalid and might be corrupted. Please use your web browser's Back button to try your operation again.");
            else
                return true;
            return false;
        }

        public static string NewDigest()
        {
            string digest = "0x" + Guid.NewGuid().ToString("N").ToUpperInvariant() + "," + DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss") + " -0000";
            digests.Add(digest);
            return digest;
        }
    }
}
