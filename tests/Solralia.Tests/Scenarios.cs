using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Solralia.Stubs.Crm;

namespace Solralia.Tests
{
    /// <summary>Runs the scenarios under stubs/Crm/scenarios, the way `Crm run` does.</summary>
    internal static class Scenarios
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Security.sln")))
                folder = folder.Parent;
            return folder.FullName;
        }

        public static ScenarioResult Run(string name)
        {
            return Scenario.Run(Path.Combine(Root, "stubs", "Crm", "scenarios", name));
        }

        /// <summary>Runs a scenario with some of its keys changed.</summary>
        public static ScenarioResult Run(string name, Action<JsonNode> change)
        {
            string path = Path.Combine(Root, "stubs", "Crm", "scenarios", name);
            var scenario = JsonNode.Parse(File.ReadAllText(path));
            change(scenario);
            return Scenario.Run(scenario, Path.GetDirectoryName(path));
        }

        public static Entity Record(this ScenarioResult result, string logicalName, Guid id)
        {
            return result.Organization.Context.GetEntityById(logicalName, id);
        }

        public static Entity[] Records(this ScenarioResult result, string logicalName)
        {
            return result.Organization.Context.CreateQuery(logicalName).ToArray();
        }
    }
}
