/*
 * Request body pairing a __metadata object, whose only member is a type string, with a folder
 * ServerRelativeUrl.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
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
