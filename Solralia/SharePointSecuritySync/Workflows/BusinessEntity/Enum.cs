namespace Solralia.SharePointSecuritySync.Workflows.BusinessEntity
{
    /// <summary>The option values the workflow reads from sync status records.</summary>
    public static class Enum
    {
        /// <summary>What a shared record's sync status asks for its folders: the lorleza_message that OnRecordShare writes (RevokeAccess, ModifyAccess, GrantAccess).</summary>
        public enum ActionName
        {
            Remove = 11,
            Update = 3,
            Assign = 8
        }
    }

    /// <summary>The lorleza_source of an error log.</summary>
    public enum ErrorLogStatus
    {
        Error = 2
    }
}
