// Part of the SharePoint stand-in, standing in for the two other stores Attach2Dynamics moves attachments to:
// Dropbox's content API (POST /2/files/upload, for the access tokens in the state's DropboxTokens; SOLRALIA_DROPBOX_URL
// points here) and the Azure Blob service of the state's storage accounts (PUT a container, PUT and GET a block blob;
// SOLRALIA_BLOB_URL points here, without the account in the address). Every Blob request must carry a SharedKey
// signature that the account's key verifies, computed as Azure computes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solralia.Stubs.SharePoint
{
    public partial class State
    {
        /// <summary>The Dropbox access tokens that the upload accepts, and the files uploaded (by path as displayed).</summary>
        public List<string> DropboxTokens = new List<string>();
        public List<StoredFile> Dropbox = new List<StoredFile>();
        public List<StorageAccount> StorageAccounts = new List<StorageAccount>();
    }

    /// <summary>An Azure storage account: its name, its key (base64), its containers and its blobs (path container/name).</summary>
    public class StorageAccount
    {
        public string Name;
        public string Key;
        public List<string> Containers = new List<string>();
        public List<StoredFile> Blobs = new List<StoredFile>();
    }

    public static class Storage
    {
        /// <summary>Answers a Dropbox upload or a Blob request (one signed with SharedKey); false for any other request.</summary>
        public static bool Handle(Server server, Call call)
        {
            string authorization = call.Request.Headers["Authorization"] ?? "";
            if (call.Method == "POST" && call.Path == "/2/files/upload")
                DropboxUpload(server.State, call);
            else if (authorization.StartsWith("SharedKey ", StringComparison.Ordinal))
                Blob(server.State, call, authorization.Substring(10));
            else
                return false;
            return true;
        }

        #region Dropbox

        private static void DropboxUpload(State state, Call call)
        {
            string authorization = call.Request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !state.DropboxTokens.Contains(authorization.Substring(7)))
            {
                DropboxError(call, 401, "invalid_access_token");
                return;
            }
            JObject argument;
            try { argument = JObject.Parse(call.Request.Headers["Dropbox-API-Arg"] ?? ""); }
            catch (JsonException) { DropboxError(call, 400, "Error in call to API function \"files/upload\": HTTP header \"Dropbox-API-Arg\": could not decode input as JSON"); return; }
            string path = (string)argument["path"] ?? "", mode = (string)argument["mode"]?[".tag"] ?? "add";
            if (!Regex.IsMatch(path, @"^/.*[^/]$"))
            {
                DropboxError(call, 409, "path/malformed_path/");
                return;
            }
            var file = state.Dropbox.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            if (file != null && mode != "overwrite")
            {
                if ((bool?)argument["autorename"] != true)
                {
                    DropboxError(call, 409, "path/conflict/file/");
                    return;
                }
                string stem = path.Contains('.') && path.LastIndexOf('.') > path.LastIndexOf('/') ? path.Substring(0, path.LastIndexOf('.')) : path, extension = path.Substring(stem.Length);
                for (int copy = 1; state.Dropbox.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)); copy++)
                    path = stem + " (" + copy + ")" + extension;
                file = null;
            }
            if (file == null)
                state.Dropbox.Add(file = new StoredFile { Path = path });
            file.Content = Convert.ToBase64String(call.Bytes);
            var metadata = new JObject { ["name"] = path.Substring(path.LastIndexOf('/') + 1), ["path_lower"] = path.ToLowerInvariant(), ["path_display"] = path,
                ["id"] = "id:" + Api.UniqueId(path).ToString("N"), ["size"] = call.Bytes.Length, ["is_downloadable"] = true };
            Server.Write(call, 200, "application/json", metadata.ToString(Formatting.None));
        }

        private static void DropboxError(Call call, int status, string summary)
        {
            var tag = summary.Split('/')[0];
            Server.Write(call, status, "application/json", new JObject { ["error_summary"] = summary, ["error"] = new JObject { [".tag"] = tag } }.ToString(Formatting.None));
        }

        #endregion

        #region Azure Blob

        private static void Blob(State state, Call call, string credential)
        {
            string[] parts = credential.Split(':');
            var account = state.StorageAccounts.FirstOrDefault(a => a.Name == parts[0]);
            string stringToSign = StringToSign(call, parts[0]);
            if (account == null || parts.Length != 2 || parts[1] != Convert.ToBase64String(new HMACSHA256(Convert.FromBase64String(account.Key)).ComputeHash(Encoding.UTF8.GetBytes(stringToSign))))
            {
                BlobError(call, 403, "AuthenticationFailed", "Server failed to authenticate the request. Make sure the value of Authorization header is formed correctly including the signature.",
                    "The MAC signature found in the HTTP request '" + (parts.Length > 1 ? parts[1] : "") + "' is not the same as any computed signature. Server used following string to sign: '" + stringToSign + "'.");
                return;
            }
            string[] path = Uri.UnescapeDataString(call.Request.Url.AbsolutePath).TrimStart('/').Split(new[] { '/' }, 2);
            string container = path[0], blob = path.Length > 1 ? path[1] : "";
            if (blob == "" && call.Method == "PUT" && call.Request.QueryString["restype"] == "container")
            {
                if (!Regex.IsMatch(container, "^[a-z0-9](?:[a-z0-9]|-(?=[a-z0-9])){2,62}$"))
                    BlobError(call, 400, "InvalidResourceName", "The specifed resource name contains invalid characters.", null);
                else if (account.Containers.Contains(container))
                    BlobError(call, 409, "ContainerAlreadyExists", "The specified container already exists.", null);
                else
                {
                    account.Containers.Add(container);
                    Reply(call, 201, new byte[0]);
                }
            }
            else if (blob == "" || !account.Containers.Contains(container))
                BlobError(call, 404, blob == "" ? "InvalidUri" : "ContainerNotFound", blob == "" ? "The requested URI does not represent any resource on the server." : "The specified container does not exist.", null);
            else if (call.Method == "GET")
            {
                var file = account.Blobs.FirstOrDefault(b => b.Path == container + "/" + blob);
                if (file == null)
                    BlobError(call, 404, "BlobNotFound", "The specified blob does not exist.", null);
                else
                {
                    call.Response.AddHeader("x-ms-blob-type", "BlockBlob");
                    Reply(call, 200, Convert.FromBase64String(file.Content));
                }
            }
            else if (call.Method == "PUT" && call.Request.Headers["x-ms-blob-type"] == "BlockBlob")
            {
                account.Blobs.RemoveAll(b => b.Path == container + "/" + blob);
                account.Blobs.Add(new StoredFile { Path = container + "/" + blob, Content = Convert.ToBase64String(call.Bytes) });
                Reply(call, 201, new byte[0]);
            }
            else
                BlobError(call, 400, "UnsupportedHttpVerb", "The resource doesn't support specified Http Verb.", null);
        }

        /// <summary>What Azure signs for a SharedKey request: the verb, the standard headers, the x-ms- headers and the resource.</summary>
        private static string StringToSign(Call call, string accountName)
        {
            var headers = call.Request.Headers;
            string length = headers["Content-Length"] == "0" ? "" : headers["Content-Length"];
            var standard = new[] { headers["Content-Encoding"], headers["Content-Language"], length, headers["Content-MD5"], headers["Content-Type"], headers["Date"],
                headers["If-Modified-Since"], headers["If-Match"], headers["If-None-Match"], headers["If-Unmodified-Since"], headers["Range"] };
            var msHeaders = headers.AllKeys.Where(k => k.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase)).OrderBy(k => k.ToLowerInvariant(), StringComparer.Ordinal)
                .Select(k => k.ToLowerInvariant() + ":" + headers[k].Trim() + "\n");
            var resource = new StringBuilder("/" + accountName + call.Request.RawUrl.Split('?')[0]);
            foreach (string key in call.Request.QueryString.AllKeys.Where(k => k != null).OrderBy(k => k.ToLowerInvariant(), StringComparer.Ordinal))
                resource.Append('\n').Append(key.ToLowerInvariant()).Append(':').Append(call.Request.QueryString[key]);
            return call.Request.HttpMethod + "\n" + string.Join("\n", standard.Select(h => h ?? "")) + "\n" + string.Concat(msHeaders) + resource;
        }

        private static void BlobError(Call call, int status, string code, string message, string detail)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>" + code + "</Code><Message>" + WebUtility.HtmlEncode(message) + "</Message>" +
                (detail == null ? "" : "<AuthenticationErrorDetail>" + WebUtility.HtmlEncode(detail) + "</AuthenticationErrorDetail>") + "</Error>";
            call.Response.AddHeader("x-ms-error-code", code);
            Server.Write(call, status, "application/xml", xml);
        }

        private static void Reply(Call call, int status, byte[] body)
        {
            call.Response.StatusCode = status;
            call.Response.ContentLength64 = body.Length;
            Console.WriteLine(call.Method + " " + call.Request.Url.PathAndQuery + " -> " + status);
            call.Response.OutputStream.Write(body, 0, body.Length);
            call.Response.Close();
        }

        #endregion
    }
}
