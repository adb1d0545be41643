/*
 * Serializable holder for one business unit identifier, kept as a string.
 */
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    [DataContract]
    public class BusinessUnit
    {
        [DataMember]
        public string id { get; set; }
    }

}
