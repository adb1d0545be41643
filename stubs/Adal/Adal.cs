// Stand-in for ADAL (Microsoft.IdentityModel.Clients.ActiveDirectory): the authority discovery from a resource's
// Bearer challenge, and the client-credentials token grant at that authority, with a token cache.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public sealed class AuthenticationParameters
    {
        public string Authority { get; private set; }
        public string Resource { get; private set; }

        /// <summary>Asks the resource without a token and reads the authority from its 401 Bearer challenge.</summary>
        public static Task<AuthenticationParameters> CreateFromResourceUrlAsync(Uri resourceUrl)
        {
            return Task.Run(() =>
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(resourceUrl);
                request.Headers["Authorization"] = "Bearer";
                try
                {
                    request.GetResponse().Close();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    string challenge = response.Headers["WWW-Authenticate"] ?? "";
                    Match authority = Regex.Match(challenge, "authorization_uri=\"([^\"]+)\"");
                    Match resource = Regex.Match(challenge, "resource_id=\"([^\"]+)\"");
                    if (authority.Success)
                        return new AuthenticationParameters { Authority = Regex.Replace(authority.Groups[1].Value, "/oauth2/authorize$", ""), Resource = resource.Success ? resource.Groups[1].Value : null };
                }
                throw new ArgumentException("The resource " + resourceUrl + " answered no Bearer challenge.");
            });
        }
    }

    public sealed class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; private set; }
        internal string ClientSecret { get; private set; }
    }

    public class TokenCache
    {
        internal readonly Dictionary<string, AuthenticationResult> Items = new Dictionary<string, AuthenticationResult>();

        public void Clear()
        {
            Items.Clear();
        }
    }

    public sealed class AuthenticationResult
    {
        public string AccessToken { get; internal set; }
        internal DateTimeOffset ExpiresOn { get; set; }
    }

    public sealed class AuthenticationContext
    {
        private readonly string authority;

        public AuthenticationContext(string authority)
        {
            this.authority = authority.TrimEnd('/');
            TokenCache = new TokenCache();
        }

        public TokenCache TokenCache { get; private set; }

        /// <summary>The client-credentials grant at the authority's token endpoint; a cached token is reused until it expires.</summary>
        public Task<AuthenticationResult> AcquireTokenAsync(string resource, ClientCredential clientCredential)
        {
            return Task.Run(() =>
            {
                string key = resource + "|" + clientCredential.ClientId;
                AuthenticationResult cached;
                if (TokenCache.Items.TryGetValue(key, out cached) && cached.ExpiresOn > DateTimeOffset.UtcNow)
                    return cached;

                string form = "grant_type=client_credentials&client_id=" + HttpUtility.UrlEncode(clientCredential.ClientId)
                    + "&client_secret=" + HttpUtility.UrlEncode(clientCredential.ClientSecret) + "&resource=" + HttpUtility.UrlEncode(resource);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(authority + "/oauth2/token");
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes(form);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                string answer;
                try
                {
                    using (WebResponse response = request.GetResponse())
                        answer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    throw new InvalidOperationException("AADSTS70002: " + new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                }
                Match token = Regex.Match(answer, "\"access_token\"\\s*:\\s*\"([^\"]+)\"");
                Match expires = Regex.Match(answer, "\"expires_in\"\\s*:\\s*\"?([0-9]+)");
                var result = new AuthenticationResult { AccessToken = token.Groups[1].Value, ExpiresOn = DateTimeOffset.UtcNow.AddSeconds(expires.Success ? int.Parse(expires.Groups[1].Value) : 3600) };
                TokenCache.Items[key] = result;
                return result;
            });
        }
    }
}
