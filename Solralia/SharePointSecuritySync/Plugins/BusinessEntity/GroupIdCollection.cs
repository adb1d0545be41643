/*
 * Reads a single group's Id, kept as a string, from a d wrapper.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class DGroupSP
    {
        public string Id { get; set; }
    }

    public class GroupSP
    {
        public DGroupSP d { get; set; }
    }
}
