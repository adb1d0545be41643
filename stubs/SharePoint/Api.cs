// Part of the SharePoint stand-in: the REST endpoints under {web}/_api, answered in verbose OData ({d:{...}} or
// {d:{results:[...]}}). Each endpoint is a method marked [Route(method, pattern)], the pattern matched against the
// path after /_api/; more endpoints (folders, lists, files) join by adding marked methods to this partial class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solralia.Stubs.SharePoint
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public readonly string Method, Pattern;

        public RouteAttribute(string method, string pattern)
        {
            Method = method;
            Pattern = pattern;
        }
    }

    public static partial class Api
    {
        // The two forms SharePoint takes for an id, (5) and /getbyid(5), with or without quotes.
        private const string Id = @"(?:\('?(?<id>\d+)'?\)|/getbyid\('?(?<id>\d+)'?\))";
        // A folder's list item or a list: the objects that hold role assignments.
        private const string Securable = @"web/(?:getfolderbyserverrelativeurl\('(?<folder>(?:[^']|'')*)'\)/listitemallfields|lists/getbytitle\('(?<list>(?:[^']|'')*)'\))";

        private static readonly List<Tuple<RouteAttribute, MethodInfo>> routes = typeof(Api).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .SelectMany(m => m.GetCustomAttributes<RouteAttribute>().Select(r => Tuple.Create(r, m))).ToList();

        public static void Handle(Server server, Call call)
        {
            int api = call.Path.IndexOf("/_api", StringComparison.OrdinalIgnoreCase);
            string webUrl = api < 0 ? call.Path : call.Path.Substring(0, api);
            string path = api < 0 ? null : Uri.UnescapeDataString(call.Path.Substring(api + 5).Trim('/'));
            if (!SignIn.Authenticate(server, call, path != "contextinfo"))
                return;
            call.State = server.State;
            call.Web = server.State.FindWeb(webUrl == "" ? "/" : webUrl, out call.Site);
            if (call.Web == null)
                throw new SpError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
            if (path == null)
            {
                Server.Write(call, 200, "text/html", "<html><body>" + call.Web.Title + "</body></html>");
                return;
            }
            foreach (var route in routes)
            {
                var match = Regex.Match(path, "^" + route.Item1.Pattern + "$", RegexOptions.IgnoreCase);
                if (match.Success && route.Item1.Method == call.Method)
                {
                    var d = (JToken)route.Item2.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { call, match }, null);
                    Server.Write(call, call.Status, "application/json;odata=verbose;charset=utf-8", d == null ? "" : new JObject { ["d"] = d }.ToString(Formatting.None));
                    return;
                }
            }
            throw new SpError(400, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", "The expression \"" + path + "\" is not valid.");
        }

        private static JObject Results(IEnumerable<JObject> items)
        {
            return new JObject { ["results"] = new JArray(items) };
        }

        /// <summary>The items that $filter=Property eq 'value' keeps (SharePoint compares text without case).</summary>
        private static IEnumerable<JObject> Filter(Call call, IEnumerable<JObject> items)
        {
            string filter = call.Request.QueryString["$filter"];
            if (string.IsNullOrWhiteSpace(filter))
                return items;
            var condition = Regex.Match(filter, @"^\s*(\w+)\s+eq\s+'((?:[^']|'')*)'\s*$");
            if (!condition.Success)
                throw new SpError(400, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", "The expression \"" + filter + "\" is not valid.");
            string value = condition.Groups[2].Value.Replace("''", "'");
            return items.Where(item => string.Equals((string)item[condition.Groups[1].Value], value, StringComparison.OrdinalIgnoreCase));
        }

        private static int IdOf(Match match)
        {
            return int.Parse(match.Groups["id"].Value);
        }

        #region Context information

        [Route("POST", "contextinfo")]
        private static JToken ContextInfo(Call call, Match match)
        {
            string root = call.Request.Url.GetLeftPart(UriPartial.Authority);
            return new JObject { ["GetContextWebInformation"] = new JObject { ["__metadata"] = new JObject { ["type"] = "SP.ContextWebInformation" },
                ["FormDigestTimeoutSeconds"] = 1800, ["FormDigestValue"] = SignIn.NewDigest(), ["LibraryVersion"] = "16.0.0.0",
                ["SiteFullUrl"] = root + call.Site.Url, ["WebFullUrl"] = root + call.Web.Url } };
        }

        #endregion

        #region Webs

        private static JObject WebInformation(Web web)
        {
            return new JObject { ["__metadata"] = new JObject { ["type"] = "SP.WebInformation" }, ["Title"] = web.Title, ["ServerRelativeUrl"] = web.Url };
        }

        [Route("GET", "web/parentweb")]
        private static JToken ParentWeb(Call call, Match match)
        {
            string url = call.Web.Url;
            var parent = State.Same(url, call.Site.Url) ? null : call.Site.Webs.Where(w => url.StartsWith(w.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.Url.Length).FirstOrDefault();
            return parent == null ? new JObject { ["ParentWeb"] = null } : WebInformation(parent);
        }

        [Route("GET", "site/rootweb/webinfos")]
        private static JToken RootWebInfos(Call call, Match match)
        {
            return Results(call.Site.Webs.Where(w => !State.Same(w.Url, call.Site.Url) && State.Same(w.Url.Substring(0, w.Url.LastIndexOf('/')), call.Site.Url)).Select(WebInformation));
        }

        #endregion

        #region Users and groups

        private static Group FindGroup(Call call, Match match)
        {
            return call.Site.Groups.FirstOrDefault(g => g.Id == IdOf(match))
                ?? throw new SpError(404, "-2146232832, Microsoft.SharePoint.SPException", "Group cannot be found.");
        }

        /// <summary>The site's user for a claims login (i:0#.f|membership|name), added from the tenant's directory if new.</summary>
        private static User EnsureUser(Call call, string login)
        {
            string name = (login ?? "").Split('|').Last();
            var user = call.Site.Users.FirstOrDefault(u => string.Equals(u.UserPrincipalName, name, StringComparison.OrdinalIgnoreCase));
            if (user != null)
                return user;
            string known = call.State.Directory.FirstOrDefault(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));
            if (known == null)
                throw new SpError(500, "-2146232832, Microsoft.SharePoint.SPException", "The specified user " + login + " could not be found.");
            user = new User { Id = call.Site.NextPrincipalId(), Title = known, Email = known, LoginName = "i:0#.f|membership|" + known, UserPrincipalName = known };
            call.Site.Users.Add(user);
            return user;
        }

        [Route("POST", "web/ensureuser")]
        private static JToken PostEnsureUser(Call call, Match match)
        {
            return EnsureUser(call, (string)call.Json["logonName"]).ToJson();
        }

        [Route("GET", "web/sitegroups")]
        private static JToken SiteGroups(Call call, Match match)
        {
            return Results(Filter(call, call.Site.Groups.Select(g => g.ToJson())));
        }

        [Route("POST", "web/sitegroups")]
        private static JToken CreateGroup(Call call, Match match)
        {
            string title = (string)call.Json["Title"];
            if (string.IsNullOrWhiteSpace(title))
                throw new SpError(400, "-2147024809, System.ArgumentException", "The group name is empty or exceeds the maximum length.");
            if (call.Site.Groups.Any(g => string.Equals(g.Title, title, StringComparison.OrdinalIgnoreCase)) || call.Site.Users.Any(u => string.Equals(u.Title, title, StringComparison.OrdinalIgnoreCase)))
                throw new SpError(500, "-2130575293, Microsoft.SharePoint.SPException", "The specified name is already in use.");
            var group = new Group { Id = call.Site.NextPrincipalId(), Title = title, Description = (string)call.Json["Description"] };
            call.Site.Groups.Add(group);
            call.Status = 201;
            return group.ToJson();
        }

        [Route("GET", "web/sitegroups" + Id + "/users")]
        private static JToken GroupUsers(Call call, Match match)
        {
            var group = FindGroup(call, match);
            return Results(Filter(call, call.Site.Users.Where(u => group.Users.Contains(u.Id)).Select(u => u.ToJson())));
        }

        [Route("POST", "web/sitegroups" + Id + "/users")]
        private static JToken AddGroupUser(Call call, Match match)
        {
            var group = FindGroup(call, match);
            var user = EnsureUser(call, (string)call.Json["LoginName"]);
            if (!group.Users.Contains(user.Id))
                group.Users.Add(user.Id);
            call.Status = 201;
            return user.ToJson();
        }

        [Route("POST", "web/sitegroups" + Id + @"/users/removebyid\('?(?<user>\d+)'?\)")]
        private static JToken RemoveGroupUser(Call call, Match match)
        {
            FindGroup(call, match).Users.Remove(int.Parse(match.Groups["user"].Value));
            return new JObject { ["RemoveById"] = null };
        }

        [Route("POST", @"web/sitegroups/removebyid\('?(?<id>\d+)'?\)")]
        private static JToken RemoveGroup(Call call, Match match)
        {
            var group = FindGroup(call, match);
            call.Site.Groups.Remove(group);
            foreach (var securable in call.Site.Folders.Concat(call.Site.Lists).Concat(call.Site.Webs))
                securable.RoleAssignments.RemoveAll(a => a.PrincipalId == group.Id);
            return new JObject { ["RemoveById"] = null };
        }

        #endregion

        #region Permission levels

        [Route("GET", "web/roledefinitions")]
        private static JToken RoleDefinitions(Call call, Match match)
        {
            return Results(Filter(call, call.Site.RoleDefinitions.Select(r => r.ToJson())));
        }

        [Route("POST", "web/roledefinitions")]
        private static JToken CreateRoleDefinition(Call call, Match match)
        {
            var json = call.Json;
            string name = (string)json["Name"];
            if (!State.Same(call.Web.Url, call.Site.Url))
                throw new SpError(400, "-2147024809, System.ArgumentException", "You cannot customize permission levels in a web site with inherited permission levels.");
            if (call.Site.RoleDefinitions.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new SpError(500, "-2130575293, Microsoft.SharePoint.SPException", "The permission level name \"" + name + "\" is already in use.");
            var role = new RoleDefinition { Id = Math.Max(1073741923, call.Site.RoleDefinitions.Select(r => r.Id).DefaultIfEmpty(0).Max()) + 1, Name = name,
                Description = (string)json["Description"], High = (string)json["BasePermissions"]?["High"], Low = (string)json["BasePermissions"]?["Low"], Order = (int?)json["Order"] ?? 0 };
            call.Site.RoleDefinitions.Add(role);
            call.Status = 201;
            return role.ToJson();
        }

        [Route("DELETE", "web/roledefinitions" + Id)]
        private static JToken DeleteRoleDefinition(Call call, Match match)
        {
            if (!State.Same(call.Web.Url, call.Site.Url))
                throw new SpError(400, "-2147024809, System.ArgumentException", "You cannot customize permission levels in a web site with inherited permission levels.");
            if (call.Site.RoleDefinitions.RemoveAll(r => r.Id == IdOf(match)) == 0)
                throw new SpError(404, "-2146232832, Microsoft.SharePoint.SPException", "Permission level cannot be found.");
            foreach (var securable in call.Site.Folders.Concat(call.Site.Lists).Concat(call.Site.Webs))
            {
                securable.RoleAssignments.ForEach(a => a.RoleDefinitionIds.Remove(IdOf(match)));
                securable.RoleAssignments.RemoveAll(a => a.RoleDefinitionIds.Count == 0);
            }
            return null;
        }

        #endregion

        #region Role assignments of folders and lists

        private static Securable FindSecurable(Call call, Match match)
        {
            if (match.Groups["list"].Success)
            {
                string title = match.Groups["list"].Value.Replace("''", "'");
                return call.Site.Lists.FirstOrDefault(l => State.Same(l.Title, title) && l.Url.StartsWith(call.Web.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                    ?? throw new SpError(404, "-1, System.ArgumentException", "List '" + title + "' does not exist at site with URL '" + call.Web.Url + "'.");
            }
            string folder = match.Groups["folder"].Value.Replace("''", "'");
            string url = folder.StartsWith("/") ? folder : call.Web.Url.TrimEnd('/') + "/" + folder;
            return call.Site.Folders.FirstOrDefault(f => State.Same(f.Url, url))
                ?? throw new SpError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
        }

        [Route("GET", Securable + "/hasuniqueroleassignments")]
        private static JToken HasUniqueRoleAssignments(Call call, Match match)
        {
            return new JObject { ["HasUniqueRoleAssignments"] = FindSecurable(call, match).HasUniqueRoleAssignments };
        }

        [Route("GET", Securable + "/roleassignments")]
        private static JToken RoleAssignments(Call call, Match match)
        {
            var securable = FindSecurable(call, match);
            return Results(call.Site.Effective(securable).Select(a => new JObject { ["__metadata"] = new JObject { ["type"] = "SP.RoleAssignment" }, ["PrincipalId"] = a.PrincipalId,
                ["RoleDefinitionBindings"] = Results(call.Site.RoleDefinitions.Where(r => a.RoleDefinitionIds.Contains(r.Id)).Select(r => r.ToJson())) }));
        }

        [Route("POST", Securable + @"/breakroleinheritance\(copyroleassignments=(?<copy>true|false),clearsubscopes=(?<clear>true|false)\)")]
        private static JToken BreakRoleInheritance(Call call, Match match)
        {
            var securable = FindSecurable(call, match);
            if (!securable.HasUniqueRoleAssignments)
            {
                var inherited = call.Site.Effective(securable);
                securable.HasUniqueRoleAssignments = true;
                securable.RoleAssignments = match.Groups["copy"].Value.ToLower() == "true"
                    ? inherited.Select(a => new RoleAssignment { PrincipalId = a.PrincipalId, RoleDefinitionIds = a.RoleDefinitionIds.ToList() }).ToList() : new List<RoleAssignment>();
            }
            if (match.Groups["clear"].Value.ToLower() == "true")
                foreach (var child in call.Site.Folders.Where(f => f.Url.StartsWith(securable.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    child.HasUniqueRoleAssignments = false;
                    child.RoleAssignments.Clear();
                }
            return new JObject { ["BreakRoleInheritance"] = null };
        }

        [Route("POST", Securable + "/resetroleinheritance")]
        private static JToken ResetRoleInheritance(Call call, Match match)
        {
            var securable = FindSecurable(call, match);
            securable.HasUniqueRoleAssignments = false;
            securable.RoleAssignments.Clear();
            return new JObject { ["ResetRoleInheritance"] = null };
        }

        private static Securable Uniquely(Call call, Match match)
        {
            var securable = FindSecurable(call, match);
            if (!securable.HasUniqueRoleAssignments)
                throw new SpError(500, "-2146232832, Microsoft.SharePoint.SPException", "This operation is not allowed on an object that inherits permissions.");
            return securable;
        }

        [Route("POST", Securable + @"/roleassignments/addroleassignment\(principalid=(?<principal>\d+),roledefid=(?<role>\d+)\)")]
        private static JToken AddRoleAssignment(Call call, Match match)
        {
            var securable = Uniquely(call, match);
            int principal = int.Parse(match.Groups["principal"].Value), role = int.Parse(match.Groups["role"].Value);
            if (!call.Site.IsPrincipal(principal))
                throw new SpError(400, "-2146232832, Microsoft.SharePoint.SPException", "Cannot find principal with id: " + principal + ".");
            if (!call.Site.RoleDefinitions.Any(r => r.Id == role))
                throw new SpError(400, "-2146232832, Microsoft.SharePoint.SPException", "Cannot find permission level with id: " + role + ".");
            var assignment = securable.RoleAssignments.FirstOrDefault(a => a.PrincipalId == principal);
            if (assignment == null)
                securable.RoleAssignments.Add(assignment = new RoleAssignment { PrincipalId = principal });
            if (!assignment.RoleDefinitionIds.Contains(role))
                assignment.RoleDefinitionIds.Add(role);
            return new JObject { ["AddRoleAssignment"] = null };
        }

        [Route("POST", Securable + @"/roleassignments/removeroleassignment\(principalid=(?<principal>\d+)(?:,roledefid=(?<role>\d+))?\)")]
        private static JToken RemoveRoleAssignment(Call call, Match match)
        {
            var securable = Uniquely(call, match);
            int principal = int.Parse(match.Groups["principal"].Value);
            foreach (var assignment in securable.RoleAssignments.Where(a => a.PrincipalId == principal))
                assignment.RoleDefinitionIds.RemoveAll(r => !match.Groups["role"].Success || r == int.Parse(match.Groups["role"].Value));
            securable.RoleAssignments.RemoveAll(a => a.RoleDefinitionIds.Count == 0);
            return new JObject { ["RemoveRoleAssignment"] = null };
        }

        #endregion
    }
}
