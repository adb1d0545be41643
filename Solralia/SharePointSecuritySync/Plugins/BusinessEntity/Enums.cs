/*
 * Lists the message kinds the plug-in code distinguishes; members have no explicit values, so they
 * number from zero in declared order.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public enum MessageType
    {
        Create,
        Update,
        Delete,
        ModifyAccess,
        Associate,
        Disassociate,
        ReplacePrivilege,
        Assign,
        GrantAccess,
        AddMembers,
        RemoveMembers,
        RevokeAccess
    };
}
