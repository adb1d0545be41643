/*
 * Creates an email activity in the CRM for one record, attaches an exported document to it, and
 * can also send it. Settings are read from the first entity of the template collection: the file
 * name pattern, the sender JSON, the default file format and the auto-send flag. Subject and
 * description come from the separate template entity. The record is fetched once and reused for
 * the attachment name, the dynamic sender lookup and the To/Cc/Bcc party builders. The email is
 * created before attachments are added because they need its id, and sending comes last.
 */
namespace Solralia.Click2Export.ExportWord
{
    #region Namespace Declaration
    using System;
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Workflow;
    using System.IO;
    using System.Linq;
    using Microsoft.Xrm.Sdk.Query;
    using System.Xml.Serialization;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel;
    using Microsoft.Crm.Sdk.Messages;
    using Newtonsoft.Json;
    #endregion Namespace References

    public partial class ExportWord2PDF : CodeActivity
    {
        #region Create E-mail
        /// <summary>
        /// To create a e-mail record in crm with the attachment.
        /// </summary>
        /// <param name="tracing">The tracing.</param>
        /// <param name="service">The service.</param>
        /// <param name="click2ExportTemplateColl">The click2 export template coll.</param>
        /// <param name="base64Doc">The base64Doc.</param>
        /// <param name="annotation">The annotation.</param>
        /// <param name="recordId">The record identifier.</param>
        /// <param name="entityName">Name of the entity.</param>
        /// <param name="template">The template.</param>
        /// <param name="context">The context.</param>
        public void CreateEmail(ITracingService tracing, IOrganizationService service, EntityCollection click2ExportTemplateColl, string base64Doc, Entity annotation, Guid recordId, string entityName, Entity template, IWorkflowContext context)
        {
            string entityN = "CreateEmail";
            String sendendfrom = string.Empty;
            Guid SendendfromGUID = Guid.Empty;

            EntityCollection retrievedEntity = new EntityCollection();
            try
            {
                // Every template setting is read from Entities[0] only, so an empty collection
                // throws here. A missing or null file name becomes an empty string.
                string fileName = (click2ExportTemplateColl.Entities[0].Contains("lorleza_exportfilename") && click2ExportTemplateColl.Entities[0]["lorleza_exportfilename"] != null) ? Convert.ToString(click2ExportTemplateColl.Entities[0]["lorleza_exportfilename"]) : string.Empty;
                string sfrom = (click2ExportTemplateColl.Entities[0].Contains("lorleza_from") && click2ExportTemplateColl.Entities[0]["lorleza_from"] != null) ? Convert.ToString(click2ExportTemplateColl.Entities[0]["lorleza_from"]) : string.Empty;
                retrievedEntity = RetrieveSelectedRecord(tracing, service, recordId, entityName);
                // The option set's formatted label, not its integer value, is kept and later
                // passed to addattachments as the format.
                string active = (click2ExportTemplateColl.Entities[0].Contains("lorleza_defaultfileformat") && click2ExportTemplateColl.Entities[0].FormattedValues["lorleza_defaultfileformat"] != null) ? Convert.ToString(click2ExportTemplateColl.Entities[0].FormattedValues["lorleza_defaultfileformat"]) : string.Empty;

                string attachName = FormatFileName(tracing, service, fileName, retrievedEntity);

                Entity email = new Entity("email");
                if (template.Contains("subject"))
                {
                    tracing.Trace("Inside template of create email1: ");
                    email["subject"] = template["subject"];
                }
                if (template.Contains("description"))
                {
                    tracing.Trace("Inside template of create email2: ");
                    email["description"] = template["description"];
                }
                tracing.Trace("Inside template of create email3: ");
                // The fallback applies only when the template has neither field. If just one is
                // present, the other stays unset on the email.
                if (template.Contains("subject") == false && template.Contains("description") == false)
                {
                    email["subject"] = attachName;
                    email["description"] = "";
                    tracing.Trace("Inside template of create email3: " + email["description"] + email["subject"]);
                }
                tracing.Trace("Inside template of create email4: ");
                if (sfrom != string.Empty)
                {
                    // The sender setting is parsed as JSON, and only its first element is used;
                    // its entityname becomes the logical name of the from party.
                    dynamic from = JsonConvert.DeserializeObject(sfrom);
                    sendendfrom = from.First["entityname"].Value;
                    if (from.First["entitytype"].Value == "dynamic")
                    {
                        String detectFromValue = from.First["text"].Value;
                        // For a dynamic sender, the text value is lowercased and read from the
                        // retrieved record as a lookup. For example, a text of "OwnerId" reads the
                        // "ownerid" attribute. If that attribute is missing or null, the id stays
                        // Guid.Empty.
                        SendendfromGUID = (retrievedEntity.Entities[0].Contains(detectFromValue.ToLower()) && retrievedEntity.Entities[0][detectFromValue.ToLower()] != null) ? ((EntityReference)retrievedEntity.Entities[0][detectFromValue.ToLower()]).Id : Guid.Empty;
                    }
                    else
                    {
                        // A static sender uses the stored entityguid string, and a malformed value
                        // makes the Guid constructor throw.
                        SendendfromGUID = new Guid(from.First["entityguid"].Value);
                    }

                }
                else
                {
                    // With no sender configured, the email is sent from the user who started the
                    // workflow.
                    sendendfrom = "systemuser";
                    SendendfromGUID = context.InitiatingUserId; 
                }
                tracing.Trace("Inside template of create email5: ");
                // The three party builders get the same record, context and template collection,
                // so they can resolve recipients the same way as the sender.
                EntityCollection ToActivityParty = this.ToActivityParty(tracing, service, recordId, context, click2ExportTemplateColl, retrievedEntity, entityName);
                EntityCollection CcActivityParty = this.CcActivityParty(tracing, service, recordId, context, click2ExportTemplateColl, retrievedEntity, entityName);
                EntityCollection BccActivityParty = this.BccActivityParty(tracing, service, recordId, context, click2ExportTemplateColl, retrievedEntity, entityName);
                Entity fromparty = new Microsoft.Xrm.Sdk.Entity("activityparty");
                fromparty["partyid"] = new EntityReference(sendendfrom, SendendfromGUID);
                // The from field takes an array holding a single activityparty.
                email["from"] = new Entity[]{fromparty};
                email["to"] = ToActivityParty;
                email["cc"] = CcActivityParty;
                email["bcc"] = BccActivityParty;
                email["regardingobjectid"] = new EntityReference(entityName, recordId);

                // The email must exist before attachments are added, since addattachments links
                // them by this id.
                Guid emailId = service.Create(email);
                addattachments(emailId, service, email.GetAttributeValue<string>("subject"), attachName, base64Doc, active);

                // The auto-send flag is cast directly, so a missing attribute throws at the
                // indexer and a null value throws at the cast.
                bool check_sendemail =(bool) click2ExportTemplateColl.Entities[0]["lorleza_autosend"];
                if(check_sendemail){
                    SendEmailRequest sendEmailreq = new SendEmailRequest();
                    sendEmailreq.EmailId = emailId;
                    sendEmailreq.TrackingToken = "";
                    // IssueSend true asks the server to actually deliver the email rather than
                    // only mark it as sent, and an empty tracking token is passed.
                    sendEmailreq.IssueSend = true;
                    SendEmailResponse sendEmailresp = (SendEmailResponse)service.Execute(sendEmailreq);
                }

            }
            catch (FaultException<OrganizationServiceFault>)
            {
                // Both handlers rethrow with a bare throw, so the original exception and its stack
                // trace reach the workflow host unchanged.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Create E-mail
    }
}
