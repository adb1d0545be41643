/*
 * Connector settings travel as a data contract whose serialized member names are the property
 * names as written, such as connector_id and sharepoint_site_id. The enums alongside it give every
 * member an explicit integer, so the numbers stay fixed even if members are reordered.
 */
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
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
        public string absolute_url { get; set; }
        [DataMember]
        public ConnectorType connector_type_value { get; set; }
        [DataMember]
        public AuthType auth_type_value { get; set; }
        [DataMember]
        public string authenticatedby { get; set; }
    }

    public enum ConnectorType
    {
        SharePoint = 966620000, Dropbox = 966620001
    }

    public enum AuthType
    {
        Credential=966620000,App=966620001
    }

    /// <summary>
    /// Values here start at the same number as ConnectorType and AuthType, so a raw integer alone
    /// doesn't tell which of the three enums it came from.
    /// </summary>
    public enum StatusReason
    {
        Authenticate=966620000, Unauthenticated=966620001
    }
}
