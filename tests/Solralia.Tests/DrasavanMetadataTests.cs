using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>EntityHandler, CreateEntityRelationship and DeleteEntityRelatioship.</summary>
    public class DrasavanMetadataTests
    {
        [Fact]
        public void EntityHandler_OnCreate_StoresTheQueryOfTheMappedAddressFields()
        {
            var result = Scenarios.Run("drasavan/entityhandler-create-account.json");

            Assert.Null(result.Error);
            var map = result.Record("lorleza_entitymap", new Guid("e0000000-0000-0000-0000-000000000001"));
            Assert.Equal("account", map["lorleza_entityname"]);
            Assert.Equal("Account", map["lorleza_displayname"]);
            string query = (string)map["lorleza_query"];
            Assert.StartsWith("<fetch", query);
            foreach (var field in new[] { "address1_line1", "address1_city", "address1_latitude", "accountid", "name" })
                Assert.Contains("<attribute name=\"" + field + "\" />", query);
        }

        [Fact]
        public void EntityHandler_OnUpdate_DropsFieldsThatDoNotExistAndLinksTheCustomer()
        {
            var result = Scenarios.Run("drasavan/entityhandler-update-contact.json");

            Assert.Null(result.Error);
            var map = result.Record("lorleza_entitymap", new Guid("e0000000-0000-0000-0000-000000000002"));
            Assert.Equal("Name|fullname", map["lorleza_titleattributes"]);
            Assert.Contains("alias=\"drasavanacc\"", (string)map["lorleza_linkquery"]);
            Assert.Contains("alias=\"drasavancont\"", (string)map["lorleza_linkquery"]);
            Assert.DoesNotContain("<filter", (string)map["lorleza_query"]);
        }

        [Fact]
        public void EntityHandler_Dashboard_GroupsTheUserQueryByCategory()
        {
            var result = Scenarios.Run("drasavan/entityhandler-create-dashboard.json");

            Assert.Null(result.Error);
            var dashboard = result.Records("lorleza_dashboarddetails").Single();
            Assert.Equal("address1_city", dashboard["lorleza_category"]);
            Assert.Contains("<attribute name=\"address1_city\" />", (string)dashboard["lorleza_query"]);
            Assert.Contains("count=\"50\" page=\"1\"", (string)dashboard["lorleza_query"]);
            Assert.False(dashboard.Contains("lorleza_displayname"));
        }

        [Fact]
        public void EntityHandler_RefusesASecondMapOfTheSameEntity()
        {
            var result = Scenarios.Run("drasavan/entityhandler-duplicate.json");

            Assert.IsType<InvalidPluginExecutionException>(result.Error);
            Assert.Equal("Entity Map record for account is already created.", result.Error.Message);
            Assert.Single(result.Records("lorleza_entitymap"));
        }

        [Fact]
        public void CreateEntityRelationship_AddsTheCheckInLookup()
        {
            var result = Scenarios.Run("drasavan/createrelationship-contact.json");

            Assert.Null(result.Error);
            var checkin = result.Organization.GetMetadata("lorleza_checkinentity");
            var relationship = checkin.ManyToOneRelationships.Single(r => r.SchemaName == "lorleza_contact_lorleza_checkinentity");
            Assert.Equal("contact", relationship.ReferencedEntity);
            Assert.Contains(checkin.Attributes, a => a.LogicalName == "lorleza_contactid");
        }

        [Fact]
        public void CreateEntityRelationship_IgnoresAnEmptyNameAndRefusesAnUnknownEntity()
        {
            var empty = Scenarios.Run("drasavan/createrelationship-empty.json");
            Assert.Null(empty.Error);
            Assert.Empty(empty.Organization.MetadataLog);

            var unknown = Scenarios.Run("drasavan/createrelationship-unknown.json");
            Assert.IsType<System.Activities.InvalidWorkflowException>(unknown.Error);
            Assert.Contains("lorleza_nosuchentity", unknown.Error.Message);
        }

        [Fact]
        public void DeleteEntityRelatioship_DeletesTheCheckInRelationshipOfTheDeletedMap()
        {
            var result = Scenarios.Run("drasavan/deleterelationship-account.json");

            Assert.Null(result.Error);
            Assert.DoesNotContain(result.Organization.GetMetadata("lorleza_checkinentity").ManyToOneRelationships, r => r.SchemaName == "lorleza_account_lorleza_checkinentity");
            Assert.Single(result.Deleted);
        }

        [Fact]
        public void DeleteEntityRelatioship_LeavesTheMetadataWhenNoRelationshipMatches()
        {
            var result = Scenarios.Run("drasavan/deleterelationship-missing.json");

            Assert.Null(result.Error);
            Assert.Empty(result.Organization.MetadataLog);
            Assert.Contains(result.Organization.GetMetadata("lorleza_checkinentity").ManyToOneRelationships, r => r.SchemaName == "lorleza_account_lorleza_checkinentity");
        }
    }
}
