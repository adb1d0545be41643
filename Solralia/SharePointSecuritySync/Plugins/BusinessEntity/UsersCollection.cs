/*
 * Reads group members from d.results, each with Id, Title, LoginName, UserPrincipalName and an
 * integer PrincipalType whose values are not interpreted here.
 */
using System.Collections.Generic;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class UsersCollection
    {
        public GroupUsersRoot d { get; set; }
    }

    public class GroupUsersRoot
    {
        public List<GroupUsersResult> results { get; set; }
    }

    public class GroupUsersResult
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int PrincipalType { get; set; }
        public string LoginName { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
