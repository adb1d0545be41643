/*
 * Flat rows linking a user and business unit to one privilege by name and id; Resultset wraps a
 * list of them under Result.
 */
using System.Collections.Generic;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class UsersWithPrivileges
    {
        public string BusinessUnitId { get; set; }
        public string UserId { get; set; }
        public string PrivilegeName { get; set; }
        public string PrivilegeId { get; set; }        
    }

    public class Resultset
    {
        public List<UsersWithPrivileges> Result { get; set; }
    }
}
