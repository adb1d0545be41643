/*
 * Describes a rename with old_name, new_name, relative_path and original_path, all plain strings.
 */
namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    public class RenameDetail
    {
        public string relative_path { get; set; }
        public string new_name { get; set; }
        public string old_name { get; set; }
        public string original_path { get; set; }
    }
}
