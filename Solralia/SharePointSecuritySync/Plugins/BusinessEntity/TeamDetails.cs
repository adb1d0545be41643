/*
 * Data contract for a team: its id and business unit as Guids, its member users, its roles, and
 * per-entity privilege groupings reused from EntityAndRoles. Unlike UserDetails, BusinessUnit here
 * is a Guid rather than a string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    [DataContract]
    public class TeamDetails
    {
        [DataMember]
        public List<EntityAndRoles> EntityRoles { get; set; }
        [DataMember]
        public Guid BusinessUnit { get; set; }
        [DataMember]
        public Guid TeamId { get; set; }
        [DataMember]
        public List<Users> users { get; set; }
        [DataMember]
        public List<Roles> roles { get; set; }        
    }
}
