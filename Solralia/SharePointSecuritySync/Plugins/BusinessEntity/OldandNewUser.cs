/*
 * Pairs a before and after view of a user, each with a user id and business unit id as strings;
 * OldUser and NewUser have identical shapes but are separate types.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class OldUser
    {
        public string UserId { get; set; }
        public string UserBU { get; set; }
    }

    public class NewUser
    {
        public string UserId { get; set; }
        public string UserBU { get; set; }
    }

    public class NewAndOldUserDetails
    {
        public OldUser OldUser { get; set; }
        public NewUser NewUser { get; set; }
    }
}
