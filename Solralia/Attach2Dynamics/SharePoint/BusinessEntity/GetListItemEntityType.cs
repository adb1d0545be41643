/*
 * Response shape in which FolderMetadata.d holds a UniqueId and a __metadata object with uri and
 * type; this Metadata differs from Metadata1, which has only type.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class Metadata
    {
        public string uri { get; set; }
        public string type { get; set; }
    }

    public class D
    {
        public Metadata __metadata { get; set; }
        public string UniqueId { get; set; }
    }

    public class FolderMetadata
    {
        public D d { get; set; }
    }
}
