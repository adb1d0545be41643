using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Text;

namespace Solralia.Drasavan.BatchGeocoding
{
    public partial class CRMHandler
    {
        #region SendMail

        /// <summary>
        /// Mails the results of the batch geocoding or territory alignment, as a CSV attached to a CRM email sent
        /// through the organization.
        /// </summary>
        /// <param name="to">The email address the results go to.</param>
        /// <param name="csv">The results, as CSV.</param>
        /// <param name="smtpUser">The signed-in user's name (domain name or primary email) in CRM, who sends the mail.</param>
        /// <param name="isGeocode">True for batch geocoding results, false for territory alignment results.</param>
        public void SendMail(string to, string csv, string smtpUser, bool isGeocode)
        {
            #region Variable_Declaration
            string methodName = "SendMail: ";
            string results = isGeocode ? "Batch geocoding" : "Territory alignment";
            Entity email = null;
            Entity fromParty = null;
            Entity toParty = null;
            Entity attachment = null;
            EntityCollection users = null;
            QueryExpression query = null;
            #endregion

            try
            {
                query = new QueryExpression("systemuser") { ColumnSet = new ColumnSet("fullname") };
                query.Criteria.FilterOperator = LogicalOperator.Or;
                query.Criteria.AddCondition("domainname", ConditionOperator.Equal, smtpUser);
                query.Criteria.AddCondition("internalemailaddress", ConditionOperator.Equal, smtpUser);
                users = _service.RetrieveMultiple(query);

                fromParty = new Entity("activityparty");
                fromParty["partyid"] = users.Entities.Count > 0 ? users.Entities[0].ToEntityReference() : new EntityReference("systemuser", ((WhoAmIResponse)_service.Execute(new WhoAmIRequest())).UserId);
                toParty = new Entity("activityparty");
                toParty["addressused"] = to;

                email = new Entity("email");
                email["from"] = new Entity[] { fromParty };
                email["to"] = new Entity[] { toParty };
                email["subject"] = results + " results";
                email["description"] = "Please find attached the " + results.ToLowerInvariant() + " results.";
                email["directioncode"] = true;
                email.Id = _service.Create(email);

                attachment = new Entity("activitymimeattachment");
                attachment["objectid"] = new EntityReference("email", email.Id);
                attachment["objecttypecode"] = "email";
                attachment["filename"] = (isGeocode ? "BatchGeocodingResults" : "TerritoryAlignmentResults") + ".csv";
                attachment["mimetype"] = "text/csv";
                attachment["body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(csv));
                _service.Create(attachment);

                _service.Execute(new SendEmailRequest { EmailId = email.Id, IssueSend = true, TrackingToken = string.Empty });
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + ex.Message);
            }
        }

        #endregion
    }
}
