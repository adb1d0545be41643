// Part of the CRM stand-in: what CRM's queries do that FakeXrmEasy's do not.
// - FetchXML's eq-userlanguage compares with the calling user's language: 1033 for every user here (the language of
//   the stand-in's labels). It is turned into eq before the query runs.
// - Every record a query returns carries its primary key among its attributes, asked for or not.
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Stubs.Crm
{
    public static class Queries
    {
        public static OrganizationRequest Translated(OrganizationRequest request)
        {
            var fetch = (request as RetrieveMultipleRequest)?.Query as FetchExpression;
            if (fetch != null && fetch.Query.Contains("eq-userlanguage"))
                ((RetrieveMultipleRequest)request).Query = new FetchExpression(Regex.Replace(fetch.Query, "operator=(['\"])eq-userlanguage\\1", "operator=$1eq$1 value=${1}1033$1"));
            return request;
        }

        public static OrganizationResponse WithPrimaryKeys(Organization organization, OrganizationResponse response)
        {
            foreach (var record in response.Results.Values.OfType<EntityCollection>().SelectMany(c => c.Entities).Where(r => r.Id != System.Guid.Empty))
            {
                string primaryKey = organization.GetMetadata(record.LogicalName)?.PrimaryIdAttribute;
                if (primaryKey != null && !record.Contains(primaryKey))
                    record[primaryKey] = record.Id;
            }
            return response;
        }
    }
}
