using Solralia.SharePointSecuritySync.Workflows.Helper;
using System;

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

        /// <summary>The items of the array from start up to, not including, endExclusive.</summary>
        public static T[] Slice<T>(this T[] source, int start, int endExclusive)
        {
            T[] items = new T[endExclusive - start];
            Array.Copy(source, start, items, 0, items.Length);
            return items;
        }
    }
}
