using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel.Description;
using System.Windows.Forms;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Solralia.Drasavan.BatchGeocoding;
using Xunit;
using ConfigurationDetails = Solralia.Drasavan.Clustering.ConfigurationDetails;
using Label = System.Windows.Forms.Label;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solralia.Mono.Tests
{
    /// <summary>The batch geocoding tool, as a window under Mono and Xvfb against the CRM and Bing Maps stand-ins.</summary>
    public class BatchGeocodingToolTests
    {
        private const string Seed = "batchgeocoding/seed.json";
        private static readonly Dictionary<string, string> TerritoryManagement = new Dictionary<string, string> { { "Data", "{\"lorleza_advancefeatures\":\"Territory Management\"}" } };

        private static Dictionary<string, string> Settings(string configFile)
        {
            return XDocument.Load(configFile).Descendants("appSettings").Elements("add").ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
        }

        private static Dictionary<string, Entity> ByName(CrmServe crm, string entityName, string nameAttribute)
        {
            return crm.Records(entityName).ToDictionary(r => (string)r[nameAttribute]);
        }

        /// <summary>Runs a connection from the Next button, with the process's settings put back afterwards.</summary>
        private static void Connect(Action<ToolWindow> enter, Action<ToolWindow, Dictionary<string, string>> check)
        {
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string saved = File.ReadAllText(configFile);
            try
            {
                using (new CrmServe(Seed))
                using (var tool = new ToolWindow())
                {
                    enter(tool);
                    tool.Click("btnNext");
                    check(tool, Settings(configFile));
                }
            }
            finally
            {
                File.WriteAllText(configFile, saved);
                ConfigurationManager.RefreshSection("appSettings");
                ToolWindow.AfterExit();
            }
        }

        /// <summary>Signs in and picks views for batch geocoding or territory alignment, up to the results log setting.</summary>
        private static void ChooseViews(ToolWindow tool, bool territoryAlignment, params string[] entityViews)
        {
            tool.SignIn("ada@solralia.test", "Ada-Pass-1");
            tool.Call("DesignChooseOptionPanel", territoryAlignment ? TerritoryManagement : null);
            tool.Get<RadioButton>(territoryAlignment ? "rdoExecuteWF" : "rdoGeocode").Checked = true;
            tool.Click("btnChooseOption");
            for (int i = 0; i < entityViews.Length; i += 2)
                tool.AddView(entityViews[i], entityViews[i + 1]);
            tool.Click("btnEntSelNext");
        }

        private static void Geocode(ToolWindow tool, params string[] entityViews)
        {
            ChooseViews(tool, false, entityViews);
            tool.Click("btnResNext");
            tool.WaitFor(() => tool.Messages.Contains("Geocoding completed"));
        }

        [Fact]
        public void Connect_AsAppUser_SavesTheSettingsAndExitsOnTheLicenceRefusal()
        {
            Connect(tool =>
            {
                tool.Get<CheckBox>("chkAppUser").Checked = true;
                tool.Text("txtServerUrl", CrmServe.Url + "/");
                tool.Text("txtClientId", "b9000000-0000-0000-0000-0000000000c1");
                tool.Text("txtAppKey", "Batch-Secret-1");
            }, (tool, settings) =>
            {
                Assert.Equal(new[] { "License missing for product [Drasavan] and org [" + CrmServe.Url + "]" }, tool.Messages);
                Assert.True(tool.Form.IsDisposed);
                Assert.Equal(CrmServe.Url, settings["SERVERURL"]);
                Assert.Equal("b9000000-0000-0000-0000-0000000000c1", settings["CLIENTID"]);
                Assert.Equal("Batch-Secret-1", settings["APPKEY"]);
                Assert.Equal("appuser", settings["ENDPOINTTYPE"]);
            });
        }

        [Fact]
        public void Connect_WithMistakes_StaysOnTheWindowWithoutALicenceCheck()
        {
            Connect(tool =>
            {
                tool.Text("txtUserName", "ada@solralia.test");
                tool.Text("txtPassword", "Ada-Pass-1");
            }, (tool, settings) =>
            {
                Assert.Equal("Please enter server url", tool.Get<ErrorProvider>("errorProvider").GetError(tool.Get<TextBox>("txtServerUrl")));
                Assert.Equal("OnlineFederation", settings["ENDPOINTTYPE"]);
                tool.Text("txtServerUrl", CrmServe.Url);
                tool.Text("txtPassword", "Wrong-Pass");
                tool.Click("btnNext");
                Assert.StartsWith("btnNext_Click: : Login: GetOrganizationProxy: ", tool.Error);
                Assert.Empty(tool.Messages);
                Assert.False(tool.Form.IsDisposed);
            });
        }

        [Fact]
        public void BatchGeocode_AView_WritesTheCoordinatesShowsTheSummaryMailsTheResultsAndCountsTheUsage()
        {
            using (var crm = new CrmServe(Seed))
            using (new BingServe())
            using (var tool = new ToolWindow())
            {
                ChooseViews(tool, false, "account", "Accounts Not Geocoded");
                tool.Get<CheckBox>("chkEmail").Checked = true;
                tool.Text("txtEmail", "ops@solralia.test");
                tool.Click("btnResNext");
                tool.WaitFor(() => tool.Messages.Contains("Geocoding completed"));

                var accounts = ByName(crm, "account", "name");
                Assert.Equal(47.6205, accounts["Space Needle Events"]["address1_latitude"]);
                Assert.Equal(-122.3493, accounts["Space Needle Events"]["address1_longitude"]);
                Assert.Equal(47.2516, accounts["Tacoma Union Station"]["address1_latitude"]);
                Assert.Equal(0.0, accounts["Nowhere Traders"]["address1_latitude"]);
                Assert.False(accounts["Blank Address Co"].Contains("address1_latitude"));
                Assert.Equal("Succeeded: 5", tool.Get<Label>("lblBingSuccess").Text);
                Assert.Equal("Failed: 1", tool.Get<Label>("lblBingFailed").Text);
                Assert.Equal("Succeeded: 5", tool.Get<Label>("lblSucessRecords").Text);
                var row = tool.Get<DataGridView>("bingMapStatusDataGrid").Rows[0];
                Assert.Equal(new object[] { "Account", "Accounts Not Geocoded", 5, 1 }, row.Cells.Cast<DataGridViewCell>().Select(c => c.Value));

                var usage = Assert.Single(crm.Records("lorleza_drasavanusage"));
                Assert.Equal("9", new Decryption().decryptKey((string)usage["lorleza_currentcount"]));
                Assert.Equal(6, Assert.Single(crm.Records("lorleza_drasavanaudit"))["lorleza_count"]);
                Assert.Equal("Batch geocoding results", Assert.Single(crm.Records("email"))["subject"]);
                var attachment = Assert.Single(crm.Records("activitymimeattachment"));
                string csv = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)attachment["body"]));
                Assert.Contains("\"Space Needle Events\",\"400 Broad St  \",\"Seattle\",\"WA\",\"\",\"98109\",\"United States\",\"47.6205\",\"-122.3493\"", csv);
            }
        }

        [Fact]
        public void BatchGeocode_PastTheQuota_IsRefusedAndGeocodesNothing()
        {
            using (var crm = new CrmServe(Seed))
            using (new BingServe())
            using (var tool = new ToolWindow())
            {
                crm.Service.Update(new Entity("lorleza_drasavanusage", new Guid("d5000000-0000-0000-0000-000000000001")) { ["lorleza_currentcount"] = new Encryption().EncryptKey("24995") });
                ChooseViews(tool, false, "account", "Accounts Not Geocoded");
                tool.Click("btnResNext");

                Assert.Equal("You will exhaust geocoding limit.Please select smaller view or contact your CRM administrator for further extension. Your allowed limit is 25000 and you have used geocode till now is 24995 ", Assert.Single(tool.Messages));
                Assert.DoesNotContain(crm.Records("account"), a => a.Contains("address1_latitude"));
                Assert.Empty(crm.Records("lorleza_drasavanaudit"));
            }
        }

        [Fact]
        public void AlignTerritories_ByPolygonsAndRules_SetsTerritoriesAndOwnersAndReports()
        {
            using (var crm = new CrmServe(Seed))
            using (var tool = new ToolWindow())
            {
                ChooseViews(tool, true, "contact", "Active Contacts");
                tool.Get<CheckBox>("chkEmail").Checked = true;
                tool.Text("txtEmail", "ops@solralia.test");
                tool.Click("btnResNext");
                tool.WaitFor(() => tool.Get<Button>("btnFinish").Text == "Finish");

                var contacts = ByName(crm, "contact", "fullname");
                Func<string, string> territory = name => contacts[name].GetAttributeValue<EntityReference>("lorleza_territoryid")?.Name;
                Func<string, Guid> owner = name => contacts[name].GetAttributeValue<EntityReference>("ownerid").Id;
                // The owner-only rule: its own record only. The polygons: a note's as well as the coordinates field.
                Assert.Equal("Seattle North", territory("Ann Ballard"));
                Assert.Equal(new Guid("5b000000-0000-0000-0000-000000000002"), owner("Ann Ballard"));
                // A record that no rule selects keeps its own owner.
                Assert.All(new[] { "Ben Rainier", "Cara Redmond", "Gus Downtown" }, name => Assert.Equal(new Guid("5b000000-0000-0000-0000-000000000001"), owner(name)));
                Assert.Equal("Seattle South", territory("Ben Rainier"));
                Assert.Equal("Eastside", territory("Cara Redmond"));
                Assert.Null(territory("Dan Portland"));
                // The territory-and-owner rule, within its territory; a territory not overridden stays.
                Assert.Equal("Tacoma", territory("Eve Tacoma"));
                Assert.Equal(new Guid("5b000000-0000-0000-0000-000000000003"), owner("Eve Tacoma"));
                Assert.Equal("Seattle South", territory("Finn Kept"));
                Assert.Equal(new Guid("5b000000-0000-0000-0000-000000000001"), owner("Finn Kept"));

                Assert.Equal("Total Assigned Records : 5", tool.Get<Label>("lblSucessRecords").Text);
                var row = Assert.Single(tool.Get<DataGridView>("crmStatusDataGrid").Rows.Cast<DataGridViewRow>());
                Assert.Equal(new object[] { "Contact", "Active Contacts", 5, 0 }, row.Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                Assert.Equal("Territory alignment results", Assert.Single(crm.Records("email"))["subject"]);
            }
        }

        [Fact]
        public void AlignTerritories_WithMultipleTerritories_AssociatesEveryTerritoryWhosePolygonHoldsTheRecord()
        {
            using (var crm = new CrmServe(Seed))
            using (var tool = new ToolWindow())
            {
                crm.Service.Update(new Entity("lorleza_mapconfigurationdetails", new Guid("6c000000-0000-0000-0000-000000000001")) { ["lorleza_allowmultipleterritory"] = true, ["lorleza_enableterritoryassignmentrule"] = false });
                ChooseViews(tool, true, "contact", null);
                tool.Click("btnResNext");
                tool.WaitFor(() => tool.Get<Button>("btnFinish").Text == "Finish");

                var contacts = crm.Records("contact").ToDictionary(c => c.Id, c => (string)c["fullname"]);
                var territories = crm.Records("territory").ToDictionary(t => t.Id, t => (string)t["name"]);
                var associations = crm.Records("lorleza_contact_territory").Select(a => contacts[(Guid)a["contactid"]] + ": " + territories[(Guid)a["territoryid"]]).OrderBy(a => a);
                Assert.Equal(new[] { "Ann Ballard: Seattle North", "Ben Rainier: Seattle South", "Cara Redmond: Eastside", "Eve Tacoma: Tacoma",
                    "Finn Kept: Seattle South", "Gus Downtown: Downtown", "Gus Downtown: Seattle North" }, associations);
                var row = Assert.Single(tool.Get<DataGridView>("crmStatusDataGrid").Rows.Cast<DataGridViewRow>());
                Assert.Equal(new object[] { "Contact", "All Records", 5, 0 }, row.Cells.Cast<DataGridViewCell>().Select(c => c.Value));
            }
        }

        [Fact]
        public void Export_TheResultsOfTwoViews_GivesOneSheetAView()
        {
            string file = Path.Combine(Path.GetTempPath(), "batchgeocoding-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (new CrmServe(Seed))
            using (new BingServe())
            using (var tool = new ToolWindow())
            {
                Geocode(tool, "account", "Accounts Not Geocoded", "contact", "My Seattle Contacts");
                tool.Call("ExportTheResults", new SaveFileDialog { FileName = file });
            }
            using (var workbook = new XLWorkbook(file))
            {
                Assert.Equal(new[] { "Accounts Not Geocoded_Acc", "My Seattle Contacts_Conta" }, workbook.Worksheets.Select(w => w.Name));
                var accounts = workbook.Worksheet(1).Table(0);
                Assert.Equal(new[] { "Name", "Address", "City", "State", "County", "Postal Code", "Country", "Latitude", "Longitude", "View Name", "Entity Name", "Bing Status", "Bing Description", "CRM Status", "CRM Description" },
                    accounts.Fields.Select(f => f.Name));
                var blank = accounts.DataRange.Rows().Single(r => r.Field("Name").GetString() == "Blank Address Co");
                Assert.Equal("Failed", blank.Field("Bing Status").GetString());
                Assert.Equal("The request has no address and no query.", blank.Field("Bing Description").GetString());
                var seattle = workbook.Worksheet(2).Table(0).DataRange.Rows().Select(r => r.Field("Name").GetString() + " " + r.Field("Latitude").GetString() + " " + r.Field("CRM Status").GetString());
                Assert.Equal(new[] { "Ann Ballard 47.6062 Success", "Ben Rainier 47.6062 Success", "Finn Kept 47.6062 Success", "Gus Downtown 47.6062 Success" }, seattle.OrderBy(r => r));
            }
            File.Delete(file);
        }

        [Fact]
        public void InstallService_WritesTheServiceSettingsThenCallsTheInstaller()
        {
            string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Territory_Distribution_Windows_Service", "Solralia.Drasavan.TerritoryDistribution.exe.config");
            using (new CrmServe(Seed))
            using (var tool = new ToolWindow())
            {
                tool.SignIn("ada@solralia.test", "Ada-Pass-1");
                tool.Call("DesignChooseOptionPanel", (Dictionary<string, string>)null);
                tool.Get<RadioButton>("rdInstallWS").Checked = true;

                // ManagedInstallerClass registers the service with Windows' service manager, which Mono does not have.
                Assert.Equal("The method or operation is not implemented.", Assert.ThrowsAny<Exception>(() => tool.Click("btnInstall")).Message);
                var settings = Settings(configFile);
                Assert.Equal(CrmServe.Url, settings["SERVERURL"]);
                Assert.Equal("ada@solralia.test", settings["USERNAME"]);
                Assert.Equal("Ada-Pass-1", new Decryption().decryptKey(settings["PASSWORD"]));
                Assert.Equal("onlinefederation", settings["ENDPOINTTYPE"]);
                Assert.Equal("1", settings["RUNINTERVAL"]);

                File.WriteAllText(configFile, File.ReadAllText(configFile).Replace("ada@solralia.test", "someone@solralia.test"));
                Assert.Equal("The method or operation is not implemented.", Assert.ThrowsAny<Exception>(() => tool.Click("btnUninstall")).Message);
                Assert.Equal("someone@solralia.test", Settings(configFile)["USERNAME"]);
            }
        }

        [Fact]
        public void GeocodeResults_WrittenToCrm_AreDoublesAndARecordThatFailsIsReported()
        {
            using (var crm = new CrmServe(Seed))
            {
                var handler = new CRMHandler();
                var configuration = new ConfigurationDetails { ServerAddress = CrmServe.Url, EndpointType = AuthenticationProviderType.OnlineFederation, Credentials = new ClientCredentials() };
                configuration.Credentials.UserName.UserName = "ada@solralia.test";
                configuration.Credentials.UserName.Password = "Ada-Pass-1";
                Assert.True(handler.Login(configuration));
                var map = handler.RetrieveEntityMap("account");
                handler.AddEntityInContext(new EntityInfo { EntityName = "account", Id = "acc00000-0000-0000-0000-000000000003", Latitude = "47.614", Longitude = "-122.195" }, map);
                handler.AddEntityInContext(new EntityInfo { EntityName = "account", Id = "acc00000-0000-0000-0000-0000000000ff", Latitude = "47.1", Longitude = "-122.1" }, map);

                var results = handler.UpdateRecords(configuration);

                Assert.Equal(new[] { false, true }, results.Select(r => r.Error != null));
                var bellevue = crm.Service.Retrieve("account", new Guid("acc00000-0000-0000-0000-000000000003"), new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
                Assert.Equal(47.614, bellevue["address1_latitude"]);
                Assert.Equal(-122.195, bellevue["address1_longitude"]);
            }
        }

        [Fact]
        public void Polygons_FromGeographyCoordinates_HoldThePointsInsideThem()
        {
            var handler = new CRMHandler();

            var square = Assert.Single(handler.ProcessGeographies("47.72,-122.42||47.72,-122.28||47.60,-122.28||47.60,-122.42"));
            Assert.True(handler.polygonSearch(square, 47.68, -122.38));
            Assert.False(handler.polygonSearch(square, 47.55, -122.38));
            Assert.False(handler.polygonSearch(square, 47.68, -122.20));

            // Several polygons, each a list of points split by |; a 0 coordinate is left out.
            var two = handler.ProcessGeographies("47.3,-122.5|47.3,-122.38|47.2,-122.38|47.2,-122.5||45.6,-122.8|45.6,-122.6|45.4,-122.6|0,-122.7");
            Assert.Equal(new[] { 4, 3 }, two.Select(p => p.Count));
            Assert.True(handler.polygonSearch(two[0], 47.25, -122.44));
            Assert.True(handler.polygonSearch(two[1], 45.55, -122.65));
            Assert.False(handler.polygonSearch(two[1], 45.45, -122.75));

            // A concave polygon (an L): the notch is outside.
            var l = Assert.Single(handler.ProcessGeographies("48,-123||48,-122||47.5,-122||47.5,-122.5||47,-122.5||47,-123"));
            Assert.True(handler.polygonSearch(l, 47.2, -122.8));
            Assert.False(handler.polygonSearch(l, 47.2, -122.2));
        }
    }
}
