// Part of the CRM stand-in: `serve` exposes the in-memory organization over HTTP on 127.0.0.1, for the programs that
// sign in to CRM from outside (the TerritoryDistribution service and the batch geocoding tool).
// - /{tenant}/oauth2/token: Azure AD's token endpoint. It issues tokens only to the client id and secret, or the
//   user and password, that the seed names under "signIn".
// - Any other GET without one of its tokens answers 401 with the Bearer challenge that names the authority.
// - POST /XRMServices/2011/Organization.svc/web: one organization request, as the SDK's own data contract, with a
//   token; the answer is the response, or the OrganizationServiceFault with status 500.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using Microsoft.Xrm.Sdk;

namespace Solralia.Stubs.Crm
{
    public class OrganizationServer
    {
        private readonly Organization organization;
        private readonly string baseUrl;
        private readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();

        public OrganizationServer(Organization organization, int port)
        {
            this.organization = organization;
            baseUrl = "http://127.0.0.1:" + port;
        }

        public static DataContractSerializer Serializer(Type type)
        {
            return new DataContractSerializer(type, new DataContractSerializerSettings { DataContractResolver = new KnownTypesResolver() });
        }

        public void Serve()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            if (organization.SignIn?["userId"] != null)
                organization.Context.CallerProperties.CallerId = new EntityReference("systemuser", Guid.Parse((string)organization.SignIn["userId"]));
            Console.WriteLine("CRM stand-in listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Answer(context.Response, 500, "text/plain", ex.Message);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.ToLowerInvariant();
            var signIn = organization.SignIn ?? new JsonObject();
            if (request.HttpMethod == "POST" && path.EndsWith("/oauth2/token"))
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                bool app = form["grant_type"] == "client_credentials" && form["client_id"] == (string)signIn["clientId"] && form["client_secret"] == (string)signIn["clientSecret"];
                bool user = form["grant_type"] == "password" && form["username"] == (string)signIn["username"] && form["password"] == (string)signIn["password"];
                if (!app && !user)
                {
                    Answer(context.Response, 401, "application/json", "{\"error\":\"invalid_client\",\"error_description\":\"The client or user credentials are not valid.\"}");
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = app ? form["client_id"] : form["username"];
                Answer(context.Response, 200, "application/json", "{\"token_type\":\"Bearer\",\"expires_in\":\"3600\",\"resource\":\"" + form["resource"] + "\",\"access_token\":\"" + token + "\"}");
                return;
            }

            string header = request.Headers["Authorization"] ?? "";
            string presented = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
            if (!tokens.ContainsKey(presented))
            {
                context.Response.AddHeader("WWW-Authenticate", "Bearer authorization_uri=\"" + baseUrl + "/" + ((string)signIn["tenant"] ?? "common") + "/oauth2/authorize\", resource_id=\"" + baseUrl + "\"");
                Answer(context.Response, 401, "text/plain", "No valid token.");
                return;
            }
            if (request.HttpMethod == "POST" && path.EndsWith("/organization.svc/web"))
            {
                var organizationRequest = Typed((OrganizationRequest)Serializer(typeof(OrganizationRequest)).ReadObject(request.InputStream));
                var body = new MemoryStream();
                int status = 200;
                try
                {
                    lock (organization)
                    {
                        var before = organization.Snapshot();
                        Serializer(typeof(OrganizationResponse)).WriteObject(body, organization.Service.Execute(organizationRequest));
                        var changes = new ScenarioResult { Organization = organization };
                        Scenario.Compare(before, organization.Snapshot(), changes);
                        var text = new StringBuilder(organizationRequest.RequestName + " by " + tokens[presented] + Environment.NewLine);
                        Scenario.ReportRecords(changes, text);
                        Console.Write(text);
                    }
                }
                catch (Exception ex)
                {
                    var fault = (ex as FaultException<OrganizationServiceFault>)?.Detail ?? new OrganizationServiceFault { Message = ex.Message };
                    body = new MemoryStream();
                    Serializer(typeof(OrganizationServiceFault)).WriteObject(body, fault);
                    status = 500;
                }
                Answer(context.Response, status, "application/xml", Encoding.UTF8.GetString(body.ToArray()));
                return;
            }
            Answer(context.Response, 200, "application/json", "{}");
        }

        /// <summary>A request sent by its name only becomes the SDK's request class of that name.</summary>
        private static OrganizationRequest Typed(OrganizationRequest request)
        {
            if (request.GetType() != typeof(OrganizationRequest))
                return request;
            Type type = typeof(Microsoft.Xrm.Sdk.Messages.CreateRequest).Assembly.GetType("Microsoft.Xrm.Sdk.Messages." + request.RequestName + "Request")
                ?? typeof(Microsoft.Crm.Sdk.Messages.WhoAmIRequest).Assembly.GetType("Microsoft.Crm.Sdk.Messages." + request.RequestName + "Request");
            if (type == null)
                return request;
            var typed = (OrganizationRequest)Activator.CreateInstance(type);
            typed.Parameters.AddRange(request.Parameters);
            return typed;
        }

        private static void Answer(HttpListenerResponse response, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
