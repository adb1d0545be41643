// Stand-in for Microsoft.Xrm.Tooling.Connector.CrmServiceClient: a connection to `stubs/Crm serve`, from a bearer
// token already on an OrganizationWebProxyClient, or from a connection string whose user and password (Office 365)
// or client id and secret (ClientSecret) sign in at the server's token endpoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace Microsoft.Xrm.Tooling.Connector
{
    public partial class CrmServiceClient
    {
        public CrmServiceClient(OrganizationWebProxyClient externalOrgWebProxyClient)
        {
            Connect(externalOrgWebProxyClient.Endpoint.Address.Uri, externalOrgWebProxyClient.HeaderToken);
        }

        public CrmServiceClient(string crmConnectionString)
        {
            try
            {
                var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string part in crmConnectionString.Split(';'))
                {
                    int equals = part.IndexOf('=');
                    if (equals > 0)
                        settings[part.Substring(0, equals).Trim()] = part.Substring(equals + 1).Trim();
                }
                string url = settings.ContainsKey("Url") ? settings["Url"] : settings["ServiceUri"];
                string authority = Authority(new Uri(url.TrimEnd('/') + "/api/data/"));
                string form = settings.ContainsKey("ClientSecret")
                    ? "grant_type=client_credentials&client_id=" + HttpUtility.UrlEncode(settings["ClientId"]) + "&client_secret=" + HttpUtility.UrlEncode(settings["ClientSecret"])
                    : "grant_type=password&username=" + HttpUtility.UrlEncode(settings["Username"]) + "&password=" + HttpUtility.UrlEncode(settings["Password"]);
                string answer = Post(new Uri(authority + "/oauth2/token"), "application/x-www-form-urlencoded", form + "&resource=" + HttpUtility.UrlEncode(url), null);
                Connect(new Uri(url.TrimEnd('/') + "/XRMServices/2011/Organization.svc/web"), Regex.Match(answer, "\"access_token\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value);
            }
            catch (Exception ex)
            {
                LastCrmError = ex.Message;
            }
        }

        public bool IsReady { get; private set; }

        public string LastCrmError { get; private set; }

        public OrganizationServiceProxy OrganizationServiceProxy
        {
            get { return null; }
        }

        public OrganizationWebProxyClient OrganizationWebProxyClient { get; private set; }

        private void Connect(Uri serviceUrl, string token)
        {
            var client = new ForwardingClient(serviceUrl, token);
            try
            {
                ((IOrganizationService)client).Execute(new OrganizationRequest("WhoAmI"));
                OrganizationWebProxyClient = client;
                IsReady = true;
            }
            catch (Exception ex)
            {
                LastCrmError = ex.Message;
            }
        }

        private static string Authority(Uri resource)
        {
            try
            {
                Post(resource, "text/plain", "", null);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                Match authority = Regex.Match(ex.Response.Headers["WWW-Authenticate"] ?? "", "authorization_uri=\"([^\"]+)/oauth2/authorize\"");
                if (authority.Success)
                    return authority.Groups[1].Value;
            }
            throw new InvalidOperationException("No authority for " + resource);
        }

        internal static string Post(Uri uri, string contentType, string body, string token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = contentType;
            if (token != null)
                request.Headers["Authorization"] = "Bearer " + token;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            using (WebResponse response = request.GetResponse())
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
        }
    }
}
