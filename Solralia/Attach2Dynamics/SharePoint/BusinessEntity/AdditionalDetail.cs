/*
 * Groups the values one document operation needs into a single object: record and parent location
 * ids and relative URLs, names, current and relative paths, file name, list, search word, status,
 * code, tenant and user ids, plus the Connector and EntityConfiguration in effect. Every member is
 * a plain settable property with no logic, so unset strings stay null.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Security;
using System.ServiceModel;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class AdditionalDetail
    {
        public string relative_url { get; set; }

        public string document_location_id { get; set; }

        public string parent_document_location_relative_url { get; set; }

        public string parent_document_location_id { get; set; }

        public string name { get; set; }

        public string current_path { get; set; }

        public string entity_validate_document_library { get; set; }

        public string relative_path { get; set; }

        public string file_name { get; set; }

        public string list { get; set; }
        public string search_word { get; set; }

        public string status { get; set; }

        public Connector Connector { get; set; }

        public EntityConfiguration EntityConfiguration { get; set; }

        public string code { get; set; }

        public string tenant_id { get; set; }

        public string user_id { get; set; }
    }
}
