// Stand-in for SharePoint Online REST (the /_api endpoints the products call, in verbose OData) and for its sign-in:
// Azure AD tenant discovery and OAuth tokens (SOLRALIA_LOGIN_URL points here too) and the claims sign-in of
// SpoAuthUtility (extSTS.srf, FedAuth cookies, request digest). All state is in memory (State.cs). It listens on
// 127.0.0.1 only; GET /_state dumps the state, PUT /_state replaces it, POST /_admin/expire expires every access token.
// The same server stands in for Dropbox's upload and Azure Blob storage (Storage.cs).
//
//   SharePoint PORT CLIENT_ID CLIENT_SECRET USER PASSWORD [STATE.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solralia.Stubs.SharePoint
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: SharePoint PORT CLIENT_ID CLIENT_SECRET USER PASSWORD [STATE.json]");
                return 2;
            }
            var server = new Server(int.Parse(args[0]), args[1], args[2], args[3], args[4]);
            if (args.Length > 5)
                server.State = JsonConvert.DeserializeObject<State>(File.ReadAllText(args[5]));
            server.Start();
            Console.WriteLine("SharePoint stand-in listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>An error SharePoint answers as {error:{code,message:{value}}} with its status code.</summary>
    public class SpError : Exception
    {
        public readonly int Status;
        public readonly string Code;

        public SpError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    /// <summary>One request: its method (after X-HTTP-Method), path and body, and where in the state it lands.</summary>
    public class Call
    {
        public HttpListenerRequest Request;
        public HttpListenerResponse Response;
        public string Method;
        public string Path;
        public string Body;
        public byte[] Bytes;
        public State State;
        public Site Site;
        public Web Web;
        public int Status = 200;

        public JObject Json
        {
            get { return string.IsNullOrEmpty(Body) ? new JObject() : JObject.Parse(Body); }
        }
    }

    public class Server
    {
        public State State = new State();
        public readonly int Port;
        public readonly string ClientId, ClientSecret, UserName, Password;
        private readonly HttpListener listener = new HttpListener();

        public Server(int port, string clientId, string clientSecret, string userName, string password)
        {
            Port = port;
            ClientId = clientId;
            ClientSecret = clientSecret;
            UserName = userName;
            Password = password;
            listener.Prefixes.Add(Url + "/");
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Handle(context); }
                    catch (Exception ex) { Console.WriteLine(context.Request.Url.PathAndQuery + ": " + ex.Message); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var call = new Call { Request = context.Request, Response = context.Response };
            try
            {
                call.Method = context.Request.Headers["X-HTTP-Method"] ?? context.Request.HttpMethod;
                call.Path = Regex.Replace(context.Request.Url.AbsolutePath, "/{2,}", "/");
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    call.Bytes = body.ToArray();
                }
                call.Body = Encoding.UTF8.GetString(call.Bytes);

                if (call.Path == "/_state" && call.Method == "GET")
                    Write(call, 200, "application/json", JsonConvert.SerializeObject(State, Formatting.Indented));
                else if (call.Path == "/_state" && call.Method == "PUT")
                {
                    State = JsonConvert.DeserializeObject<State>(call.Body);
                    Write(call, 200, "application/json", "{}");
                }
                else if (call.Path == "/_admin/expire" && call.Method == "POST")
                {
                    State.Tokens.ForEach(t => t.Expired = true);
                    Write(call, 200, "application/json", "{\"expired\":" + State.Tokens.Count + "}");
                }
                else if (!SignIn.Handle(this, call) && !Storage.Handle(this, call))
                    Api.Handle(this, call);
            }
            catch (SpError error)
            {
                Fail(call, error.Status, error.Code, error.Message);
            }
            catch (Exception ex)
            {
                Fail(call, 500, "-2146233088, " + ex.GetType().FullName, ex.Message);
            }
        }

        public static void Fail(Call call, int status, string code, string message)
        {
            var error = new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = new JObject { ["lang"] = "en-US", ["value"] = message } } };
            Write(call, status, "application/json;odata=verbose;charset=utf-8", error.ToString(Formatting.None));
        }

        public static void Write(Call call, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            call.Response.StatusCode = status;
            call.Response.ContentType = contentType;
            call.Response.ContentLength64 = bytes.Length;
            Console.WriteLine(call.Method + " " + call.Request.Url.PathAndQuery + " -> " + status + (status >= 400 ? " " + body : ""));
            call.Response.OutputStream.Write(bytes, 0, bytes.Length);
            call.Response.Close();
        }
    }
}
