using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Solralia.Stubs.SharePoint;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>The SharePoint Security Sync plug-ins that call SharePoint, against the SharePoint stand-in.</summary>
    [Collection("SharePoint")]
    public class SharePointSyncPluginTests
    {
        private const int Read = 1073741924, Write = 1073741925;
        private static readonly Guid AppConnector = new Guid("c0000000-0000-0000-0000-000000000002");
        private readonly SharePointFixture sharePoint;

        public SharePointSyncPluginTests(SharePointFixture sharePoint)
        {
            this.sharePoint = sharePoint;
        }

        private Site Site(string url)
        {
            return sharePoint.Server.State.Sites.Single(s => s.Url == url);
        }

        private int UserId(string site, string email)
        {
            return Site(site).Users.Single(u => u.Email == email).Id;
        }

        [Theory]
        [InlineData("levels-licence.json")]
        [InlineData("share-licence.json")]
        [InlineData("members-licence.json")]
        [InlineData("group-licence.json")]
        [InlineData("user-licence.json")]
        public void FromTheStart_TheLicenceIsRefusedAndLoggedBeforeSharePointIsTouched(string scenario)
        {
            string before = null;
            var result = sharePoint.Run(scenario, organization => before = JsonConvert.SerializeObject(sharePoint.Server.State));

            Assert.Equal("License missing for product [SharePointSecuritySync] and org [solralia]", result.Records("lorleza_errorlog").Single()["lorleza_error"]);
            Assert.Equal(before, JsonConvert.SerializeObject(sharePoint.Server.State));
        }

        [Fact]
        public void AppConnector_CreatesThePermissionLevelsRecordsThemAndWritesTheDirectAccessIdsBack()
        {
            var result = sharePoint.Run("levels-app.json");

            Assert.Null(result.Error);
            var levels = Site("/sites/apps").RoleDefinitions.Where(r => r.Name.StartsWith("lorleza_")).ToDictionary(r => r.Name, r => r.Id.ToString());
            Assert.Equal(new[] { "lorleza_read", "lorleza_write" }, levels.Keys.OrderBy(k => k));
            Assert.Equal(levels.OrderBy(l => l.Key), result.Records("lorleza_ssspermission").Where(p => ((EntityReference)p["lorleza_connector"]).Id == AppConnector)
                .ToDictionary(p => (string)p["lorleza_name"], p => (string)p["lorleza_permissionid"]).OrderBy(l => l.Key));
            Assert.Equal("updateusers", result.Created.Single(e => e.LogicalName == "lorleza_sss_syncstatus")["lorleza_entityname"]);
            var connector = result.Record("lorleza_connector", AppConnector);
            Assert.Equal("20", connector["lorleza_groupid"]);
            Assert.Equal(UserId("/sites/apps", "ana@solralia.test").ToString(), connector["lorleza_userid"]);
        }

        [Fact]
        public void CredentialConnectorOnASubsite_RecordsTheLevelsItInheritsInsteadOfCreatingThem()
        {
            int levels = Site("/sites/crm").RoleDefinitions.Count;
            var result = sharePoint.Run("levels-credential.json");

            Assert.Null(result.Error);
            Assert.Equal(levels, Site("/sites/crm").RoleDefinitions.Count);
            Assert.Equal(new[] { Read.ToString(), Write.ToString() }, result.Created.Where(e => e.LogicalName == "lorleza_ssspermission").Select(p => (string)p["lorleza_permissionid"]).OrderBy(i => i));
        }

        [Theory]
        [InlineData("share-grant.json", "Contoso_A0000000000000000000000000000001", 12, 8, new[] { Read })]
        [InlineData("share-grant-team.json", "Fabrikam_A0000000000000000000000000000002", 12, 8, new[] { Write })]
        [InlineData("share-modify.json", "Fabrikam_A0000000000000000000000000000002", 13, 3, new[] { Read })]
        [InlineData("share-revoke.json", "Contoso_A0000000000000000000000000000001", 13, 11, new int[0])]
        public void Sharing_SetsThePrincipalsLevelsOnTheRecordsFolderAndQueuesTheCascade(string scenario, string folder, int principal, int message, int[] levels)
        {
            var result = sharePoint.Run(scenario);

            Assert.Null(result.Error);
            var assignments = Site("/sites/crm").Folders.Single(f => f.Url == "/sites/crm/account/" + folder).RoleAssignments;
            Assert.Equal(levels, assignments.Where(a => a.PrincipalId == principal).SelectMany(a => a.RoleDefinitionIds));
            var statuses = result.Created.Where(s => s.LogicalName == "lorleza_sss_syncstatus" && ((string)s["lorleza_actiondetails"]).Contains("\"spUserId\":\"" + principal + "\"") && ((string)s["lorleza_actiondetails"]).Contains("\"entityName\":\"account\""));
            Assert.Equal(message, statuses.Single().GetAttributeValue<OptionSetValue>("lorleza_message").Value);
        }

        [Fact]
        public void TheGroupsMembersEndEqualToTheUserList()
        {
            var result = sharePoint.Run("members.json");

            Assert.Null(result.Error);
            Assert.Equal(new[] { 12, UserId("/sites/crm", "cy@solralia.test") }, Site("/sites/crm").Groups.Single(g => g.Id == 21).Users.OrderBy(u => u));
            // A credential connector that no one authenticated: the empty field is not read.
            Assert.Null(sharePoint.Run("members.json", organization => organization.Service.Update(new Entity("lorleza_connector", new Guid("c0000000-0000-0000-0000-000000000001"))
                { ["lorleza_authenticatedby"] = null })).Error);
        }

        [Theory]
        [InlineData("group-create.json", "/sites/crm", "Sales_write", "1073741925")]
        [InlineData("group-existing.json", "/sites/apps", "Apps_read", "")]
        public void CreatesOrReusesTheGroupAndWritesItsIdBack(string scenario, string site, string title, string permission)
        {
            var result = sharePoint.Run(scenario);

            Assert.Null(result.Error);
            var group = result.Records("lorleza_sssgroup").Single(g => g.Id == new Guid("96000000-0000-0000-0000-000000000009"));
            Assert.Equal(Site(site).Groups.Single(g => g.Title == title).Id.ToString(), group["lorleza_groupid"]);
            Assert.Equal(permission, group["lorleza_permissionid"]);
        }

        [Fact]
        public void TheNewUserJoinsEachConnectorsAuthenticatedGroupAndGetsAConnectionDetailForIt()
        {
            var result = sharePoint.Run("user.json");

            Assert.Null(result.Error);
            var details = result.Created.Where(e => e.LogicalName == "lorleza_connectiondetail").ToList();
            Assert.Equal(3, details.Count);
            foreach (var detail in details)
            {
                var connector = result.Record("lorleza_connector", ((EntityReference)detail["lorleza_connector"]).Id);
                string site = new Uri((string)result.Record("sharepointsite", ((EntityReference)connector["lorleza_sharepointsite"]).Id)["absoluteurl"]).AbsolutePath;
                var siteCollection = sharePoint.Server.State.Sites.Single(s => site.StartsWith(s.Url));
                var group = siteCollection.Groups.Single(g => g.Title == "lorleza_authenticated_user_group");
                int dee = siteCollection.Users.Single(u => u.Email == "dee@solralia.test").Id;
                Assert.Equal(group.Id.ToString(), connector["lorleza_sharepointusergroupid"]);
                Assert.Equal(new[] { dee }, group.Users);
                Assert.Equal(dee.ToString(), detail["lorleza_sharepointuserid"]);
            }
        }

        [Theory]
        [InlineData("leveldelete-root-kept.json", false)]
        [InlineData("leveldelete-subsite.json", false)]
        [InlineData("leveldelete-root-deletes.json", true)]
        public void ThePermissionLevelGoesOnlyWhenNoConnectorOnTheSiteOrItsParentOrSubsitesStillUsesIt(string scenario, bool deleted)
        {
            var result = sharePoint.Run(scenario);

            Assert.Null(result.Error);
            Assert.Empty(result.Records("lorleza_errorlog"));
            Assert.Equal(!deleted, Site("/sites/crm").RoleDefinitions.Any(r => r.Id == Read));
        }

        [Theory]
        [InlineData("groupdelete-subsite.json", "/sites/crm", false)]
        [InlineData("groupdelete-root-deletes.json", "/sites/crm", true)]
        [InlineData("groupdelete-app.json", "/sites/apps", true)]
        public void TheGroupGoesOnlyWhenNoConnectorOnTheSiteOrItsParentOrSubsitesStillUsesIt(string scenario, string site, bool deleted)
        {
            var result = sharePoint.Run(scenario);

            Assert.Null(result.Error);
            Assert.Empty(result.Records("lorleza_errorlog"));
            Assert.Equal(!deleted, Site(site).Groups.Any(g => g.Id == 21));
        }

        [Fact]
        public void App_AnExpiredTokenIsRefreshedAndTheNewPairIsSaved()
        {
            var result = sharePoint.Run("members-app.json", organization => sharePoint.Server.State.Tokens.ForEach(t => t.Expired = true));

            Assert.Null(result.Error);
            Assert.Equal(new[] { UserId("/sites/apps", "ana@solralia.test") }, Site("/sites/apps").Groups.Single(g => g.Id == 21).Users);
            var issued = sharePoint.Server.State.Tokens.Last();
            var detail = result.Record("lorleza_connectiondetail", new Guid("cd000000-0000-0000-0000-000000000001"));
            Assert.Equal(issued.AccessToken, new Decryption().decryptKey((string)detail["lorleza_accesstoken"]));
            Assert.Equal(issued.RefreshToken, new Decryption().decryptKey((string)detail["lorleza_refreshtoken"]));
        }

        [Fact]
        public void Credential_AWrongPasswordIsRefusedAtSignInAndNothingIsCreated()
        {
            var result = sharePoint.Run("group-create.json", organization => organization.Service.Update(new Entity("lorleza_connector", new Guid("c0000000-0000-0000-0000-000000000001"))
                { ["lorleza_passwordsecret"] = new Encryption().EncryptKey("not-the-password") }));

            Assert.Contains("Authentication Failure", result.Error.Message);
            Assert.DoesNotContain(Site("/sites/crm").Groups, g => g.Title == "Sales_write");
        }
    }
}
