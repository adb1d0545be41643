// Part of the SharePoint stand-in: everything it holds, in memory. The same shape is loaded from the state file,
// replaced by PUT /_state and dumped by GET /_state. URLs are server-relative, so one state serves any port.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Solralia.Stubs.SharePoint
{
    public partial class State
    {
        /// <summary>The Azure AD tenant (a GUID, as the realm of tenant discovery).</summary>
        public string Tenant = "5a1e0000-0000-0000-0000-000000000001";
        /// <summary>The tenant's users by e-mail: the only logins ensureuser and group membership can resolve.</summary>
        public List<string> Directory = new List<string>();
        public List<Token> Tokens = new List<Token>();
        /// <summary>Authorization codes the token endpoint redeems once.</summary>
        public List<string> Codes = new List<string>();
        public List<Site> Sites = new List<Site>();

        /// <summary>The site collection and web that a server-relative web URL names, or null.</summary>
        public Web FindWeb(string url, out Site site)
        {
            foreach (var candidate in Sites)
            {
                var web = candidate.Webs.FirstOrDefault(w => Same(w.Url, url));
                if (web != null)
                {
                    site = candidate;
                    return web;
                }
            }
            site = null;
            return null;
        }

        public static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").TrimEnd('/'), (b ?? "").TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Token
    {
        public string AccessToken;
        public string RefreshToken;
        public bool Expired;
    }

    /// <summary>A site collection: its webs, and what SharePoint keeps per site collection (users, groups, permission levels).</summary>
    public class Site
    {
        public string Url;
        public List<Web> Webs = new List<Web>();
        public List<User> Users = new List<User>();
        public List<Group> Groups = new List<Group>();
        /// <summary>The root web's permission levels; subsites inherit them.</summary>
        public List<RoleDefinition> RoleDefinitions = new List<RoleDefinition>();
        public List<Securable> Lists = new List<Securable>();
        public List<Securable> Folders = new List<Securable>();

        public int NextPrincipalId()
        {
            return Users.Select(u => u.Id).Concat(Groups.Select(g => g.Id)).DefaultIfEmpty(10).Max() + 1;
        }

        /// <summary>The web, list or folder at a server-relative URL, or null.</summary>
        public Securable Find(string url)
        {
            return Folders.Concat(Lists).Concat(Webs).FirstOrDefault(s => State.Same(s.Url, url));
        }

        /// <summary>The role assignments in force: the object's own, or those of the nearest parent with unique ones.</summary>
        public List<RoleAssignment> Effective(Securable securable)
        {
            string url = securable.Url;
            while (!securable.HasUniqueRoleAssignments && url.LastIndexOf('/') > 0)
            {
                url = url.Substring(0, url.LastIndexOf('/'));
                securable = Find(url) ?? securable;
            }
            return securable.RoleAssignments;
        }

        public bool IsPrincipal(int id)
        {
            return Users.Any(u => u.Id == id) || Groups.Any(g => g.Id == id);
        }
    }

    /// <summary>A web, list or folder: anything that holds role assignments or inherits them from its parent.</summary>
    public class Securable
    {
        public string Url;
        public string Title;
        public bool HasUniqueRoleAssignments;
        public List<RoleAssignment> RoleAssignments = new List<RoleAssignment>();
    }

    public class Web : Securable
    {
    }

    public class RoleAssignment
    {
        public int PrincipalId;
        public List<int> RoleDefinitionIds = new List<int>();
    }

    public class User
    {
        public int Id;
        public string Title;
        public string Email;
        public string LoginName;
        public string UserPrincipalName;

        public JObject ToJson()
        {
            return new JObject { ["__metadata"] = new JObject { ["type"] = "SP.User" }, ["Id"] = Id, ["Title"] = Title, ["Email"] = Email,
                ["LoginName"] = LoginName, ["UserPrincipalName"] = UserPrincipalName, ["PrincipalType"] = 1, ["IsSiteAdmin"] = false };
        }
    }

    public class Group
    {
        public int Id;
        public string Title;
        public string Description;
        public List<int> Users = new List<int>();

        public JObject ToJson()
        {
            return new JObject { ["__metadata"] = new JObject { ["type"] = "SP.Group" }, ["Id"] = Id, ["Title"] = Title, ["Description"] = Description,
                ["LoginName"] = Title, ["PrincipalType"] = 8, ["OwnerTitle"] = "System Account" };
        }
    }

    public class RoleDefinition
    {
        public int Id;
        public string Name;
        public string Description;
        public string High;
        public string Low;
        public int Order;

        public JObject ToJson()
        {
            return new JObject { ["__metadata"] = new JObject { ["type"] = "SP.RoleDefinition" }, ["Id"] = Id, ["Name"] = Name, ["Description"] = Description,
                ["Hidden"] = false, ["Order"] = Order, ["RoleTypeKind"] = 0,
                ["BasePermissions"] = new JObject { ["__metadata"] = new JObject { ["type"] = "SP.BasePermissions" }, ["High"] = High, ["Low"] = Low } };
        }
    }
}
