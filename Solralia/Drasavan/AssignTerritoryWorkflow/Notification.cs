/*
 * Holds the email settings read from a license: the sender, the recipients, the account-notify
 * flag and the resend interval in days.
 */
namespace Solralia.Drasavan.AssignTerritoryWorkflow
{
    public class Notification
    {
        public bool DisableEmailNotification { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string ReplyTo { get; set; }
        public string NotificationTemplate { get; set; }
        public bool IsHTML { get; set; }
        public bool NotifyToSolralia { get; set; }
        public string NotifyInterval { get; set; }

        public Notification()
        {
            // Default of zero days between sends.
            NotifyInterval = "0";
        }
    }
}
