/*
 * Data contract for one entry in EntityAndRoles.userList, tying a user and email to a role,
 * privilege, business unit and group. Every field is a string, identifiers and depth mask
 * included, so no format is checked on deserialization.
 */
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    [DataContract]
    public class UserList
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string DepthMask { get; set; }
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string UserEmail { get; set; }
        [DataMember]
        public string PrivilegeId { get; set; }
        [DataMember]
        public string RoleId { get; set; }
        [DataMember]
        public string BusinessUnitId { get; set; }
        [DataMember]
        public string GroupId { get; set; }
    }
}
