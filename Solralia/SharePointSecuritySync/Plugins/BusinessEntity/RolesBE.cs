/*
 * One row joining a role with its business unit and a single privilege, so several privileges need
 * several rows; every value, depth mask included, is a string.
 */
namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class Roles
    {
        public string RoleId { get; set; }
        public string Name { get; set; }
        public string BusinessUnitId { get; set; }
        public string PrivilegeDepthMask { get; set; }
        public string PrivilegeName { get; set; }
        public string PrivilegeID { get; set; }
    }
}
