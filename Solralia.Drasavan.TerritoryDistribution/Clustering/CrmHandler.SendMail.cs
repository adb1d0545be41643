using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace Solralia.Drasavan.Clustering
{
    public partial class CRMHandler
    {
        #region SendMail

        /// <summary>
        /// This method is used to mail the user the territories whose distribution has run, as a CRM email sent
        /// through the organization.
        /// </summary>
        /// <param name="userName">The user's name (domain name or primary email) in CRM.</param>
        /// <param name="territoryNames">The territories, comma separated.</param>
        public void SendMail(string userName, string territoryNames)
        {
            #region Variable_Declaration
            Entity email = null;
            Entity fromParty = null;
            Entity toParty = null;
            EntityCollection users = null;
            QueryExpression query = null;
            #endregion

            #region Try

            try
            {
                query = new QueryExpression("systemuser") { ColumnSet = new ColumnSet("fullname") };
                query.Criteria.FilterOperator = LogicalOperator.Or;
                query.Criteria.AddCondition("domainname", ConditionOperator.Equal, userName);
                query.Criteria.AddCondition("internalemailaddress", ConditionOperator.Equal, userName);
                users = _service.RetrieveMultiple(query);

                if (users.Entities.Count > 0)
                {
                    fromParty = new Entity("activityparty");
                    fromParty["partyid"] = new EntityReference("systemuser", ((WhoAmIResponse)_service.Execute(new WhoAmIRequest())).UserId);
                    toParty = new Entity("activityparty");
                    toParty["partyid"] = users.Entities[0].ToEntityReference();

                    email = new Entity("email");
                    email["from"] = new Entity[] { fromParty };
                    email["to"] = new Entity[] { toParty };
                    email["subject"] = "Territory distribution completed";
                    email["description"] = "Dear " + users.Entities[0].GetAttributeValue<string>("fullname") + ",<br/><br/>The territory distribution has completed for: " + territoryNames + ".";
                    email["directioncode"] = true;
                    email.Id = _service.Create(email);

                    _service.Execute(new SendEmailRequest { EmailId = email.Id, IssueSend = true, TrackingToken = string.Empty });
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            #endregion
        }

        #endregion
    }
}
