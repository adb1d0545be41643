/*
 * Data contract carrying a record's Id and Name, serialized under those exact names.
 */
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    [DataContract]
    public class PrimaryEntityAttributes
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Name { get; set; }
    }
}
