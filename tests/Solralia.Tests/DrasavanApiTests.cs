using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Solralia.Drasavan;
using Solralia.Drasavan.API;
using Solralia.Stubs.Crm;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>stubs/BingMaps, started on a free port with the key the drasavan-api seed keeps encrypted.</summary>
    public sealed class BingMapsStandIn : IDisposable
    {
        public const string Key = "BingStubKey-2025";
        public const string Collection = "BingMaps";
        private readonly Process process;

        public BingMapsStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(Scenarios.Root, "stubs", "BingMaps", "bin", configuration, "net10.0", "BingMaps.dll"));
            start.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add(Key);
            var listening = new ManualResetEventSlim();
            process = Process.Start(start);
            process.OutputDataReceived += (sender, line) => { if (line.Data != null && line.Data.Contains("listening")) listening.Set(); };
            process.BeginOutputReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "stubs/BingMaps did not start");
            Environment.SetEnvironmentVariable("SOLRALIA_BING_URL", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("SOLRALIA_BING_SPATIAL_URL", "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>The test classes that ask stubs/BingMaps share one, one class after another: its address is a process-wide setting.</summary>
    [CollectionDefinition(BingMapsStandIn.Collection)]
    public class BingMapsCollection : ICollectionFixture<BingMapsStandIn>
    {
    }

    /// <summary>Search, directions, time zone and auto-schedule of the Drasavan API plug-in (006).</summary>
    [Collection(BingMapsStandIn.Collection)]
    public class DrasavanApiTests
    {
        private static Guid Account(int n) { return new Guid("a6000000-0000-0000-0000-0000000000" + n.ToString("00")); }
        private static Guid Contact(int n) { return new Guid("c6000000-0000-0000-0000-0000000000" + n.ToString("00")); }

        private static Guid[] Found(ScenarioResult result)
        {
            Assert.Null(result.Error);
            return ((EntityCollection)result.Outputs["ProcessSearch"]).Entities.Select(e => e.Id).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void EveryRequest_FromTheStart_IsRefusedWithoutALicence()
        {
            foreach (var name in new[] { "search", "directions", "timezone", "schedule" })
            {
                var result = Scenarios.Run("drasavan-api/" + name + "-refused.json");

                Assert.IsType<InvalidPluginExecutionException>(result.Error);
                Assert.Equal("License missing for product [Drasavan] and org [solralia]", result.Error.Message);
                Assert.Equal(result.Error.Message, result.Outputs["ResponseMessage"]);
                Assert.Empty(result.Created);
                Assert.Empty(result.Updated);
            }
        }

        [Fact]
        public void Search_ByProximity_FindsTheRecordsOfBothViewsWithinFiveMilesAndTheirZones()
        {
            var result = Scenarios.Run("drasavan-api/search-proximity.json");

            Assert.Equal(new[] { Account(1), Account(2), Account(3), Contact(1), Contact(2) }, Found(result));
            var records = ((EntityCollection)result.Outputs["ProcessSearch"]).Entities;
            Assert.Equal(1.0, records.Single(e => e.Id == Account(2))["distanceZone"]);
            Assert.Equal(5.0, records.Single(e => e.Id == Account(3))["distanceZone"]);
            Assert.InRange((double)records.Single(e => e.Id == Account(3))["distanceInfoLabel"], 4.5, 4.8);

            // A view without records does not end the search before the next one.
            var contactsOnly = Scenarios.Run("drasavan-api/search-proximity.json", s =>
            {
                s["records"] = JsonNode.Parse("[{\"logicalName\":\"savedquery\",\"id\":\"6f000000-0000-0000-0000-000000000003\",\"name\":\"Inactive Accounts\",\"returnedtypecode\":1,"
                    + "\"fetchxml\":\"<fetch><entity name='account'><attribute name='accountid' /><filter><condition attribute='statecode' operator='eq' value='1' /></filter></entity></fetch>\"}]");
                s["entryArgs"]["parameterColl"]["viewName"] = "Inactive Accounts,Active Contacts";
            });
            Assert.Equal(new[] { Contact(1), Contact(2) }, Found(contactsOnly));
        }

        [Fact]
        public void Search_ByRegion_KeepsTheRecordsInsideTheBoundariesBingSends()
        {
            var result = Scenarios.Run("drasavan-api/search-region.json");

            Assert.Equal(new[] { Account(1), Account(2), Account(3), Account(4), Contact(1), Contact(2) }, Found(result));
        }

        [Fact]
        public void Search_ByTerritory_KeepsTheRecordsOfEveryEntityInsideTheGeographies()
        {
            var result = Scenarios.Run("drasavan-api/search-territories.json");

            Assert.Equal(new[] { Account(4), Account(5), Account(7), Contact(4) }, Found(result));
        }

        [Fact]
        public void Directions_ForThreeAddresses_ListOneInstructionPerLegInOneTable()
        {
            var result = Scenarios.Run("drasavan-api/directions-three.json");

            Assert.Null(result.Error);
            string[] parts = ((string)result.Outputs["GetDirectionInstruction"]).Split('|');
            Assert.Contains("From Address: 400 Broad St, Seattle, WA 98109", parts[0]);
            Assert.Contains("To Address: 1000 SW Broadway, Portland, OR 97205", parts[0]);
            Assert.Contains("Drive east from 400 Broad St, Seattle, WA 98109 to 1 Microsoft Way, Redmond, WA 98052", parts[0]);
            Assert.Contains("Drive south from 1 Microsoft Way, Redmond, WA 98052 to 1000 SW Broadway, Portland, OR 97205", parts[0]);
            Assert.Contains("Total Travel Distance: 175.3 mile", parts[0]);
            Assert.Single(parts[1].Split("</table>"), piece => piece.Length > 0);
            Assert.EndsWith("</tr></table>", parts[1]);
        }

        [Fact]
        public void TimeZone_OfDenver_IsMountainStandardTime()
        {
            var result = Scenarios.Run("drasavan-api/timezone-denver.json");

            Assert.Null(result.Error);
            var zone = (Solralia.Drasavan.TimeZoneInfo)result.Outputs["GetTimezone"];
            Assert.Equal("Mountain Standard Time", zone.GenericName);
            Assert.Equal("MST", zone.Abbreviation);

            // A "#" in the address is escaped: it does not cut the key off the request.
            var suite = Scenarios.Run("drasavan-api/timezone-denver.json", scenario => scenario["entryArgs"]["address"] = "1000 SW Broadway #1500, Portland, OR 97205");
            Assert.Null(suite.Error);
            Assert.Equal("PST", ((Solralia.Drasavan.TimeZoneInfo)suite.Outputs["GetTimezone"]).Abbreviation);
        }

        [Fact]
        public void Schedule_OfFiveRecords_FillsFridayAndTheNextMondayWithinTheWorkingHours()
        {
            var result = Scenarios.Run("drasavan-api/schedule-five.json");

            Assert.Null(result.Error);
            var appointments = JsonNode.Parse("[" + ((string)result.Outputs["ProcessAutoSchedule"]).Replace('\'', '"') + "]").AsArray();
            var starts = appointments.Select(a => DateTime.Parse((string)a["AppointmentStartDate"], CultureInfo.CurrentCulture)).ToList();
            var ends = appointments.Select(a => DateTime.Parse((string)a["AppointmentEndDate"], CultureInfo.CurrentCulture)).ToList();
            Assert.Equal(new[] { "Pike Market Supplies", "Space Needle Cafe", "Lakeside Books", "Bellevue Motors", "Redmond Labs" }, appointments.Select(a => (string)a["Name"]));
            Assert.Equal(new[] { 7, 7, 7, 10, 10 }, starts.Select(s => s.Day));
            Assert.All(starts, s => Assert.True(s.TimeOfDay >= new TimeSpan(9, 0, 0), s + " is before the start time"));
            Assert.All(ends, e => Assert.True(e.TimeOfDay <= new TimeSpan(14, 0, 0), e + " is after the end time"));
            Assert.Equal(Account(4).ToString(), (string)appointments[3]["EntityId"]);

            // A period given as a bare number is a number of days.
            var bare = Scenarios.Run("drasavan-api/schedule-five.json", scenario => scenario["entryArgs"]["parameterColl"]["Period"] = "2");
            Assert.Null(bare.Error);
            Assert.Equal(result.Outputs["ProcessAutoSchedule"], bare.Outputs["ProcessAutoSchedule"]);

            // A break given as a whole hour starts on that hour.
            var hour = Scenarios.Run("drasavan-api/schedule-five.json", scenario => scenario["entryArgs"]["parameterColl"]["Break"] = "11");
            Assert.Null(hour.Error);
            Assert.Equal(result.Outputs["ProcessAutoSchedule"], hour.Outputs["ProcessAutoSchedule"]);
        }

        [Fact]
        public void Requests_RefuseTheMistakesTheirCodeChecksFor()
        {
            var search = Scenarios.Run("drasavan-api/search-unknown-location.json");
            Assert.False((bool)search.Outputs["PerformValidation"]);
            Assert.Equal("Unable to geocode the current location. Please enter correct address in the Current Location.", search.Outputs["responseMessage"]);

            var directions = Scenarios.Run("drasavan-api/directions-too-many.json");
            Assert.Equal("", directions.Outputs["GetDirectionInstruction"]);
            Assert.Equal("Maximum 25 waypoints are supported for the route.", directions.Outputs["responseMessage"]);

            var schedule = Scenarios.Run("drasavan-api/schedule-missing-inputs.json");
            Assert.False((bool)schedule.Outputs["PerformASValidation"]);
            Assert.Equal("Please enter start location,Please enter period", schedule.Outputs["responseMessage"]);
            Assert.False(schedule.Outputs.ContainsKey("ProcessAutoSchedule"));
        }

        private static object Call(string name, params object[] arguments)
        {
            return typeof(APIhandler).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new APIhandler(), arguments);
        }

        [Fact]
        public void FilterRecords_KeepsTheChosenCategoriesAndTheGridFilters()
        {
            Func<string, string, int?, Entity> account = (name, city, staff) =>
            {
                var record = new Entity("account", Guid.NewGuid()) { ["name"] = name, ["address1_city"] = city };
                if (staff != null)
                    record["numberofemployees"] = staff.Value;
                return record;
            };
            var records = new List<Entity> { account("Pike Market Supplies", "Seattle", 40), account("Space Needle Cafe", "Seattle", 120), account("Bellevue Motors", "Bellevue", 80), account("Lakeside Books", "Seattle", null) };
            var parameters = new Dictionary<string, object>
            {
                ["entity"] = "account",
                ["categoryList"] = "[{'entityName':'account','attributeName':'address1_city','values':'Seattle'},{'entityName':'account','attributeName':'numberofemployees','values':'>=50'}]"
            };

            var byCategory = (List<Entity>)Call("FilterRecords", parameters, records);
            Assert.Equal(new[] { "Space Needle Cafe", "Lakeside Books" }, byCategory.Select(e => (string)e["name"]));

            parameters.Remove("categoryList");
            parameters["gridFilterDetails"] = "{'logic':'and','filters':[{'field':'name','operator':'contains','value':'e'},{'field':'address1_city','operator':'neq','value':'Bellevue'}]}";
            var byGrid = (List<Entity>)Call("FilterRecords", parameters, records);
            Assert.Equal(new[] { "Pike Market Supplies", "Space Needle Cafe", "Lakeside Books" }, byGrid.Select(e => (string)e["name"]));

            // A comparison on a currency column that only one record holds.
            records[1]["revenue"] = new Money(5000m);
            parameters["gridFilterDetails"] = "{'logic':'and','filters':[{'field':'revenue','operator':'gt','value':'1000'}]}";
            Assert.Equal(new[] { "Space Needle Cafe" }, ((List<Entity>)Call("FilterRecords", parameters, records)).Select(e => (string)e["name"]));
        }

        [Fact]
        public void ScheduleRules_SkipTheDaysOffAndRoundTimesUpToFiveMinutes()
        {
            Assert.Equal(new List<string> { "0", "6" }, Call("GetNonWorkingDays", "Monday,Tuesday,Wednesday,Thursday,Friday"));
            Assert.Equal(new List<string> { "0", "5", "6" }, Call("GetNonWorkingDays", "mo,tue,wed,th"));
            var weekend = new List<string> { "0", "6" };
            Assert.Equal(new DateTime(2025, 3, 10), Call("extendSchedulingDate", new DateTime(2025, 3, 8), true, weekend, 1, 2d));
            Assert.Equal(new DateTime(2025, 3, 6), Call("extendSchedulingDate", new DateTime(2025, 3, 6), true, weekend, 0, 2d));
            Assert.Equal("9.20", Call("CalculateHours", 9d, 17d));
            Assert.Equal("10.20", Call("CalculateHours", 9.5, 28d));
            Assert.Equal("10.0", Call("CalculateHours", 9.3, 28d));
            Assert.Equal("9.05", Call("CalculateHours", 9d, 3d));
            Assert.Equal(15d, Call("calculateNextFivevalue", 12d));
        }

        [Fact]
        public void Quota_RefusesAtTheDailyLimitAndCountsEveryAllowedRequest()
        {
            var usage = new Guid("6d000000-0000-0000-0000-000000000001");
            var handler = new EncryptDecryptHandler();
            Func<int, int?, (bool, Organization)> ask = (used, auditedToday) =>
            {
                var organization = Organization.Load(Path.Combine(Scenarios.Root, "stubs", "Crm", "scenarios", "drasavan-api", "seed.json"));
                organization.Service.Update(new Entity("lorleza_drasavanusage", usage) { ["lorleza_apilimit"] = 2, ["lorleza_currentapilimitencrypted"] = handler.Encrypt(used.ToString()) });
                if (auditedToday != null)
                    organization.Service.Create(new Entity("lorleza_drasavanaudit") { ["lorleza_type"] = new OptionSetValue(4), ["lorleza_date"] = DateTime.Now, ["lorleza_count"] = auditedToday.Value, ["lorleza_drasavanusage"] = new EntityReference("lorleza_drasavanusage", usage), ["statecode"] = new OptionSetValue(0) });
                var plugin = new APIhandler();
                typeof(APIhandler).GetField("_crmHandler", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(plugin, new CRMHandler());
                bool allowed = (bool)typeof(APIhandler).GetMethod("IsAllowAPIRequest", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, new object[] { new Dictionary<string, string>(), organization.Service });
                return (allowed, organization);
            };
            Func<Organization, string> used = organization => handler.Decrypt((string)organization.Context.GetEntityById("lorleza_drasavanusage", usage)["lorleza_currentapilimitencrypted"]);
            Func<Organization, int> audited = organization => organization.Context.CreateQuery("lorleza_drasavanaudit").Single().GetAttributeValue<int>("lorleza_count");

            var atLimit = ask(2, 2);
            Assert.False(atLimit.Item1);
            Assert.Equal("2", used(atLimit.Item2));
            Assert.Equal(2, audited(atLimit.Item2));

            var belowLimit = ask(1, 1);
            Assert.True(belowLimit.Item1);
            Assert.Equal("2", used(belowLimit.Item2));
            Assert.Equal(2, audited(belowLimit.Item2));

            var newDay = ask(2, null);
            Assert.True(newDay.Item1);
            Assert.Equal("1", used(newDay.Item2));
            Assert.Equal(1, audited(newDay.Item2));
        }
    }
}
