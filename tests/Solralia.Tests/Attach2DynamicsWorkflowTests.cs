using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Solralia.Stubs.Crm;
using Solralia.Stubs.SharePoint;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>
    /// The Attach2Dynamics workflows (004) from their start, MoveAttachments against the SharePoint stand-in
    /// (which also answers Dropbox's upload and Azure Blob storage).
    /// </summary>
    [Collection("SharePoint")]
    public class Attach2DynamicsWorkflowTests
    {
        private static readonly Guid Contoso = new Guid("ac000000-0000-0000-0000-000000000001");
        private const string ContosoFolder = "Contoso Ltd_AC000000000000000000000000000001";
        private const int Success = 1, Ignored = 966620002;
        private readonly SharePointFixture sharePoint;

        public Attach2DynamicsWorkflowTests(SharePointFixture sharePoint)
        {
            this.sharePoint = sharePoint;
        }

        private ScenarioResult Run(string name)
        {
            return sharePoint.Run(name, part: "attach2dynamics");
        }

        private static string Text(StoredFile file)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(file.Content));
        }

        private static Entity JobStatus(ScenarioResult result, string fileName)
        {
            return result.Records("lorleza_bulkmigrationjobstatus").Single(s => (string)s["lorleza_filename"] == fileName);
        }

        [Fact]
        public void NoteToSharePointWithCredentials_MovesTheFileIntoANewRecordFolderAndKeepsTheNote()
        {
            var result = Run("move-note-credential.json");

            Assert.Null(result.Error);
            var file = sharePoint.Server.State.Files.Single();
            Assert.Equal("/sites/a2d/account/" + ContosoFolder + "/Quarterly report.txt", file.Path);
            Assert.Equal("Quarterly report Q3: revenue up 12%.\n", Text(file));
            var location = result.Created.Single(e => e.LogicalName == "sharepointdocumentlocation");
            Assert.Equal(ContosoFolder, location["relativeurl"]);
            Assert.Equal(new EntityReference("account", Contoso), location["regardingobjectid"]);
            Assert.Equal(new Guid("d1000000-0000-0000-0000-000000000001"), ((EntityReference)location["parentsiteorlocation"]).Id);
            var note = result.Record("annotation", new Guid("ae000000-0000-0000-0000-000000000001"));
            Assert.Equal("UXVhcnRlcmx5IHJlcG9ydCBRMzogcmV2ZW51ZSB1cCAxMiUuCg==", note["documentbody"]);
            Assert.Contains("/sites/a2d/account/" + ContosoFolder + "/Quarterly report.txt?web=1", (string)note["notetext"]);
            var status = JobStatus(result, "Quarterly report.txt");
            Assert.Equal(("Success", Success), ((string)status["lorleza_reason"], ((OptionSetValue)status["statuscode"]).Value));
        }

        [Fact]
        public void NoteToSharePointWithAppTokens_FollowsTheAccountHierarchyAndClearsTheNote()
        {
            var result = Run("move-note-app-hierarchy.json");

            Assert.Null(result.Error);
            string contactFolder = "/sites/a2dapps/account/" + ContosoFolder + "/contact/Ada Lovelace_CC000000000000000000000000000001";
            Assert.Equal("Contract v2 signed by Ada.\n", Text(sharePoint.Server.State.Files.Single(f => f.Path == contactFolder + "/Contract v2.txt")));
            var locations = result.Created.Where(e => e.LogicalName == "sharepointdocumentlocation").ToDictionary(e => e.Id);
            var record = locations.Values.Single(l => l.GetAttributeValue<EntityReference>("regardingobjectid")?.LogicalName == "contact");
            var entity = locations[((EntityReference)record["parentsiteorlocation"]).Id];
            var account = locations[((EntityReference)entity["parentsiteorlocation"]).Id];
            Assert.Equal(("contact", ContosoFolder, Contoso), ((string)entity["relativeurl"], (string)account["relativeurl"], ((EntityReference)account["regardingobjectid"]).Id));
            var note = result.Record("annotation", new Guid("ae000000-0000-0000-0000-000000000002"));
            Assert.Equal(("", ""), ((string)note["documentbody"], (string)note["filename"]));

            // Ada's newer connection to another connector is not the one this connector's upload uses.
            var other = sharePoint.Run("move-note-app-hierarchy.json", organization => organization.Service.Create(new Entity("lorleza_connectiondetail")
            {
                ["lorleza_user"] = new EntityReference("systemuser", new Guid("50000000-0000-0000-0000-000000000001")),
                ["lorleza_connector"] = new EntityReference("lorleza_connector", new Guid("d0000000-0000-0000-0000-000000000011")),
                ["lorleza_accesstoken"] = new Encryption().EncryptKey("another-connectors-token"),
                ["lorleza_refreshtoken"] = new Encryption().EncryptKey("another-connectors-refresh"),
                ["statecode"] = new OptionSetValue(0)
            }), part: "attach2dynamics");
            Assert.Equal("Success", JobStatus(other, "Contract v2.txt")["lorleza_reason"]);
        }

        [Fact]
        public void AnExpiredAppToken_IsRefreshedAndTheFileStillMoves()
        {
            int tokens = 0;
            var result = sharePoint.Run("move-app-refresh.json", organization => tokens = sharePoint.Server.State.Tokens.Count, part: "attach2dynamics");

            Assert.Null(result.Error);
            Assert.Equal(tokens + 1, sharePoint.Server.State.Tokens.Count);
            Assert.Single(sharePoint.Server.State.Files, f => f.Path.EndsWith("/Contract v2.txt"));
            Assert.Equal("Success", JobStatus(result, "Contract v2.txt")["lorleza_reason"]);
        }

        [Fact]
        public void EmailAttachments_GoToTheRecordsEmailsFolderAndAreDeleted_TheBlockedOneIsIgnored()
        {
            var result = Run("move-email-credential.json");

            Assert.Null(result.Error);
            var file = sharePoint.Server.State.Files.Single();
            Assert.Equal("/sites/a2d/account/Fabrikam - Co_AC000000000000000000000000000002/Emails/Minutes.txt", file.Path);
            Assert.Equal("Minutes of the Fabrikam meeting.\n", Text(file));
            Assert.Equal(2, result.Deleted.Count(e => e.LogicalName == "activitymimeattachment"));
            var note = result.Created.Single(e => e.LogicalName == "annotation");
            Assert.Equal(new EntityReference("email", new Guid("ea000000-0000-0000-0000-000000000001")), note["objectid"]);
            Assert.Contains("/Emails/Minutes.txt?web=1", (string)note["notetext"]);
            var blocked = JobStatus(result, "tool.exe");
            Assert.Equal(Ignored, ((OptionSetValue)blocked["statuscode"]).Value);
            Assert.Equal("This file is ignored because file is blocked in configured blocked extension.", blocked["lorleza_reason"]);
        }

        [Fact]
        public void AnEmailRegardingNothing_GoesToTheEmailAttachmentsLibraryItCreates()
        {
            var result = Run("move-email-app-library.json");

            Assert.Null(result.Error);
            Assert.Contains(sharePoint.Server.State.Sites.Single(s => s.Url == "/sites/a2dapps").Lists, l => l.Url == "/sites/a2dapps/Email Attachments");
            Assert.Equal("/sites/a2dapps/Email Attachments/Agenda.txt", sharePoint.Server.State.Files.Single().Path);
            Assert.Equal("Agenda.txt", result.Created.Single(e => e.LogicalName == "annotation")["filename"]);
        }

        [Fact]
        public void SalesLiteratureToDropbox_UploadsTheFileClearsTheItemAndLinksTheLiterature()
        {
            var result = Run("move-literature-dropbox.json");

            Assert.Null(result.Error);
            var file = sharePoint.Server.State.Dropbox.Single();
            Assert.Equal("/Attach2Dynamics/Solralia widget_51000000000000000000000000000001/Datasheet.txt", file.Path);
            Assert.Equal("Datasheet of the Solralia widget.\n", Text(file));
            var item = result.Record("salesliteratureitem", new Guid("52000000-0000-0000-0000-000000000001"));
            Assert.Equal(("", 0), ((string)item["documentbody"], (int)item["filesize"]));
            Assert.Contains("https://www.dropbox.com/home" + file.Path, (string)result.Record("salesliterature", new Guid("51000000-0000-0000-0000-000000000001"))["lorleza_cloudstoragelink"]);
        }

        [Fact]
        public void NoteToAzureBlob_CreatesTheContainerAndPutsTheSignedBlob()
        {
            var result = Run("move-note-blob.json");

            Assert.Null(result.Error);
            var account = sharePoint.Server.State.StorageAccounts.Single();
            Assert.Equal(new[] { "attachments" }, account.Containers);
            var blob = account.Blobs.Single();
            Assert.Equal("attachments/" + ContosoFolder + "/Quarterly report.txt", blob.Path);
            Assert.Equal("Quarterly report Q3: revenue up 12%.\n", Text(blob));
            Assert.Contains("/attachments/" + ContosoFolder + "/Quarterly report.txt?web=1", (string)result.Record("annotation", new Guid("ae000000-0000-0000-0000-000000000001"))["notetext"]);
        }

        [Theory]
        [InlineData("move-note-oversize.json", "Board pack.zip", "This file is ignored because the file size is greater than configured file size.")]
        [InlineData("move-note-blocked-nojob.json", "setup.exe", "This file is ignored because file is blocked in configured blocked extension.")]
        public void AFileTheConnectorRefuses_IsNotMovedAndTheReasonIsRecorded(string scenario, string fileName, string reason)
        {
            var result = Run(scenario);

            Assert.Null(result.Error);
            Assert.Empty(sharePoint.Server.State.Files);
            var logged = result.Created.Single(e => e.LogicalName == "lorleza_bulkmigrationjobstatus" || e.LogicalName == "lorleza_errorlog");
            Assert.Equal(fileName, logged["lorleza_filename"]);
            Assert.Equal(reason, logged.LogicalName == "lorleza_errorlog" ? logged["lorleza_error"] : logged["lorleza_reason"]);
            Assert.DoesNotContain(result.Updated, pair => pair.Item2.LogicalName == "annotation");
        }

        [Fact]
        public void FromTheStart_AnUnlicensedOrganizationIsRefused_TheJobCancelledAndNothingMoved()
        {
            var result = Run("move-licence.json");

            Assert.Equal("License missing for product [SharePointSecuritySync] and org [solralia]", result.Records("lorleza_errorlog").Single()["lorleza_error"]);
            var job = result.Record("lorleza_bulkmigrationjob", new Guid("bb000000-0000-0000-0000-000000000001"));
            Assert.Equal((1, 2), (((OptionSetValue)job["statecode"]).Value, ((OptionSetValue)job["statuscode"]).Value));
            Assert.Empty(sharePoint.Server.State.Files);
            Assert.Empty(result.Records("lorleza_bulkmigrationjobstatus"));
        }

        [Fact]
        public void ReadBulkMigrationJob_PagesThroughTheNotes_StartingTheMoveForEachAndLocatingTheirRecordsOnce()
        {
            var first = Scenarios.Run("attach2dynamics/readjob-notes-page1.json");

            Assert.Null(first.Error);
            Assert.Equal((true, 2), ((bool)first.Outputs["HasMoreRecords"], (int)first.Outputs["noOfRecordsProcessed"]));
            string cookie = (string)first.Outputs["PageCookies"];
            Assert.StartsWith("<cookie page=\"1\">", cookie);
            var jobs = first.Created.Where(e => e.LogicalName == "asyncoperation").ToList();
            Assert.Equal(new[] { "ae000000-0000-0000-0000-000000000001", "ae000000-0000-0000-0000-000000000002" }, jobs.Select(j => ((EntityReference)j["regardingobjectid"]).Id.ToString()).OrderBy(i => i));
            Assert.All(jobs, j => Assert.Equal(new Guid("a1edf13c-3839-480f-95c9-0e4b1f9066cd"), ((EntityReference)j["workflowactivationid"]).Id));
            Assert.Equal(new[] { "Ada Lovelace_CC000000000000000000000000000001", ContosoFolder, "contact" },
                first.Created.Where(e => e.LogicalName == "sharepointdocumentlocation").Select(l => (string)l["relativeurl"]).OrderBy(u => u, StringComparer.Ordinal));

            var second = Scenarios.Run("attach2dynamics/readjob-notes-page2.json", scenario => scenario["inputs"]["PageCookies"] = cookie);

            Assert.Equal((false, 4), ((bool)second.Outputs["HasMoreRecords"], (int)second.Outputs["noOfRecordsProcessed"]));
            Assert.Equal(new[] { "ae000000-0000-0000-0000-000000000003", "ae000000-0000-0000-0000-000000000004" },
                second.Created.Where(e => e.LogicalName == "asyncoperation").Select(j => ((EntityReference)j["regardingobjectid"]).Id.ToString()).OrderBy(i => i));
            Assert.DoesNotContain(second.Created, e => e.LogicalName == "sharepointdocumentlocation");
        }

        [Theory]
        [InlineData("readjob-emails.json", "email", "3d60af44-9787-47ba-899b-22cd56897c07", "ea000000-0000-0000-0000-000000000001", "ea000000-0000-0000-0000-000000000002")]
        [InlineData("readjob-literature.json", "salesliteratureitem", "09cd5661-c92e-4f20-a53d-ee66b0b6efbd", "52000000-0000-0000-0000-000000000001")]
        public void ReadBulkMigrationJob_StartsTheMoveWorkflowOfItsKindForEachRecord(string scenario, string entity, string workflow, params string[] records)
        {
            var result = Scenarios.Run("attach2dynamics/" + scenario);

            Assert.Null(result.Error);
            var jobs = result.Created.Where(e => e.LogicalName == "asyncoperation").ToList();
            Assert.Equal(records.Select(r => new EntityReference(entity, new Guid(r))), jobs.Select(j => (EntityReference)j["regardingobjectid"]).OrderBy(r => r.Id));
            Assert.All(jobs, j => Assert.Equal(new Guid(workflow), ((EntityReference)j["workflowactivationid"]).Id));
            Assert.Equal((false, records.Length), ((bool)result.Outputs["HasMoreRecords"], (int)result.Outputs["noOfRecordsProcessed"]));
        }

        [Fact]
        public void RetrieveBulkMigrationJob_GivesTheLastChangedJobForTheRecordsKind()
        {
            var result = Scenarios.Run("attach2dynamics/retrievejob-email.json");

            Assert.Null(result.Error);
            Assert.Equal(new EntityReference("lorleza_bulkmigrationjob", new Guid("bb000000-0000-0000-0000-000000000022")), result.Outputs["BMJId"]);
        }

        [Fact]
        public void GetTimeZoneBias_IsTheInitiatingUsersOffsetInMinutes()
        {
            var result = Scenarios.Run("attach2dynamics/timezone-india.json");

            Assert.Null(result.Error);
            Assert.Equal(-330m, result.Outputs["TimeZoneBias"]);
        }
    }
}
