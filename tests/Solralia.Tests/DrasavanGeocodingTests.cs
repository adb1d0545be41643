using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Solralia.Drasavan;
using Solralia.Stubs.Crm;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>The GeoCodeAddress workflow (011) and the GeoCodeAddress plug-in (012), against stubs/BingMaps.</summary>
    [Collection(BingMapsStandIn.Collection)]
    public class DrasavanGeocodingTests
    {
        private const string Exhausted = "You have exhausted geocoding limit, no further records can be geocoded. please conatct your CRM administrator for further extension.";
        private static readonly Guid Usage = new Guid("d0000000-0000-0000-0000-000000000011");
        private static readonly Guid Lead = new Guid("1e000000-0000-0000-0000-000000000001");
        private static readonly Guid NewLead = new Guid("1e000000-0000-0000-0000-000000000003");
        private static readonly EncryptDecryptHandler Cipher = new EncryptDecryptHandler();

        private static string Decrypted(ScenarioResult result, string attribute, Guid? usage = null)
        {
            var record = usage == null ? result.Records("lorleza_drasavanusage").Single() : result.Record("lorleza_drasavanusage", usage.Value);
            return Cipher.Decrypt((string)record[attribute]);
        }

        [Fact]
        public void BothJobs_FromTheStart_AreRefusedWithoutALicence()
        {
            var workflow = Scenarios.Run("drasavan-geocoding/workflow-refused.json");
            Assert.IsType<InvalidPluginExecutionException>(workflow.Error);
            Assert.Equal("License missing for product [Drasavan] and org [solralia]", workflow.Error.Message);
            Assert.Empty(workflow.Created);
            Assert.Empty(workflow.Updated);

            var plugin = Scenarios.Run("drasavan-geocoding/plugin-refused.json");
            Assert.Null(plugin.Error);
            Assert.EndsWith("License missing for product [Drasavan] and org [solralia]", plugin.Trace.Trim());
            Assert.False(plugin.Created.Single().Contains("address1_latitude"));
            Assert.Empty(plugin.Updated);
        }

        [Fact]
        public void Workflow_GeocodesTheAddressAndCountsItThroughTheGeocodingAction()
        {
            var result = Scenarios.Run("drasavan-geocoding/workflow-redmond.json");

            Assert.Null(result.Error);
            var location = (RetrieveLocation)result.Outputs["GeoCode"];
            Assert.Equal(47.6396m, location.latitude);
            Assert.Equal(-122.1283m, location.longitude);
            Assert.Equal("42", Decrypted(result, "lorleza_currentcount", Usage));
            Assert.Equal("none", result.Records("lorleza_drasavangeocodeusage").Single()["lorleza_gecodedentityname"]);
        }

        [Fact]
        public void Plugin_OnCreate_WritesTheCoordinatesIntoTheMappedFloatFields()
        {
            var lead = Scenarios.Run("drasavan-geocoding/plugin-create-bellevue.json");
            Assert.Null(lead.Error);
            Assert.Equal(47.614, lead.Record("lead", NewLead)["address1_latitude"]);
            Assert.Equal(-122.195, lead.Record("lead", NewLead)["address1_longitude"]);
            Assert.Equal("42", Decrypted(lead, "lorleza_currentcount", Usage));

            var address = Scenarios.Run("drasavan-geocoding/plugin-customeraddress.json");
            Assert.Null(address.Error);
            var written = address.Record("customeraddress", new Guid("ca000000-0000-0000-0000-000000000001"));
            Assert.Equal(47.6205, written["latitude"]);
            Assert.Equal(-122.3493, written["longitude"]);
        }

        [Fact]
        public void Plugin_OnUpdate_GeocodesOnlyWhenTheAddressChanged()
        {
            var moved = Scenarios.Run("drasavan-geocoding/plugin-update-phoenix.json");
            Assert.Null(moved.Error);
            Assert.Equal(33.448, moved.Record("lead", Lead)["address1_latitude"]);
            Assert.Equal(-112.097, moved.Record("lead", Lead)["address1_longitude"]);

            // Only the case and spaces of the street changed: the same address, which StartProcess leaves alone.
            var same = Scenarios.Run("drasavan-geocoding/plugin-update-same.json");
            Assert.True((bool)same.Outputs["CompareAddressAndSetAdd"]);
            var city = Scenarios.Run("drasavan-geocoding/plugin-update-same.json", s => s["entryArgs"]["postImageEntity"]["entity"]["address1_city"] = "Tacoma");
            Assert.False((bool)city.Outputs["CompareAddressAndSetAdd"]);
        }

        [Fact]
        public void Plugin_SkipsARecordMarkedGeocoded_BeforeAnyCheck()
        {
            var result = Scenarios.Run("drasavan-geocoding/plugin-geocoded.json");

            Assert.Null(result.Error);
            Assert.EndsWith("Checked Record is geocoded", result.Trace.Trim());
            Assert.Empty(result.Updated);
        }

        [Fact]
        public void GeoCodingHandler_LocatesAKnownAddress_NoneForAnUnknownOne_AndNeedsTheKey()
        {
            var organization = Organization.Load(Path.Combine(Scenarios.Root, "stubs", "Crm", "scenarios", "drasavan-geocoding", "seed.json"));
            ITracingService tracing = new TracingService();
            var handler = new GeoCodingHandler();

            var known = handler.GeoCode(organization.Service, "350 5th Ave New York NY 10118 United States ", ref tracing);
            Assert.Equal(40.7484m, known.latitude);
            Assert.Equal(-73.9857m, known.longitude);
            Assert.Null(handler.GeoCode(organization.Service, "12 Nowhere Lane Atlantis ", ref tracing));

            organization.Service.Delete("lorleza_mapconfigurationdetails", new Guid("6c000000-0000-0000-0000-000000000011"));
            var refused = Assert.Throws<InvalidPluginExecutionException>(() => handler.GeoCode(organization.Service, "350 5th Ave New York NY 10118 ", ref tracing));
            Assert.Contains("(401) Unauthorized", refused.Message);

            // The plug-in writes no coordinates for an address Bing does not know.
            var unknown = Scenarios.Run("drasavan-geocoding/plugin-create-unknown.json");
            Assert.Null(unknown.Error);
            Assert.False(unknown.Record("lead", new Guid("1e000000-0000-0000-0000-000000000004")).Contains("address1_latitude"));
        }

        [Fact]
        public void Quota_RefusesPastTheAllowedLimit_AndANewPeriodGetsTheLimitOfItsLength()
        {
            var workflow = Scenarios.Run("drasavan-geocoding/workflow-quota.json");
            Assert.False((bool)workflow.Outputs["IsAllowGeocode"]);
            Assert.False(workflow.Outputs.ContainsKey("GeoCode"));
            Assert.Empty(workflow.Updated);

            var plugin = Scenarios.Run("drasavan-geocoding/plugin-quota.json");
            Assert.Equal("LicenseValidationsSuccess : " + Exhausted, plugin.Error.Message);
            Assert.False(plugin.Record("lead", NewLead).Contains("address1_latitude"));

            var atLimit = Scenarios.Run("drasavan-geocoding/workflow-quota.json", s => s["records"][0]["lorleza_currentcount"] = Cipher.Encrypt("25000"));
            Assert.True((bool)atLimit.Outputs["IsAllowGeocode"]);

            Func<string, ScenarioResult> firstOfPeriod = end => Scenarios.Run("drasavan-geocoding/workflow-redmond.json", s =>
            {
                s["records"] = new JsonArray();
                s["entryArgs"]["licenseDetails"] = new JsonObject { ["LicenseStartDate"] = "2025-01-01", ["LicenseEndDate"] = end };
            });
            var year = firstOfPeriod("2025-12-31");
            Assert.Equal("50000", Decrypted(year, "lorleza_allowedlimit"));
            Assert.Equal("1", Decrypted(year, "lorleza_currentcount"));
            Assert.Equal("25000", Decrypted(firstOfPeriod("2025-03-31"), "lorleza_allowedlimit"));
        }
    }
}
