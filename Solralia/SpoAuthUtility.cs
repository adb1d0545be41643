using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Solralia
{
    /// <summary>
    /// Claims sign-in to SharePoint Online with a user name and password: the security token service issues a
    /// token for the site, the site turns it into its sign-in cookies, and the cookies then buy the request digest.
    /// </summary>
    public class SpoAuthUtility
    {
        private const string TokenRequest =
            "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
            "<s:Header><a:Action s:mustUnderstand=\"1\">http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>" +
            "<a:To s:mustUnderstand=\"1\">{0}</a:To>" +
            "<o:Security s:mustUnderstand=\"1\" xmlns:o=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">" +
            "<o:UsernameToken><o:Username>{1}</o:Username><o:Password>{2}</o:Password></o:UsernameToken></o:Security></s:Header>" +
            "<s:Body><t:RequestSecurityToken xmlns:t=\"http://schemas.xmlsoap.org/ws/2005/02/trust\">" +
            "<wsp:AppliesTo xmlns:wsp=\"http://schemas.xmlsoap.org/ws/2004/09/policy\"><a:EndpointReference><a:Address>{3}</a:Address></a:EndpointReference></wsp:AppliesTo>" +
            "<t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType>" +
            "<t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>" +
            "<t:TokenType>urn:oasis:names:tc:SAML:1.0:assertion</t:TokenType></t:RequestSecurityToken></s:Body></s:Envelope>";

        private readonly Uri _siteUrl;
        internal readonly CookieContainer Cookies = new CookieContainer();

        public Uri SiteUrl
        {
            get { return _siteUrl; }
        }

        private SpoAuthUtility(Uri siteUrl)
        {
            _siteUrl = siteUrl;
        }

        /// <summary>Signs in to the site; the password comes XML-encoded, as the callers pass it.</summary>
        public static SpoAuthUtility Create(Uri spSiteUrl, string username, string password, bool useIntegratedWindowsAuth)
        {
            SpoAuthUtility utility = new SpoAuthUtility(spSiteUrl);
            string root = spSiteUrl.GetLeftPart(UriPartial.Authority);
            string stsUrl = Hosts.Login + "/extSTS.srf";
            string response = Encoding.UTF8.GetString(Post(new Uri(stsUrl), Encoding.UTF8.GetBytes(string.Format(TokenRequest, stsUrl, username, password, root)), "application/soap+xml; charset=utf-8", null));

            Match token = Regex.Match(response, "<wsse:BinarySecurityToken[^>]*>([^<]+)</wsse:BinarySecurityToken>");
            if (!token.Success)
            {
                Match reason = Regex.Match(response, "<psf:text>([^<]+)</psf:text>|<S:Text[^>]*>([^<]+)</S:Text>");
                throw new WebException("Sign-in to " + root + " failed: " + (reason.Success ? reason.Groups[1].Value + reason.Groups[2].Value : "no security token"));
            }

            Post(new Uri(root + "/_forms/default.aspx?wa=wsignin1.0"), Encoding.UTF8.GetBytes(WebUtility.HtmlDecode(token.Groups[1].Value)), "application/x-www-form-urlencoded", utility.Cookies);
            if (utility.Cookies.GetCookies(new Uri(root))["FedAuth"] == null)
                throw new WebException("Sign-in to " + root + " failed: the site set no FedAuth cookie");
            return utility;
        }

        /// <summary>The form digest that a SharePoint POST needs, from the site's context information.</summary>
        public string GetRequestDigest()
        {
            Uri contextInfo = new Uri(_siteUrl.ToString().TrimEnd('/') + "/_api/contextinfo");
            string response = Encoding.UTF8.GetString(Post(contextInfo, new byte[0], "application/json;odata=verbose", Cookies));
            Match digest = Regex.Match(response, "\"FormDigestValue\"\\s*:\\s*\"([^\"]+)\"");
            if (!digest.Success)
                throw new WebException("No form digest in the context information of " + _siteUrl);
            return digest.Groups[1].Value;
        }

        private static byte[] Post(Uri uri, byte[] content, string contentType, CookieContainer cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = "application/json;odata=verbose";
            request.CookieContainer = cookies;
            request.ContentLength = content.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(content, 0, content.Length);
            using (WebResponse response = request.GetResponse())
            using (MemoryStream body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }
    }
}
