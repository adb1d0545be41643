/*
 * Describes one storage connector: identifiers, site names, URLs, blocked extensions, a size
 * limit, a sub-site, and credential and token strings. The class and every property carry
 * DataContract attributes, so DataContract serializers write all of them under their exact
 * property names. auth_type_value is typed as AuthType, while connector_type_value is a plain int
 * that must be cast before it can be compared with ConnectorType.
 */
using System.Runtime.Serialization;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    [DataContract]
    public class Connector
    {
        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string connector_id { get; set; }

        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string token { get; set; }

        [DataMember]
        public string secret { get; set; }

        [DataMember]
        public string sharepoint_site_id { get; set; }

        [DataMember]
        public string sharepoint_site_name { get; set; }

        [DataMember]
        public string sharepoint_site_logical_name { get; set; }

        [DataMember]
        public string blocked_extensions { get; set; }

        [DataMember]
        public string absolute_url { get; set; }

        [DataMember]
        public int connector_type_value { get; set; }

        [DataMember]
        public AuthType auth_type_value { get; set; }

        /// <summary>
        /// max_size is an int, so it is 0 when never set.
        /// </summary>
        [DataMember]
        public int max_size { get; set; }

        [DataMember]
        public string sub_site { get; set; }

        [DataMember]
        public string access_token { get; set; }

        [DataMember]
        public string refresh_token { get; set; }

        [DataMember]
        public string connection_detail_id { get; set; }
    }
}
