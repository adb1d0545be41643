/*
 * Reads a group list from a d.results wrapper; Result.Id is an int here, unlike the string ids
 * elsewhere, so ids must be numeric.
 */
using System.Collections.Generic;

namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class GroupResults
    {
        public List<Result> results { get; set; }
    }

    public class Result
    {
        public int Id { get; set; }
    }

    public class SPGroups
    {
        public GroupResults d { get; set; }
    }
}
