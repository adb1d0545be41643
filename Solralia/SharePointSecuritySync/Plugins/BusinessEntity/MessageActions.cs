namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    /// <summary>
    /// The sync status messages (lorleza_message) that create batching records, by the MessageType value that the
    /// producing plug-ins write: a deleted role carries its users (Delete), a team its added or removed members.
    /// </summary>
    public enum MessageActions
    {
        AddUser = MessageType.Delete,
        Associate = MessageType.Associate,
        Disassociate = MessageType.Disassociate,
        ReplacePrivileges = MessageType.ReplacePrivilege,
        AssociateRoleToTeam = MessageType.AddMembers,
        RemoveRoleFromTeam = MessageType.RemoveMembers
    }
}
