/*
 * Pairs a link url with its fileName, both plain strings.
 */
namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class ShareLinkContent
    {
        public string url { get; set; }
        public string fileName { get; set; }
    }
}
