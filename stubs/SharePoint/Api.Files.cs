// Part of the SharePoint stand-in: document libraries, folders and files of a web, as Attach2Dynamics moves
// attachments into them (web/lists, web/folders, getFolderByServerRelativeUrl with $expand=Files,Folders,
// GetFolderById(...)/Files/add). A folder's UniqueId is computed from its URL; files live in the state's Files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Solralia.Stubs.SharePoint
{
    public partial class State
    {
        /// <summary>The files uploaded to libraries and folders, by server-relative URL.</summary>
        public List<StoredFile> Files = new List<StoredFile>();
    }

    /// <summary>A file somewhere in the stand-in: its path (a server-relative URL, a Dropbox path or a blob name) and its content in base64.</summary>
    public class StoredFile
    {
        public string Path;
        public string Content;

        public int Length
        {
            get { return Convert.FromBase64String(Content ?? "").Length; }
        }
    }

    public static partial class Api
    {
        private const string FolderByUrl = @"web/getfolderbyserverrelativeurl\('(?<folder>(?:[^']|'')*)'\)";

        public static Guid UniqueId(string url)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(url.TrimEnd('/').ToLowerInvariant())));
        }

        /// <summary>A server-relative URL for a path that SharePoint takes relative to the web unless it starts with '/'.</summary>
        private static string Resolve(Call call, string path)
        {
            path = path.Replace("''", "'").TrimEnd('/');
            return path.StartsWith("/") ? path : call.Web.Url.TrimEnd('/') + "/" + path;
        }

        /// <summary>A library (its root folder) or a folder of the site at a server-relative URL, or null.</summary>
        private static Securable FindFolder(Call call, string url)
        {
            return call.Site.Folders.Concat(call.Site.Lists).FirstOrDefault(f => State.Same(f.Url, url));
        }

        private static JObject FolderJson(Call call, Securable folder, bool files, bool folders)
        {
            string root = call.Request.Url.GetLeftPart(UriPartial.Authority);
            string prefix = folder.Url.TrimEnd('/') + "/";
            var json = new JObject { ["__metadata"] = new JObject { ["uri"] = root + call.Web.Url.TrimEnd('/') + "/_api/Web/GetFolderByServerRelativePath(decodedurl='" + folder.Url + "')", ["type"] = "SP.Folder" },
                ["Exists"] = true, ["Name"] = folder.Url.Substring(folder.Url.LastIndexOf('/') + 1), ["ServerRelativeUrl"] = folder.Url, ["UniqueId"] = UniqueId(folder.Url).ToString(),
                ["ItemCount"] = call.State.Files.Count(f => Child(prefix, f.Path)) + call.Site.Folders.Count(f => Child(prefix, f.Url)) };
            if (files)
                json["Files"] = Results(call.State.Files.Where(f => Child(prefix, f.Path)).Select(f => FileJson(call, f)));
            if (folders)
                json["Folders"] = Results(call.Site.Folders.Where(f => Child(prefix, f.Url)).Select(f => FolderJson(call, f, false, false)));
            return json;
        }

        private static bool Child(string prefix, string url)
        {
            return url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && url.IndexOf('/', prefix.Length) < 0;
        }

        private static JObject FileJson(Call call, StoredFile file)
        {
            return new JObject { ["__metadata"] = new JObject { ["type"] = "SP.File" }, ["Name"] = file.Path.Substring(file.Path.LastIndexOf('/') + 1),
                ["ServerRelativeUrl"] = file.Path, ["Length"] = file.Length.ToString(), ["UniqueId"] = UniqueId(file.Path).ToString() };
        }

        [Route("GET", FolderByUrl)]
        private static JToken GetFolder(Call call, Match match)
        {
            var folder = FindFolder(call, Resolve(call, match.Groups["folder"].Value))
                ?? throw new SpError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
            string expand = call.Request.QueryString["$expand"] ?? "";
            return FolderJson(call, folder, Regex.IsMatch(expand, @"\bFiles\b", RegexOptions.IgnoreCase), Regex.IsMatch(expand, @"\bFolders\b", RegexOptions.IgnoreCase));
        }

        /// <summary>A folder in a library, a folder or the web's root; SharePoint makes no missing parents.</summary>
        [Route("POST", "web/folders")]
        private static JToken AddFolder(Call call, Match match)
        {
            string url = Resolve(call, (string)call.Json["ServerRelativeUrl"] ?? "");
            var folder = FindFolder(call, url);
            if (folder == null)
            {
                string parent = url.Substring(0, url.LastIndexOf('/'));
                if (FindFolder(call, parent) == null && call.Site.Webs.All(w => !State.Same(w.Url, parent)))
                    throw new SpError(404, "-2147024893, System.IO.DirectoryNotFoundException", "File Not Found.");
                call.Site.Folders.Add(folder = new Securable { Url = url, Title = url.Substring(url.LastIndexOf('/') + 1) });
                call.Status = 201;
            }
            return FolderJson(call, folder, false, false);
        }

        /// <summary>A document library (BaseTemplate 101) named by its title, at the web's URL followed by the title.</summary>
        [Route("POST", "web/lists")]
        private static JToken AddList(Call call, Match match)
        {
            string title = (string)call.Json["Title"];
            if ((int?)call.Json["BaseTemplate"] != 101 || string.IsNullOrWhiteSpace(title))
                throw new SpError(400, "-2147024809, System.ArgumentException", "Value does not fall within the expected range.");
            string url = call.Web.Url.TrimEnd('/') + "/" + title;
            if (call.Site.Lists.Any(l => State.Same(l.Title, title) && State.Same(l.Url.Substring(0, l.Url.LastIndexOf('/')), call.Web.Url)))
                throw new SpError(500, "-2130575342, Microsoft.SharePoint.SPException", "A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.");
            call.Site.Lists.Add(new Securable { Url = url, Title = title });
            call.Status = 201;
            return new JObject { ["__metadata"] = new JObject { ["type"] = "SP.List" }, ["Title"] = title, ["BaseTemplate"] = 101, ["Id"] = UniqueId(url).ToString(),
                ["Description"] = (string)call.Json["Description"] };
        }

        [Route("POST", @"web/getfolderbyid\('(?<id>[0-9a-f-]{36})'\)/files/add\(url='(?<name>(?:[^']|'')*)',\s*overwrite=(?<overwrite>true|false)\)")]
        private static JToken AddFile(Call call, Match match)
        {
            var folder = call.Site.Folders.Concat(call.Site.Lists).FirstOrDefault(f => UniqueId(f.Url) == Guid.Parse(match.Groups["id"].Value))
                ?? throw new SpError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
            string name = match.Groups["name"].Value.Replace("''", "'");
            string url = folder.Url.TrimEnd('/') + "/" + name;
            var file = call.State.Files.FirstOrDefault(f => State.Same(f.Path, url));
            if (file != null && match.Groups["overwrite"].Value.ToLower() != "true")
                throw new SpError(400, "-2130575257, Microsoft.SharePoint.SPException", "A file with the name " + url.TrimStart('/') + " already exists.");
            if (file == null)
                call.State.Files.Add(file = new StoredFile { Path = url });
            file.Content = Convert.ToBase64String(call.Bytes ?? new byte[0]);
            return FileJson(call, file);
        }
    }
}
