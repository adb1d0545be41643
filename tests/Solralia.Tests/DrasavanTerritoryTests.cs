using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Solralia.Stubs.Crm;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>AssignTerritory (007), Clustering (008) and CreateConfigRecord (009).</summary>
    public class DrasavanTerritoryTests
    {
        private static Guid Account(int n) { return new Guid("a7000000-0000-0000-0000-00000000000" + n); }
        private static Guid Territory(int n) { return new Guid("7e000000-0000-0000-0000-00000000000" + n); }
        private static Guid User(int n) { return new Guid("57000000-0000-0000-0000-00000000000" + n); }
        private const int North = 1, South = 2, Downtown = 3, Eastside = 5;

        private static Guid? TerritoryOf(ScenarioResult result, int account)
        {
            Assert.Null(result.Error);
            return result.Record("account", Account(account)).GetAttributeValue<EntityReference>("lorleza_territoryid")?.Id;
        }

        [Fact]
        public void AssignTerritoryAndClustering_FromTheStart_AreRefusedWithoutALicence()
        {
            foreach (var name in new[] { "assignterritory-refused", "clustering-refused" })
            {
                var result = Scenarios.Run("drasavan-territory/" + name + ".json");

                Assert.IsType<InvalidPluginExecutionException>(result.Error);
                Assert.Equal("License missing for product [Drasavan] and org [solralia]", result.Error.Message);
                Assert.Empty(result.Updated);
                Assert.DoesNotContain(result.Outputs, o => o.Value != null);
            }
        }

        [Fact]
        public void AssignTerritory_PointInsideOnePolygon_SetsThatTerritoryOnTheRecord()
        {
            Assert.Equal(Territory(North), TerritoryOf(Scenarios.Run("drasavan-territory/assignterritory-one.json"), 1));
        }

        [Fact]
        public void AssignTerritory_PointOutsideEveryActivePolygon_ClearsTheTerritory()
        {
            Assert.Null(TerritoryOf(Scenarios.Run("drasavan-territory/assignterritory-outside.json"), 3));
        }

        [Fact]
        public void Polygons_FindEveryActiveTerritoryAroundThePoint_FromCoordinatesOrNotes()
        {
            var organization = Organization.Load(System.IO.Path.Combine(Scenarios.Root, "stubs/Crm/scenarios/drasavan-territory/seed.json"));
            ITracingService tracing = new TracingService();
            Func<double, double, Guid[]> found = (latitude, longitude) => new AssignTerritoryWorkflow.AssignTerritory()
                .GetTerritoryList(organization.Service, latitude, longitude, ref tracing).Select(t => new Guid(t.Id)).ToArray();

            Assert.Equal(new[] { Territory(North) }, found(47.68, -122.38));
            Assert.Equal(new[] { Territory(Downtown), Territory(North) }, found(47.62, -122.34));
            Assert.Equal(new[] { Territory(Eastside) }, found(47.60, -122.20));
            // Inside only the inactive and the shape-file territories.
            Assert.Empty(found(47.30, -122.80));
            Assert.Equal(Territory(Downtown).ToString(), new AssignTerritoryWorkflow.AssignTerritory().GetTerritory(organization.Service, 47.62, -122.34, ref tracing).Id);
        }

        [Fact]
        public void AssignTerritory_MultipleTerritories_ReplacesTheRecordsTerritoriesWithAllAroundThePoint()
        {
            var result = Scenarios.Run("drasavan-territory/assignterritory-two.json");

            Assert.Null(result.Error);
            var linked = result.Records("lorleza_account_territory").Where(r => (Guid)r["accountid"] == Account(2)).Select(r => (Guid)r["territoryid"]).OrderBy(id => id);
            Assert.Equal(new[] { Territory(North), Territory(Downtown) }, linked);
        }

        [Fact]
        public void AssignmentRules_SetTheRulesTerritoryAndOwner_OnlyOnTheRecordsTheirQueryFinds()
        {
            var fabrikam = Scenarios.Run("drasavan-territory/assignterritory-rules.json");
            Assert.Equal(Territory(South), TerritoryOf(fabrikam, 2));
            Assert.Equal(User(3), fabrikam.Record("account", Account(2)).GetAttributeValue<EntityReference>("ownerid").Id);

            Func<int, double, double, ScenarioResult> run = (account, latitude, longitude) => Scenarios.Run("drasavan-territory/assignterritory-rules.json", s =>
            {
                s["primaryEntity"]["id"] = Account(account).ToString();
                s["entryArgs"]["_latitude"] = latitude;
                s["entryArgs"]["_longitude"] = longitude;
            });
            // The owner-only rule of the Ballard accounts: its owner, and the territory of the point.
            var ballard = run(1, 47.68, -122.38);
            Assert.Equal(Territory(North), TerritoryOf(ballard, 1));
            Assert.Equal(User(2), ballard.Record("account", Account(1)).GetAttributeValue<EntityReference>("ownerid").Id);
            // No rule finds Bellevue: the territory of the point, and the owner it had.
            var bellevue = run(4, 47.60, -122.20);
            Assert.Equal(Territory(Eastside), TerritoryOf(bellevue, 4));
            Assert.DoesNotContain(Scenario.Changes(bellevue.Updated.Single().Item1, bellevue.Updated.Single().Item2), change => change.StartsWith("ownerid"));
        }

        [Fact]
        public void TerritoryManagementPack_IsReadFromTheLicencesAppList()
        {
            Assert.True(new AssignTerritoryWorkflow.AssignTerritory().ReadDrasavanPackDetails("{\"lorleza_advancefeatures\":\"Routes,Territory Management\"}", new TracingService()));
            Assert.False(new AssignTerritoryWorkflow.AssignTerritory().ReadDrasavanPackDetails("{\"lorleza_advancefeatures\":\"Routes\"}", new TracingService()));
        }

        private static JsonArray Clusters(ScenarioResult result)
        {
            Assert.Null(result.Error);
            return JsonNode.Parse((string)result.Outputs["ClusterSameSize"]).AsArray();
        }

        [Fact]
        public void Clustering_ThirtyRecordsIntoThree_KeepsEachRegionInOneTerritory()
        {
            var records = Clusters(Scenarios.Run("drasavan-territory/clustering-thirty.json"));

            Assert.Equal(30, records.Count);
            var byRegion = records.GroupBy(r => (string)r["Region"]).ToDictionary(g => g.Key, g => g.Select(r => (double)r["ClusterNumber"]).Distinct().ToArray());
            Assert.All(byRegion.Values, clusters => Assert.Single(clusters));
            Assert.Equal(new[] { 0.0, 1.0, 2.0 }, byRegion.Values.Select(c => c[0]).OrderBy(c => c));
            Assert.Equal(12, records.Count(r => (string)r["Region"] == "King"));
        }

        [Fact]
        public void Clustering_RecordsOfTheirOwnRegions_GiveKClustersOfEqualSizeByPlace()
        {
            var result = Scenarios.Run("drasavan-territory/clustering-thirty.json", s =>
            {
                var records = JsonNode.Parse((string)s["entryArgs"]["recordsJSON"]).AsArray();
                foreach (var record in records)
                    record["Region"] = (string)record["EntityId"];
                s["entryArgs"]["recordsJSON"] = records.ToJsonString();
            });

            var clusters = Clusters(result).GroupBy(r => (double)r["ClusterNumber"]).ToList();
            Assert.Equal(3, clusters.Count);
            Assert.All(clusters, c => Assert.Equal(10, c.Count()));
            // Seattle's twelve fill one cluster and top up the others; Portland and Spokane never share one.
            Assert.Contains(clusters, c => c.All(r => ((string)r["Name"]).StartsWith("Seattle")));
            Assert.DoesNotContain(clusters, c => c.Any(r => ((string)r["Name"]).StartsWith("Spokane")) && c.Any(r => ((string)r["Name"]).StartsWith("Portland")));
        }

        [Fact]
        public void CreateConfigRecord_MemberAddedWithinTheUserLicences_GetsTheirMapConfiguration()
        {
            var result = Scenarios.Run("drasavan-territory/config-addmembers.json");

            Assert.Null(result.Error);
            var created = Assert.Single(result.Created);
            Assert.Equal("lorleza_mapconfigurationdetails", created.LogicalName);
            Assert.Equal(User(4), created.GetAttributeValue<EntityReference>("lorleza_user").Id);
            Assert.Equal("default-map-key", created["lorleza_mapcredentials"]);
        }

        [Fact]
        public void CreateConfigRecord_SeatLimits_RefuseTheMemberPastTheUserOrAppLicences()
        {
            Assert.Null(Scenarios.Run("drasavan-territory/config-associate-check.json").Error);
            foreach (var name in new[] { "config-addmembers-past", "config-associate-past" })
            {
                var refused = Scenarios.Run("drasavan-territory/" + name + ".json");
                Assert.StartsWith("You cannot add an additional user in Team than the subscribed users in Drasavan license.", refused.Error?.Message);
                Assert.Empty(refused.Created);
            }
            var app = Scenarios.Run("drasavan-territory/config-addmembers-app.json");
            Assert.StartsWith("You cannot add an additional user in Team than the subscribed App users in Drasavan license.", app.Error?.Message);
        }

        [Fact]
        public void CreateConfigRecord_AssociateCreatesAndDisassociateDeletesTheUsersConfiguration()
        {
            var associated = Scenarios.Run("drasavan-territory/config-associate.json");
            Assert.Null(associated.Error);
            Assert.Equal(User(4), Assert.Single(associated.Created).GetAttributeValue<EntityReference>("lorleza_user").Id);

            var removed = Scenarios.Run("drasavan-territory/config-disassociate.json");
            Assert.Null(removed.Error);
            Assert.Equal(new[] { "lorleza_entitycategorycolor", "lorleza_entitycategorycolor", "lorleza_mapconfigurationdetails" }, removed.Deleted.Select(d => d.LogicalName).OrderBy(n => n));
            Assert.DoesNotContain(removed.Records("lorleza_mapconfigurationdetails"), c => c.GetAttributeValue<EntityReference>("lorleza_user")?.Id == User(3));
        }
    }
}
