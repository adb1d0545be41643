using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xrm.Sdk;
using Solralia.Drasavan.Clustering;
using Xunit;

namespace Solralia.Mono.Tests
{
    /// <summary>The TerritoryDistribution service, on Mono against the CRM stand-in.</summary>
    public class TerritoryDistributionTests
    {
        private static readonly Guid PacificNorthwest = new Guid("7e000000-0000-0000-0000-000000000001");

        [Fact]
        public void Tick_WithoutALicence_WritesTheRefusalToEachTerritory()
        {
            using (var crm = new CrmServe("territorydistribution/seed.json"))
            {
                new TerritoryDistribution().timer_Elapsed(null, null);

                var drafts = crm.Records("territory").Where(t => t.GetAttributeValue<OptionSetValue>("lorleza_status").Value == 3).ToList();
                Assert.Equal(2, drafts.Count);
                Assert.All(drafts, t => Assert.Equal("License missing for product [Drasavan] and org [solralia]", t["lorleza_errordescription"]));
                Assert.Equal("Territory distribution completed", Assert.Single(crm.Records("email"))["subject"]);
            }
        }

        [Fact]
        public void Territories_BehindTheLicenceCheck_AreClusteredIntoTheirRegionsAndMailedOnce()
        {
            using (var crm = new CrmServe("territorydistribution/seed.json"))
            {
                var service = new TerritoryDistribution();
                var configuration = (ConfigurationDetails)typeof(TerritoryDistribution).GetMethod("ReadConfigDetail", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
                var handler = new CRMHandler();
                Assert.True(handler.Login(configuration));
                typeof(TerritoryDistribution).GetMethod("ProcessTerritories", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(service, new object[] { handler.RetrieveTerritories(), handler, "", "mia@solralia.test" });

                Assert.All(crm.Records("territory").Where(t => t.Id != new Guid("7e000000-0000-0000-0000-000000000003")), t => Assert.Equal(2, t.GetAttributeValue<OptionSetValue>("lorleza_status").Value));
                var regions = crm.Records("lorleza_geography").Where(g => g.GetAttributeValue<EntityReference>("lorleza_territoryid").Id == PacificNorthwest && g.Contains("lorleza_regionvalue")).ToList();
                Assert.Equal(3, regions.Select(g => g["lorleza_territoryuniqueid"]).Distinct().Count());
                var note = crm.Records("annotation").Single(n => (string)n["filename"] == "Draft Territory.txt" && n.GetAttributeValue<EntityReference>("objectid").Id == new Guid("6e000000-0000-0000-0000-000000000010"));
                var clustered = new ClusteringHandler().GetRecordsJSON(Encoding.ASCII.GetString(Convert.FromBase64String((string)note["documentbody"])));
                Assert.Equal(3, clustered.Select(c => c.ClusterNumber).Distinct().Count());
                Assert.All(clustered.GroupBy(c => c.Region), region => Assert.Single(region.Select(c => c.TempTerritoryId).Distinct()));
                var mail = Assert.Single(crm.Records("email"));
                Assert.Contains("Pacific Northwest,Puget Sound and Portland", (string)mail["description"]);
            }
        }
    }
}
