/*
 * Nests a group name with one user (name and id) under RootObject.group.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class UserG
    {
        public string userName { get; set; }
        public string userId { get; set; }
    }

    public class Group
    {
        public string groupName { get; set; }
        public UserG user { get; set; }
    }

    public class RootObject
    {
        public Group group { get; set; }
    }
}
