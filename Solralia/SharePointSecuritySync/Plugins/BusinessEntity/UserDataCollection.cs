/*
 * Flat record of one user entry: name, email, two ids and a depth mask, all strings.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class UserDataCollection
    {
        public string DepthMask { get; set; }
        public string Name { get; set; }
        public string UserEmail { get; set; }
        public string UserId { get; set; }
        public string Id { get; set; }
    }
}
