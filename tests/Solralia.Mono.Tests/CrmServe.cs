using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;

namespace Solralia.Mono.Tests
{
    /// <summary>`stubs/Crm serve` on the port the test's App.config names, with a seed, and a client of its own.</summary>
    internal sealed class CrmServe : IDisposable
    {
        public const int Port = 5391;
        public const string Url = "http://127.0.0.1:5391";
        public static readonly string Root = FindRoot();
        private readonly Process process;

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Security.sln")))
                folder = folder.Parent;
            return folder.FullName;
        }

        public CrmServe(string seed)
        {
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(Root, "stubs", "Crm", "bin", "Debug", "net10.0", "Crm.dll") + "\" serve " + Port + " \"" + Path.Combine(Root, "stubs", "Crm", "scenarios", seed) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            string seedText = File.ReadAllText(Path.Combine(Root, "stubs", "Crm", "scenarios", seed));
            var client = new CrmServiceClient("AuthType=ClientSecret;Url=" + Url + ";ClientId=" + SignIn(seedText, "clientId") + ";ClientSecret=" + SignIn(seedText, "clientSecret"));
            Service = client.OrganizationWebProxyClient;
        }

        public IOrganizationService Service { get; private set; }

        /// <summary>A value of the seed's "signIn".</summary>
        public static string SignIn(string seed, string name)
        {
            return Regex.Match(seed, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        }

        public Entity[] Records(string entityName)
        {
            return Service.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities.ToArray();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
