namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public static class Constants
    {
        /// <summary>The lorleza_errorsource of an error log.</summary>
        public enum ErrorSource
        {
            InitiateProcessFunction = 2
        }
    }
}
