namespace Solralia.SharePointSecuritySync.Workflows.Helper
{
    /// <summary>
    /// The workflow reaches the plug-ins' Utility under its own namespace: the same members, taking a WorkflowConfig
    /// as they take a PluginConfig (both are an IConfig).
    /// </summary>
    internal class Utility : Plugins.Helper.Utility
    {
    }
}
