using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>The Attach2Dynamics plug-ins (002), through their scenarios.</summary>
    public class Attach2DynamicsPluginTests
    {
        private const string JobRunning = "A bulk migration job for these attachments is in progress. Wait until it has completed, or cancel it.";

        private static int Option(Entity record, string name)
        {
            return record.GetAttributeValue<OptionSetValue>(name).Value;
        }

        [Fact]
        public void RestrictBulkMigrationJobCreation_AcceptsAJobWhenNoneIsActiveOrRunningForItsAttachments()
        {
            var result = Scenarios.Run("attach2dynamics/bmj-create-email.json");

            Assert.Null(result.Error);
            Assert.Equal(2, Option(result.Created.Single(), "lorleza_for"));
        }

        [Theory]
        [InlineData("bmj-create-notes-running")]
        [InlineData("bmj-create-literature-systemjob")]
        public void RestrictBulkMigrationJobCreation_RefusesWhileAJobIsActiveOrItsSystemJobRuns(string scenario)
        {
            var result = Scenarios.Run("attach2dynamics/" + scenario + ".json");

            Assert.Equal(JobRunning, result.Error.Message);
            Assert.Empty(result.Created);
        }

        [Fact]
        public void LanguageLabels_FallBackTo1033WhenTheUsersLanguageHasNoWebResource()
        {
            var result = Scenarios.Run("attach2dynamics/bmj-create-literature-systemjob.json");

            Assert.Contains("LanguageLabel_1036.xml", result.Trace);
            Assert.Contains("LanguageLabel_1033.xml", result.Trace);
            Assert.Equal(JobRunning, result.Error.Message);
        }

        [Fact]
        public void RestrictBulkMigrationJobUpdation_CancelsOnlyTheWaitingSystemJobOfTheCancelledJob()
        {
            var result = Scenarios.Run("attach2dynamics/bmj-update-cancel.json");

            Assert.Null(result.Error);
            var cancelled = result.Record("asyncoperation", new Guid("c0000000-0000-0000-0000-000000000003"));
            Assert.Equal(32, Option(cancelled, "statuscode"));
            Assert.Equal(3, Option(cancelled, "statecode"));
            Assert.Equal(30, Option(result.Record("asyncoperation", new Guid("c0000000-0000-0000-0000-000000000004")), "statuscode"));
            Assert.Equal(10, Option(result.Record("asyncoperation", new Guid("c0000000-0000-0000-0000-000000000005")), "statuscode"));
        }

        [Fact]
        public void RestrictBulkMigrationJobUpdation_RefusesAnyOtherUpdateAndLeavesTheSystemJob()
        {
            var result = Scenarios.Run("attach2dynamics/bmj-update-rename.json");

            Assert.Equal(JobRunning, result.Error.Message);
            Assert.Equal(10, Option(result.Record("asyncoperation", new Guid("c0000000-0000-0000-0000-000000000003")), "statuscode"));
        }

        [Fact]
        public void ValidateDuplicateConnector_LetsAnActiveConnectorBeUpdatedWithoutFindingItself()
        {
            var result = Scenarios.Run("attach2dynamics/connector-update-name.json");

            Assert.Null(result.Error);
            Assert.Equal("Sales team site", result.Record("lorleza_connector", new Guid("d0000000-0000-0000-0000-000000000001"))["lorleza_name"]);
        }

        [Theory]
        [InlineData("connector-create-site-duplicate", "A connector for this SharePoint site already exists.")]
        [InlineData("connector-update-dropbox-duplicate", "A Dropbox connector with this App Id already exists.")]
        [InlineData("connector-activate-storage-duplicate", "A connector for this storage account already exists.")]
        public void ValidateDuplicateConnector_RefusesASecondActiveConnectorForTheSameStore(string scenario, string message)
        {
            var result = Scenarios.Run("attach2dynamics/" + scenario + ".json");

            Assert.Equal(message, result.Error.Message);
            Assert.Empty(result.Created);
            Assert.Empty(result.Updated);
        }

        [Fact]
        public void ValidateDuplicateEntityConfiguration_LetsAConfigurationBeUpdatedBesideInactiveOnesForTheSameEntity()
        {
            var result = Scenarios.Run("attach2dynamics/entityconfig-update-folder.json");

            Assert.Null(result.Error);
            Assert.Equal("Customers/{name}", result.Record("lorleza_entityconfiguration", new Guid("e0000000-0000-0000-0000-000000000001"))["lorleza_folderpathschema"]);
        }

        [Theory]
        [InlineData("entityconfig-create-unauthenticated", "The selected connector is not authenticated. Authenticate it first.")]
        [InlineData("entityconfig-create-duplicate", "An entity configuration for this entity and connector already exists.")]
        [InlineData("entityconfig-create-folder-duplicate", "An entity configuration for this entity with the same folder path schema already exists.")]
        public void ValidateDuplicateEntityConfiguration_RefusesAnUnauthenticatedConnectorOrADuplicate(string scenario, string message)
        {
            var result = Scenarios.Run("attach2dynamics/" + scenario + ".json");

            Assert.Equal(message, result.Error.Message);
            Assert.Empty(result.Created);
        }

        [Fact]
        public void SetEntityPrimaryName_StoresThePrimaryNameAttributeOfTheConfiguredEntity()
        {
            var result = Scenarios.Run("attach2dynamics/primaryname-create-contact.json");

            Assert.Null(result.Error);
            Assert.Equal("fullname", result.Record("lorleza_entityconfiguration", new Guid("e0000000-0000-0000-0000-000000000013"))["lorleza_primaryname"]);
        }

        [Fact]
        public void SetEntityPrimaryName_RefusesOnlyWhenEveryLicensedProductFails()
        {
            var result = Scenarios.Run("attach2dynamics/primaryname-unlicensed.json");

            Assert.Contains("[Attach2Dynamics] : License missing for product [Attach2Dynamics]", result.Trace);
            Assert.Equal("License missing for product [SharePointSecuritySync] and org [solralia]", result.Error.Message);
            Assert.Empty(result.Created);
        }
    }
}
