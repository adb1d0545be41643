namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    /// <summary>
    /// The sync status messages (lorleza_message) that create batching records, by the MessageType value that the
    /// producing plug-ins write for each.
    /// </summary>
    public enum MessageActions
    {
        AssociateRoleToTeam = MessageType.Delete,
        Associate = MessageType.Associate,
        Disassociate = MessageType.Disassociate,
        ReplacePrivileges = MessageType.ReplacePrivilege,
        AddUser = MessageType.AddMembers,
        RemoveRoleFromTeam = MessageType.RemoveMembers
    }
}
