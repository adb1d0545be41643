/*
 * Request body naming a group by LoginName, with a __metadata object carrying a type string beside
 * it.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class CreateGroupMetadata
    {
        public Metadata1 __metadata { get; set; }
        public string LoginName { get; set; }
    }

    public class Metadata1
    {
        public string type { get; set; }
    }
}
