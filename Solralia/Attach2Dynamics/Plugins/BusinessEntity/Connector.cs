/*
 * Holds one connector's settings as a data contract. No attribute sets a Name, so each property is
 * serialized under its own snake_case name, and renaming a property changes its serialized key.
 */
namespace Solralia.Attach2Dynamics.Plugins.BusinessEntity
{
    using System.Runtime.Serialization;

    [DataContractAttribute]
    public class Connector
    {
        [DataMemberAttribute]
        public string name { get; set; }

        [DataMemberAttribute]
        public string connector_id { get; set; }
        
        [DataMemberAttribute]
        public string id { get; set; }

        [DataMemberAttribute]
        public string token { get; set; }

        [DataMemberAttribute]
        public string secret { get; set; }

        [DataMemberAttribute]
        public string sharepoint_site_id { get; set; }

        [DataMemberAttribute]
        public string sharepoint_site_name { get; set; }

        [DataMemberAttribute]
        public string sharepoint_site_logical_name { get; set; }

        [DataMemberAttribute]
        public string absolute_url { get; set; }

        /// <summary>
        /// Holds a ConnectorType member, for example SharePoint, whose explicit value is 966620000.
        /// </summary>
        [DataMemberAttribute]
        public ConnectorType connector_type_value { get; set; }

        [DataMemberAttribute]
        public AuthType auth_type_value { get; set; }
    }
}
