using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Solralia.Stubs.Crm;
using Solralia.Stubs.SharePoint;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>
    /// The SharePoint stand-in on a free port of this machine, with SOLRALIA_LOGIN_URL (and the Dropbox and Blob
    /// addresses it also answers) pointing at it. Runs the scenarios of a part (sharepointsync unless named) against
    /// it, their SharePoint sites moved to its port, on the part's first state of the stand-in (its sharepoint.json).
    /// </summary>
    public class SharePointFixture : IDisposable
    {
        public const string ClientId = "6e7a0000-0000-0000-0000-000000000001";
        public readonly Server Server;

        public SharePointFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new Server(port, ClientId, "AppSecret-1", "ada@solralia.test", "Ada&Sp-2024");
            Server.Start();
            Environment.SetEnvironmentVariable("SOLRALIA_LOGIN_URL", Server.Url);
            Environment.SetEnvironmentVariable("SOLRALIA_DROPBOX_URL", Server.Url);
            Environment.SetEnvironmentVariable("SOLRALIA_BLOB_URL", Server.Url);
        }

        /// <summary>Runs a scenario on the stand-in's first state, or on the state the last run left (keepState).</summary>
        public ScenarioResult Run(string name, Action<Organization> change = null, Action<JsonNode> edit = null, bool keepState = false, string part = "sharepointsync")
        {
            string folder = Path.Combine(Scenarios.Root, "stubs", "Crm", "scenarios", part);
            if (!keepState)
                Server.State = JsonConvert.DeserializeObject<State>(File.ReadAllText(Path.Combine(folder, "sharepoint.json")));
            var scenario = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, name)));
            edit?.Invoke(scenario);
            var organization = Organization.Load(Path.Combine(folder, (string)scenario["seed"]));
            if (scenario["records"] != null)
                organization.Seed(new JsonObject { ["records"] = scenario["records"].DeepClone() }, folder);
            foreach (var site in organization.Context.CreateQuery("sharepointsite").ToList())
                organization.Service.Update(new Entity("sharepointsite", site.Id) { ["absoluteurl"] = Server.Url + new Uri((string)site["absoluteurl"]).AbsolutePath });
            change?.Invoke(organization);
            return Scenario.Run(organization, scenario);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("SharePoint")]
    public class SharePointCollection : ICollectionFixture<SharePointFixture>
    {
    }
}
