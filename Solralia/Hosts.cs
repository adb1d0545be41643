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

        public static string Acs
        {
            get { return Get("SOLRALIA_ACS_URL", "https://accounts.accesscontrol.windows.net"); }
        }

        public static string Dropbox
        {
            get { return Get("SOLRALIA_DROPBOX_URL", "https://content.dropboxapi.com"); }
        }

        /// <summary>The Blob service of a storage account: {0} is the account's name (a stand-in may serve one account without it).</summary>
        public static string Blob
        {
            get { return Get("SOLRALIA_BLOB_URL", "https://{0}.blob.core.windows.net"); }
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
