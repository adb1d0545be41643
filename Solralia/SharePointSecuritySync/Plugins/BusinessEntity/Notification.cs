/*
 * Plain settings holder for sender, recipient, a notify flag, an interval kept as a string and an
 * integer image type.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class Notification
    {
        public string From { get; set; }
        public string To { get; set; }
        public bool NotifyToSolralia { get; set; }
        public string NotifyInterval { get; set; }
        public int ImageType { get; set; }
    }
}
