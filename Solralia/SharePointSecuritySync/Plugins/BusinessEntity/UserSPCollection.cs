/*
 * Reads one user's Id string from a d wrapper.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class SPUser
    {
        public User d { get; set; }
    }

    public class User
    {
        public string Id { get; set; }
    }
}
