using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Solralia
{
    /// <summary>
    /// Sends the products' SharePoint REST requests: verbose OData headers, the sign-in cookies and request digest of a
    /// SpoAuthUtility (or the Bearer token the caller put on the request), SharePoint's method override, and the body.
    /// </summary>
    public static class HttpHelper
    {
        public static byte[] SendODataJsonRequest(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Dictionary<string, string> headers, string mode)
        {
            return Send(uri, method, requestContent, request, authUtility, headers, true);
        }

        public static byte[] SendODataJsonRequestNew(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Dictionary<string, string> headers, string mode, PluginConfig config)
        {
            return Send(uri, method, requestContent, request, authUtility, headers, true);
        }

        public static byte[] SendODataJsonRequest(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Dictionary<string, string> headers = null)
        {
            return Send(uri, method, requestContent, request, authUtility, headers, true);
        }

        public static byte[] SendODataJsonRequestNew(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Dictionary<string, string> headers, string mode)
        {
            return Send(uri, method, requestContent, request, authUtility, headers, true);
        }

        public static byte[] SendODataJsonRequestNew(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Attach2Dynamics.SharePoint.Helper.Config config, Dictionary<string, string> headers, string mode)
        {
            return Send(uri, method, requestContent, request, authUtility, headers, true);
        }

        public static byte[] SendODataJsonRequestForTokens(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Attach2Dynamics.SharePoint.Helper.Config config)
        {
            return Send(uri, method, requestContent, request, authUtility, null, false);
        }

        public static byte[] SendODataJsonRequestForTokens(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Dictionary<string, string> headers, string mode)
        {
            return Send(uri, method, requestContent, request, authUtility, headers, false);
        }

        public static byte[] SendODataJsonRequestForTokens(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, IConfig config, Dictionary<string, string> headers, string mode)
        {
            return Send(uri, method, requestContent, request, authUtility, headers, false);
        }

        public static string SendHttpRequestUsingToken(HttpWebRequest request, byte[] requestContent)
        {
            return Encoding.UTF8.GetString(Send(request.RequestUri, request.Method, requestContent, request, null, null, false));
        }

        private static byte[] Send(Uri uri, string method, byte[] requestContent, HttpWebRequest request, SpoAuthUtility authUtility, Dictionary<string, string> headers, bool odata)
        {
            if (request == null)
                request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method == "MERGE" || method == "DELETE" ? "POST" : method;
            if (request.Method != method)
                request.Headers["X-HTTP-Method"] = method;
            if (odata && string.IsNullOrEmpty(request.Accept))
                request.Accept = "application/json;odata=verbose";
            if (odata && string.IsNullOrEmpty(request.ContentType) && request.Method != "GET")
                request.ContentType = "application/json;odata=verbose";
            if (authUtility != null)
            {
                request.CookieContainer = authUtility.Cookies;
                if (request.Method != "GET" && request.Headers["X-RequestDigest"] == null)
                    request.Headers.Add("X-RequestDigest", authUtility.GetRequestDigest());
            }
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                    request.Headers[header.Key] = header.Value;
            }
            if (request.Method != "GET")
            {
                request.ContentLength = requestContent == null ? 0 : requestContent.Length;
                if (requestContent != null && requestContent.Length > 0)
                {
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(requestContent, 0, requestContent.Length);
                }
            }
            using (WebResponse response = request.GetResponse())
            using (MemoryStream body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }
    }
}
