using Solralia.SharePointSecuritySync.Workflows.Helper;

namespace Solralia
{
    /// <summary>The plug-ins' JSON helpers: the same DataContract JSON that the workflows read and write.</summary>
    public static class PluginExtensions
    {
        public static string Serialize<T>(this T obj)
        {
            return WorkFlowExtensions.Serialize(obj);
        }

        public static T Deserialize<T>(this string str) where T : class
        {
            return WorkFlowExtensions.Deserialize<T>(str);
        }
    }
}
