/*
 * Maps a response in which role entries sit under d.results, each entry exposing only an Id
 * string.
 */
using System.Collections.Generic;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class RolesCollection
    {
        public RolesRoot d { get; set; }
    }

    public class RolesRoot
    {
        public List<RolesResult> results { get; set; }
    }

    public class RolesResult
    {
        public string Id { get; set; }
    }
}
