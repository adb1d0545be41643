using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xrm.Sdk;
using Solralia.Click2Export.ExportWord;
using Solralia.Stubs.Crm;
using Xunit;

namespace Solralia.Tests
{
    /// <summary>ExportWord2PDF.</summary>
    public class Click2ExportTests
    {
        private static readonly Guid Account = new Guid("a0000000-0000-0000-0000-000000000001");
        private static readonly Guid Contact = new Guid("c0000000-0000-0000-0000-000000000001");
        private static readonly Guid Mia = new Guid("50000000-0000-0000-0000-000000000001");
        private static readonly Guid Ann = new Guid("50000000-0000-0000-0000-000000000002");
        private static readonly Guid Tom = new Guid("50000000-0000-0000-0000-000000000003");
        private static readonly Guid Lea = new Guid("50000000-0000-0000-0000-000000000004");

        private static Guid[] Parties(Entity email, string name)
        {
            return ((EntityCollection)email[name]).Entities.Select(p => ((EntityReference)p["partyid"]).Id).ToArray();
        }

        private static Guid From(Entity email)
        {
            return ((EntityReference)((Entity[])email["from"])[0]["partyid"]).Id;
        }

        [Fact]
        public void ExportWord2PDF_Word_MailsTheRecordsDocumentToTheTemplatesPartiesAndSendsIt()
        {
            var result = Scenarios.Run("click2export/word-account.json");

            Assert.Null(result.Error);
            var email = result.Records("email").Single();
            Assert.Equal("Your account AC-1001", email["subject"]);
            Assert.Equal("Dear Dana Reyes, please find the letter for Contoso Ltd attached.", email["description"]);
            Assert.Equal(Mia, From(email));
            Assert.Equal(new[] { Account, Ann }, Parties(email, "to"));
            Assert.Equal(new[] { Lea, Tom }, Parties(email, "cc"));
            Assert.Equal(new[] { Contact }, Parties(email, "bcc"));
            Assert.Equal(3, email.GetAttributeValue<OptionSetValue>("statuscode").Value);

            var attachment = result.Records("activitymimeattachment").Single();
            Assert.Equal(email.Id, ((EntityReference)attachment["objectid"]).Id);
            Assert.Equal("Letter Contoso Ltd AC-1001.docx", attachment["filename"]);
            Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", attachment["mimetype"]);
            using (var docx = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)attachment["body"]))))
                Assert.Contains("name: Contoso Ltd", new StreamReader(docx.GetEntry("word/document.xml").Open()).ReadToEnd());
        }

        [Fact]
        public void ExportWord2PDF_Pdf_MailsThePdfToTheCustomerAndTheOwningTeamWithoutSending()
        {
            var result = Scenarios.Run("click2export/pdf-case.json");

            Assert.Null(result.Error);
            Assert.Empty(result.Records("annotation"));
            var email = result.Records("email").Single();
            Assert.Equal("Case CAS-0042: Printer jam", email["subject"]);
            Assert.Equal(Ann, From(email));
            Assert.Equal(new[] { Account }, Parties(email, "to"));
            Assert.Equal(new[] { Lea, Tom }, Parties(email, "cc"));
            Assert.Equal(new[] { Ann }, Parties(email, "bcc"));
            Assert.Equal(0, email.GetAttributeValue<OptionSetValue>("statecode").Value);

            var attachment = result.Records("activitymimeattachment").Single();
            Assert.Equal("CAS-0042 Contoso Ltd.pdf", attachment["filename"]);
            Assert.Equal("application/pdf", attachment["mimetype"]);
            string pdf = Encoding.Latin1.GetString(Convert.FromBase64String((string)attachment["body"]));
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains("(ticketnumber: CAS-0042)", pdf);
        }

        [Fact]
        public void ExportWord2PDF_EmptyListsUnsetLookupsAndNoSubject_StillMailTheDocument()
        {
            var result = Scenarios.Run("click2export/empty-parties.json");

            Assert.Null(result.Error);
            var email = result.Records("email").Single();
            Assert.False(email.Contains("subject"));
            Assert.Equal(Ann, From(email));
            Assert.Empty(Parties(email, "to"));
            Assert.Equal(new[] { Contact, Tom }, Parties(email, "cc"));
            var attachment = result.Records("activitymimeattachment").Single();
            Assert.Equal("Sheet Dana Reyes.docx", attachment["filename"]);
        }

        [Fact]
        public void PartyBuilders_ToCcAndBcc_ResolveEveryKindOfPartyAlike()
        {
            var organization = Organization.Load(Path.Combine(Scenarios.Root, "stubs", "Crm", "scenarios", "click2export", "seed.json"));
            var tracing = new TracingService();
            var context = new WorkflowContext { InitiatingUserId = Mia };
            var activity = new ExportWord2PDF();
            var record = activity.RetrieveSelectedRecord(tracing, organization.Service, Account, "account");
            string parties = "[{\"entitytype\":\"dynamic\",\"entityname\":\"account\",\"value\":\"accountid\"},"
                + "{\"entitytype\":\"systemuser\",\"value\":\"Ann Berg\",\"key\":\"" + Ann + "\"},"
                + "{\"entitytype\":\"team\",\"value\":\"Support\",\"key\":\"7e000000-0000-0000-0000-000000000001\"},"
                + "{\"entitytype\":\"dynamic\",\"entityname\":\"account\",\"value\":\"primarycontactid\"},"
                + "{\"entitytype\":\"systemuser\",\"value\":\"me\",\"key\":\"\"}]";
            var template = new Entity("lorleza_click2exporttemplate") { ["lorleza_to"] = parties, ["lorleza_cc"] = parties, ["lorleza_bcc"] = parties };

            foreach (string builder in new[] { "ToActivityParty", "CcActivityParty", "BccActivityParty" })
            {
                var method = typeof(ExportWord2PDF).GetMethod(builder, BindingFlags.Instance | BindingFlags.NonPublic);
                var built = (EntityCollection)method.Invoke(activity, new object[] { tracing, organization.Service, Account, context, new EntityCollection { Entities = { template } }, record, "account" });
                Assert.Equal(new[] { "account", "systemuser", "systemuser", "systemuser", "contact", "systemuser" }, built.Entities.Select(p => ((EntityReference)p["partyid"]).LogicalName));
                Assert.Equal(new[] { Account, Ann, Lea, Tom, Contact, Mia }, built.Entities.Select(p => ((EntityReference)p["partyid"]).Id));
            }

            // A team-owned record: the owner field gives each member once, another lookup its own party.
            record.Entities[0]["owningteam"] = new EntityReference("team", new Guid("7e000000-0000-0000-0000-000000000001"));
            string owned = "[{\"entitytype\":\"dynamic\",\"entityname\":\"account\",\"value\":\"ownerid\"},"
                + "{\"entitytype\":\"dynamic\",\"entityname\":\"account\",\"value\":\"primarycontactid\"}]";
            var ownedTemplate = new Entity("lorleza_click2exporttemplate") { ["lorleza_to"] = owned, ["lorleza_cc"] = owned, ["lorleza_bcc"] = owned };
            foreach (string builder in new[] { "ToActivityParty", "CcActivityParty", "BccActivityParty" })
            {
                var method = typeof(ExportWord2PDF).GetMethod(builder, BindingFlags.Instance | BindingFlags.NonPublic);
                var built = (EntityCollection)method.Invoke(activity, new object[] { tracing, organization.Service, Account, context, new EntityCollection { Entities = { ownedTemplate } }, record, "account" });
                Assert.Equal(new[] { Lea, Tom, Contact }, built.Entities.Select(p => ((EntityReference)p["partyid"]).Id));
            }
        }
    }
}
