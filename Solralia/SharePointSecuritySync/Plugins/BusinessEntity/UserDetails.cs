/*
 * Data contract for one user: a user id, a business unit id kept as a string, and that user's
 * per-entity privilege and role groupings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    [DataContract]
    public class UserDetails
    {
        [DataMember]
        public List<EntityAndRoles> EntityRoles { get; set; }
        [DataMember]
        public string BusinessUnit { get; set; }
        [DataMember]
        public string UserId { get; set; }
    }
}
