// Part of the CRM stand-in: column aliases in FetchXML. CRM returns a column given an alias
// (<attribute name='x' alias='y' />) under the alias, as an AliasedValue, also outside aggregate queries;
// FakeXrmEasy keeps it under its own name, so the answer is renamed here.
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Stubs.Crm
{
    public static class ColumnAliases
    {
        public static OrganizationResponse Apply(OrganizationRequest request, OrganizationResponse response)
        {
            var fetch = (request as RetrieveMultipleRequest)?.Query as FetchExpression;
            if (fetch == null || !(response is RetrieveMultipleResponse retrieved))
                return response;
            var root = XDocument.Parse(fetch.Query).Root;
            if ((string)root.Attribute("aggregate") == "true")
                return response;
            foreach (var column in root.Descendants("attribute").Where(a => a.Attribute("alias") != null))
            {
                var table = column.Parent;
                string name = (string)column.Attribute("name"), alias = (string)column.Attribute("alias");
                string key = table.Name == "entity" ? name : ((string)table.Attribute("alias") ?? (string)table.Attribute("name")) + "." + name;
                foreach (var record in retrieved.EntityCollection.Entities.Where(r => r.Contains(key)))
                {
                    object value = record[key];
                    record.Attributes.Remove(key);
                    record[alias] = value is AliasedValue aliased ? aliased : new AliasedValue((string)table.Attribute("name"), name, value);
                }
            }
            return response;
        }
    }
}
