using System;

namespace Solralia
{
    /// <summary>
    /// The outside hosts the products call. Each base address comes from one environment variable whose default
    /// is the real host, so that a run can point it at a stand-in.
    /// </summary>
    public static class Hosts
    {
        public static string Login
        {
            get { return Get("SOLRALIA_LOGIN_URL", "https://login.microsoftonline.com"); }
        }

        public static string Bing
        {
            get { return Get("SOLRALIA_BING_URL", "https://dev.virtualearth.net"); }
        }

        public static string BingSpatial
        {
            get { return Get("SOLRALIA_BING_SPATIAL_URL", "https://platform.bing.com"); }
        }

        /// <summary>Bing Spatial Data Services' Geocode Dataflow, from the same variable as BingSpatial.</summary>
        public static string BingDataflow
        {
            get { return Get("SOLRALIA_BING_SPATIAL_URL", "https://spatial.virtualearth.net"); }
        }

        private static string Get(string variable, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? defaultValue : value.TrimEnd('/');
        }
    }
}
