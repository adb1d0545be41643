/*
 * Notification settings: From and To strings, a bool flag, and NotifyInterval held as text rather
 * than as a number.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class Notification
    {
        public string From { get; set; }
        public string To { get; set; }
        public bool NotifyToSolralia { get; set; }
        public string NotifyInterval { get; set; }
    }
}
