using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solralia.Stubs.Crm;
using Solralia.Stubs.SharePoint;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>ReadBatchingProcess with PerformBatchingAction, each branch on the batching 017's plug-ins leave.</summary>
    [Collection("SharePoint")]
    public class SharePointSyncWorkflowTests
    {
        private const int Read = 1073741924, Write = 1073741925;
        private const int Completed = 966620003, Paused = 966620001;
        private static readonly Guid OrgRead = new Guid("96000000-0000-0000-0000-000000000011"), SalesRead = new Guid("96000000-0000-0000-0000-000000000012"),
            SalesWrite = new Guid("96000000-0000-0000-0000-000000000014");
        private readonly SharePointFixture sharePoint;

        public SharePointSyncWorkflowTests(SharePointFixture sharePoint)
        {
            this.sharePoint = sharePoint;
        }

        private Securable Folder(string url)
        {
            return sharePoint.Server.State.Sites.Single(s => s.Url == "/sites/crm").Folders.Single(f => f.Url == "/sites/crm/" + url);
        }

        private static int[] Levels(Securable folder, int principal)
        {
            return folder.RoleAssignments.Where(a => a.PrincipalId == principal).SelectMany(a => a.RoleDefinitionIds).ToArray();
        }

        private static string[] Members(ScenarioResult result, Guid group)
        {
            return JArray.Parse((string)result.Record("lorleza_sssgroup", group)["lorleza_user"]).Select(u => ((string)u["UserEmail"]).Split('@')[0]).ToArray();
        }

        private static int Status(ScenarioResult result, string syncStatus)
        {
            return result.Record("lorleza_sss_syncstatus", new Guid(syncStatus)).GetAttributeValue<OptionSetValue>("statuscode")?.Value ?? 0;
        }

        /// <summary>
        /// Runs the activity again, as the batching workflow does, while it has more records: each run gets the
        /// records processed and the page cookie the last one handed out.
        /// </summary>
        private static List<ScenarioResult> RunBatching(string name, Action<JsonNode> change = null)
        {
            string path = Path.Combine(Scenarios.Root, "stubs", "Crm", "scenarios", "sharepointsync", name);
            var scenario = JsonNode.Parse(File.ReadAllText(path));
            change?.Invoke(scenario);
            var organization = Organization.Load(Path.Combine(Path.GetDirectoryName(path), (string)scenario["seed"]));
            organization.Seed(new JsonObject { ["records"] = scenario["records"].DeepClone() }, Path.GetDirectoryName(path));
            var runs = new List<ScenarioResult>();
            do
            {
                runs.Add(Scenario.Run(organization, scenario));
                Assert.Null(runs.Last().Error);
                scenario["inputs"]["ProccessRecords"] = (int)runs.Last().Outputs["OutParProccessRecords"];
                scenario["inputs"]["PageCookies"] = (string)runs.Last().Outputs["PageCookies"];
            }
            while ((bool)runs.Last().Outputs["HasMoreRecords"] && runs.Count < 10);
            return runs;
        }

        [Fact]
        public void FromTheStart_TheLicenceIsRefusedAsAnErrorLogAndAUserWithoutASyncRoleIsLeftAlone()
        {
            var result = sharePoint.Run("readbatching-licence.json");

            Assert.Null(result.Error);
            var log = Assert.Single(result.Records("lorleza_errorlog"));
            Assert.Equal("License missing for product [SharePointSecuritySync] and org [solralia]", log["lorleza_error"]);
            Assert.Equal(2, log.GetAttributeValue<OptionSetValue>("lorleza_source").Value);
            Assert.Single(result.Created);

            var withoutRole = sharePoint.Run("readbatching-licence.json", edit: scenario => scenario["userId"] = "50000000-0000-0000-0000-000000000004");
            Assert.Empty(withoutRole.Created);
            Assert.Empty(withoutRole.Updated);
        }

        [Fact]
        public void DocumentLocation_TheFolderGetsItsOwnPermissionsThenThoseOfEachParentBusinessUnitUpToTheRoot()
        {
            var first = sharePoint.Run("readbatching-documentlocation.json");

            Assert.Null(first.Error);
            var folder = Folder("account/Contoso_A0000000000000000000000000000001");
            Assert.True(folder.HasUniqueRoleAssignments);
            // The business unit's groups, the organization's, and the owner; none of what the folder had before.
            Assert.Equal(new[] { 12, 21, 24, 25, 27 }, folder.RoleAssignments.Select(a => a.PrincipalId).OrderBy(p => p));
            Assert.Equal(new[] { Write }, Levels(folder, 27));
            Assert.All(folder.RoleAssignments.Where(a => a.PrincipalId != 27), a => Assert.Equal(new[] { Read }, a.RoleDefinitionIds));
            Assert.True((bool)first.Outputs["HasMoreRecords"]);
            Assert.Equal(2, first.Outputs["OutParProccessRecords"]);
            string next = (string)first.Record("lorleza_sss_batching", new Guid("ba000000-0000-0000-0000-000000000021"))["lorleza_fetchxml"];
            Assert.Contains("value='b0000000-0000-0000-0000-000000000001'", next);

            var root = sharePoint.Run("readbatching-documentlocation-parent.json", keepState: true);

            Assert.Null(root.Error);
            Assert.Equal(new[] { Read }, Levels(folder, 26));
            Assert.Equal(6, folder.RoleAssignments.Count);
            Assert.False((bool)root.Outputs["HasMoreRecords"]);
            Assert.Equal(Completed, Status(root, "5b000000-0000-0000-0000-000000000021"));
        }

        [Fact]
        public void DocumentLocation_WaitsWhileTheEntityConfigurationSyncIsUnfinished()
        {
            string before = null;
            var result = sharePoint.Run("readbatching-documentlocation.json", organization => before = JsonConvert.SerializeObject(sharePoint.Server.State),
                scenario => scenario["records"][0]["lorleza_syncstatus"]["id"] = "55000000-0000-0000-0000-000000000001");

            Assert.Null(result.Error);
            Assert.Equal(Paused, Status(result, "5b000000-0000-0000-0000-000000000021"));
            Assert.Equal(before, JsonConvert.SerializeObject(sharePoint.Server.State));
        }

        [Fact]
        public void EntityConfiguration_PagesThroughTheBusinessUnitsAndGivesEachItsGroups()
        {
            var runs = RunBatching("readbatching-entityconfiguration.json");

            Assert.Equal(2, runs.Count);
            Assert.NotNull(runs[0].Outputs["PageCookies"]);
            var last = runs.Last();
            var groups = last.Records("lorleza_sssgroup").Select(g => (string)g["lorleza_name"]).ToList();
            foreach (string bu in new[] { "1", "2", "3", "4" })
                foreach (string group in new[] { "read_BU_", "write_BU_", "read_PC_BU_", "write_PC_BU_" })
                    Assert.Single(groups, "lorleza_account_" + group + "b0000000-0000-0000-0000-00000000000" + bu);
            Assert.Equal(new[] { "ada" }, Members(last, OrgRead));
            Assert.Equal(new[] { "ana", "ben" }, Members(last, SalesRead));
            Assert.Equal(Completed, Status(last, "5b000000-0000-0000-0000-000000000031"));

            // Three business units, one page exactly: the sync still ends completed.
            var three = RunBatching("readbatching-entityconfiguration.json", s => s["inputs"]["FetchXml"] = ((string)s["inputs"]["FetchXml"])
                .Replace("</filter>", "<condition attribute='businessunitid' operator='ne' value='b0000000-0000-0000-0000-000000000004' /></filter>"));
            Assert.Equal(Completed, Status(Assert.Single(three), "5b000000-0000-0000-0000-000000000031"));
        }

        [Fact]
        public void ModifyRole_PagesThroughTheBusinessUnitsOfEachEntityInTurn()
        {
            var runs = RunBatching("readbatching-modifyrole.json");

            Assert.Equal(new[] { 1, 2, 2, 0 }, runs.Select(r => (int)r.Outputs["OutParProccessRecords"]));
            var groups = runs.Last().Records("lorleza_sssgroup").Select(g => (string)g["lorleza_name"]).ToList();
            foreach (string entity in new[] { "lorleza_project", "account" })
                Assert.Single(groups, "lorleza_" + entity + "_write_PC_BU_b0000000-0000-0000-0000-000000000004");
            Assert.Equal(new[] { true, true, true, false }, runs.Select(r => (bool)r.Outputs["HasMoreRecords"]));
        }

        [Theory]
        [InlineData("readbatching-role-delete.json", new[] { "ada" }, new[] { "ana", "ben" }, new[] { "ana", "ben" })]
        [InlineData("readbatching-role-assign.json", new[] { "ada", "ben", "ana" }, new[] { "ben" }, new[] { "ana", "ben" })]
        [InlineData("readbatching-systemuser.json", new[] { "ada", "ben" }, new[] { "ben" }, new[] { "ben" })]
        [InlineData("readbatching-team.json", new[] { "ada", "ben" }, new[] { "ana", "ben", "cy" }, new[] { "ana", "ben", "cy" })]
        public void RolesOfUsers_MoveTheUserToTheGroupOfTheDeepestDepthAtWhichTheirRolesGrantThePrivilege(string scenario, string[] orgRead, string[] salesRead, string[] salesWrite)
        {
            var result = Scenarios.Run("sharepointsync/" + scenario);

            Assert.Null(result.Error);
            Assert.Equal(orgRead, Members(result, OrgRead));
            Assert.Equal(salesRead, Members(result, SalesRead));
            Assert.Equal(salesWrite, Members(result, SalesWrite));
            Assert.False((bool)result.Outputs["HasMoreRecords"]);
        }

        [Fact]
        public void UpdateUsers_MakesTheAuthenticatedUsersGroupAndASyncStatusPerUserThenAUserJoinsIt()
        {
            var users = sharePoint.Run("readbatching-updateusers.json");

            Assert.Null(users.Error);
            var site = sharePoint.Server.State.Sites.Single(s => s.Url == "/sites/crm");
            var group = site.Groups.Single(g => g.Title == "lorleza_authenticated_user_group");
            Assert.Equal(group.Id.ToString(), users.Record("lorleza_connector", new Guid("c0000000-0000-0000-0000-000000000001"))["lorleza_sharepointusergroupid"]);
            var statuses = users.Created.Where(e => e.LogicalName == "lorleza_sss_syncstatus").ToList();
            Assert.Equal(4, statuses.Count);
            Assert.All(statuses, s => Assert.Equal("updateusersconndetails", s["lorleza_entityname"]));
            Assert.All(statuses, s => Assert.Contains("\"GroupId\":\"" + group.Id + "\"", (string)s["lorleza_actiondetails"]));

            var detail = sharePoint.Run("readbatching-updateusersconndetails.json", keepState: true,
                edit: scenario => scenario["inputs"]["ActionDetails"] = ((string)scenario["inputs"]["ActionDetails"]).Replace("\"GroupId\":\"28\"", "\"GroupId\":\"" + group.Id + "\""));

            Assert.Null(detail.Error);
            int cy = site.Users.Single(u => u.Email == "cy@solralia.test").Id;
            Assert.Equal(new[] { cy }, group.Users);
            var created = Assert.Single(detail.Created, e => e.LogicalName == "lorleza_connectiondetail");
            Assert.Equal(cy.ToString(), created["lorleza_sharepointuserid"]);
            Assert.Equal(new Guid("50000000-0000-0000-0000-000000000004"), ((EntityReference)created["lorleza_user"]).Id);
        }

        [Fact]
        public void UpdateUsers_AFullPageOfUsersAsksForTheNext()
        {
            var result = sharePoint.Run("readbatching-updateusers.json", organization =>
            {
                for (int i = 0; i < 200; i++)
                    organization.Service.Create(new Entity("systemuser") { ["fullname"] = "User " + i, ["domainname"] = "user" + i + "@solralia.test", ["accessmode"] = new OptionSetValue(0),
                        ["isdisabled"] = false, ["azureactivedirectoryobjectid"] = Guid.NewGuid() });
            });

            Assert.Null(result.Error);
            Assert.True((bool)result.Outputs["HasMoreRecords"]);
            Assert.NotNull(result.Outputs["PageCookies"]);
            Assert.Equal(2, result.Outputs["OutParProccessRecords"]);
            Assert.Equal(200, result.Created.Count(e => e.LogicalName == "lorleza_sss_syncstatus"));
            Assert.NotEqual(Completed, Status(result, "5b000000-0000-0000-0000-000000000015"));
        }

        [Theory]
        [InlineData(8, "12", Read, new[] { Read })]
        [InlineData(3, "13", Write, new[] { Write })]
        [InlineData(11, "13", Read, new int[0])]
        public void ShareRecord_GrantsUpdatesOrRevokesTheUsersLevelOnEachRelatedRecordsFolder(int message, string spUser, int permission, int[] levels)
        {
            var result = sharePoint.Run("readbatching-sharerecord.json", organization => organization.Service.Update(new Entity("lorleza_sss_syncstatus", new Guid("5b000000-0000-0000-0000-000000000061"))
                { ["lorleza_message"] = new OptionSetValue(message) }),
                scenario => scenario["inputs"]["ActionDetails"] = ((string)scenario["inputs"]["ActionDetails"]).Replace("\"spUserId\":\"12\"", "\"spUserId\":\"" + spUser + "\"")
                    .Replace("\"permissionId\":\"" + Read + "\"", "\"permissionId\":\"" + permission + "\""));

            Assert.Null(result.Error);
            Assert.Equal(levels, Levels(Folder("lorleza_project/ContosoRollout_F0000000000000000000000000000001"), int.Parse(spUser)));
            Assert.Equal(Completed, Status(result, "5b000000-0000-0000-0000-000000000061"));
        }
    }
}
