using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>The SharePoint Security Sync plug-ins that touch only CRM.</summary>
    public class SharePointSyncTests
    {
        private const string Folder = "sharepointsync/";

        [Fact]
        public void FromTheStart_AnAdministratorGetsTheLicenceRefusalAsAnErrorLog()
        {
            var result = Scenarios.Run(Folder + "addsteps-licence.json");

            var log = Assert.Single(result.Records("lorleza_errorlog"));
            Assert.Equal("License missing for product [SharePointSecuritySync] and org [solralia]", log["lorleza_error"]);
            Assert.Empty(result.Records("sdkmessageprocessingstep"));
        }

        [Fact]
        public void FromTheStart_AUserWithoutASyncRoleIsLeftAlone()
        {
            var result = Scenarios.Run(Folder + "addsteps-licence.json", scenario => scenario["userId"] = "50000000-0000-0000-0000-000000000004");

            Assert.Null(result.Error);
            Assert.Empty(result.Records("lorleza_errorlog"));
            Assert.Single(result.Created);
        }

        [Fact]
        public void AddSteps_CreateRegistersThePreAndPostUpdateStepsOfTheEntity()
        {
            var result = Scenarios.Run(Folder + "addsteps-create.json");

            Assert.Null(result.Error);
            var steps = result.Records("sdkmessageprocessingstep");
            Assert.Equal(new[] { 20, 40 }, steps.Select(s => s.GetAttributeValue<OptionSetValue>("stage").Value).OrderBy(s => s));
            Assert.All(steps, s => Assert.Equal(new Guid("df000000-0000-0000-0000-000000000002"), s.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id));
            Assert.All(steps, s => Assert.Equal(new Guid("e1000000-0000-0000-0000-000000000001"), s.GetAttributeValue<EntityReference>("plugintypeid").Id));
        }

        [Fact]
        public void AddSteps_DeleteUnregistersOnlyTheStepsOfThatEntity()
        {
            var result = Scenarios.Run(Folder + "addsteps-delete.json");

            Assert.Null(result.Error);
            var step = Assert.Single(result.Records("sdkmessageprocessingstep"));
            Assert.Contains("Update of account", (string)step["name"]);

            // Another configuration of the same entity keeps its steps.
            var kept = Scenarios.Run(Folder + "addsteps-delete.json", scenario => scenario["records"][0]["lorleza_entityname"] = "account");
            Assert.Equal(3, kept.Records("sdkmessageprocessingstep").Length);
        }

        [Fact]
        public void AddSteps_AnOrganizationOwnedEntityGetsNoStep()
        {
            var result = Scenarios.Run(Folder + "addsteps-mistakes.json");

            Assert.Null(result.Error);
            Assert.Empty(result.Records("sdkmessageprocessingstep"));
        }

        [Fact]
        public void EntityConfiguration_StoresThePrivilegeIdsAndCreatesTheSyncStatus()
        {
            var result = Scenarios.Run(Folder + "syncstatus-entityconfiguration-contact.json");

            Assert.Null(result.Error);
            var configuration = result.Record("lorleza_entityconfiguration", new Guid("ec000000-0000-0000-0000-000000000002"));
            Assert.Equal(Stubs.Crm.Organization.PrivilegeId("prvReadcontact").ToString(), configuration["lorleza_prvreadid"]);
            Assert.Equal(Stubs.Crm.Organization.PrivilegeId("prvWritecontact").ToString(), configuration["lorleza_prvwriteid"]);
            var status = Assert.Single(result.Created, e => e.LogicalName == "lorleza_sss_syncstatus");
            Assert.Equal("lorleza_entityconfiguration", status["lorleza_entityname"]);
            Assert.Contains("\"entityName\":\"contact\"", (string)status["lorleza_actiondetails"]);
        }

        [Theory]
        [InlineData("sharepointdocumentlocation", 1, 2)]
        [InlineData("lorleza_entityconfiguration", 1, 2)]
        [InlineData("lorleza_entityconfigurationmodifyrole", 1, 2)]
        [InlineData("role", 1, 2)]
        [InlineData("team", 1, 2)]
        [InlineData("systemuser", 1, 2)]
        [InlineData("sharerecord", 2, 1)]
        [InlineData("updateusers", 1, 4)]
        [InlineData("updateusersconndetails", 1, 1)]
        public void SyncStatus_EachEntityNameCreatesItsBatchingRecords(string entityName, int batchings, int records)
        {
            var result = Scenarios.Run(Folder + "batching-" + entityName + ".json");

            Assert.Null(result.Error);
            var created = result.Records("lorleza_sss_batching");
            Assert.Equal(batchings, created.Length);
            Assert.All(created, b => Assert.Equal(records, b["lorleza_numberofrecordprocessed"]));
            Assert.All(created, b => Assert.Equal(new Guid("5b000000-0000-0000-0000-000000000001"), b.GetAttributeValue<EntityReference>("lorleza_syncstatus").Id));
        }

        [Fact]
        public void Team_AddMembersTeamCarriesTheMembersAndTheRolesOfTheTeam()
        {
            var result = Scenarios.Run(Folder + "team-addmembers.json");

            Assert.Null(result.Error);
            var status = Assert.Single(result.Created, e => e.LogicalName == "lorleza_sss_syncstatus");
            Assert.Equal(9, status.GetAttributeValue<OptionSetValue>("lorleza_message").Value);
            string details = (string)status["lorleza_actiondetails"];
            Assert.Contains("{\"Id\":\"50000000-0000-0000-0000-000000000004\"}", details);
            Assert.Contains("\"PrivilegeName\":\"prvReadaccount\"", details);
        }

        [Fact]
        public void ModifyRole_CreatesTheModifyRoleSyncStatus()
        {
            var result = Scenarios.Run(Folder + "modifyrole-replaceprivileges.json");

            Assert.Null(result.Error);
            var status = Assert.Single(result.Created, e => e.LogicalName == "lorleza_sss_syncstatus");
            Assert.Equal("lorleza_entityconfigurationmodifyrole", status["lorleza_entityname"]);
            Assert.Equal(6, status.GetAttributeValue<OptionSetValue>("lorleza_message").Value);
            Assert.Equal(new Guid("70000000-0000-0000-0000-000000000002"), result.Outputs["roleId"]);
        }

        [Fact]
        public void DeleteRole_ListsOnlyTheUsersOfTheDeletedRole()
        {
            var result = Scenarios.Run(Folder + "deleterole.json");

            Assert.Null(result.Error);
            var status = Assert.Single(result.Created, e => e.LogicalName == "lorleza_sss_syncstatus");
            string details = (string)status["lorleza_actiondetails"];
            Assert.Contains("ana@solralia.test", details);
            Assert.Contains("ben@solralia.test", details);
            Assert.DoesNotContain("ada@solralia.test", details);
            // The role grants nothing on the project: it gets none of the account's users.
            var project = JsonNode.Parse(details)["entityAndRoles"]["EntityRoles"].AsArray().Single(e => (string)e["EntityName"] == "lorleza_project");
            Assert.Null(project["userList"]);
        }

        [Fact]
        public void DocumentLocation_OfAUserOwnedRecordCreatesOneChildSyncStatus()
        {
            var result = Scenarios.Run(Folder + "documentlocation-contoso.json");

            Assert.Null(result.Error);
            var status = Assert.Single(result.Records("lorleza_sss_syncstatus").Where(s => s.Id != new Guid("55000000-0000-0000-0000-000000000001")));
            Assert.Equal(new Guid("55000000-0000-0000-0000-000000000001"), status.GetAttributeValue<EntityReference>("lorleza_syncstatus").Id);
            Assert.Contains("\"regardingId\":\"a0000000-0000-0000-0000-000000000001\"", (string)status["lorleza_actiondetails"]);
        }

        [Fact]
        public void DocumentLocation_OfATeamOwnedRecordAddsOneSyncStatusPerMember()
        {
            var result = Scenarios.Run(Folder + "documentlocation-fabrikam.json");

            Assert.Null(result.Error);
            var statuses = result.Created.Where(e => e.LogicalName == "lorleza_sss_syncstatus").ToList();
            Assert.Equal(3, statuses.Count);
            Assert.Single(statuses, s => ((string)s["lorleza_actiondetails"]).Contains("\"UserId\":\"50000000-0000-0000-0000-000000000002\""));
            Assert.Single(statuses, s => ((string)s["lorleza_actiondetails"]).Contains("\"UserId\":\"50000000-0000-0000-0000-000000000003\""));
        }
    }
}
