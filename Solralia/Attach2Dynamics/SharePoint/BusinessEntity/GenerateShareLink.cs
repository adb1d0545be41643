/*
 * Response shape whose link text sits at FileMetadata.d.ShareLink.sharingLinkInfo.Url, four levels
 * down, and any of those levels can be null.
 */
namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class ShareLink
    {
        public SharingLinkInfo sharingLinkInfo { get; set; }
    }

    public class D1
    {
        public ShareLink ShareLink { get; set; }
    }

    public class FileMetadata
    {
        public D1 d { get; set; }
    }

    public class SharingLinkInfo
    {
        public string Url { get; set; }
    }
}
