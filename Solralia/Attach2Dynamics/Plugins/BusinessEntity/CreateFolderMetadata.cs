/*
 * Pairs a __metadata object holding a type string with a ServerRelativeUrl string.
 */
namespace Solralia.Attach2Dynamics.Plugins.BusinessEntity
{
    public class CreateFolderMetadata
    {
        public Metadata1 __metadata { get; set; }
        public string ServerRelativeUrl { get; set; }
    }
    public class Metadata1
    {
        public string type { get; set; }
    }
}
