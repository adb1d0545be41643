/*
 * Holds one user Id string; TeamDetails lists team members with it.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class Users
    {
        public string Id { get; set; }
    }
}
