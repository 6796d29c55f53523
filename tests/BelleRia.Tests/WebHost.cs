// Calls the library as a page does: inside an ASP.NET request, with a session, in the test site.
//
//   T         Web.Get(url, () => value, session...)         runs the body, returns its value
//   WebResult Web.Run(url, () => { ... }, session...)       runs the body, returns the response
//                                                           (Status, Location, Output, Value)
//   WebResult Web.Send(url, post, headers, body, session...) the same with request headers
//             ("Name", "value", ...) and, when post is not null, as a POST of that body
//             (form-urlencoded unless a "Content-Type" header says otherwise)
//   url: "/Dir/Page.aspx?a=1", the request's RawUrl; session: "UserID", 1L, "DBAccessID", 2L, ...
//
// The site is an application host (System.Web.Hosting.ApplicationHost) over the run's site folder
// (SqlServerFixture.SiteDir), whose Web.config (from web/Web.config) points ConnectionString at
// the SQL Server stand-in and maps every path to PageHandler. Each call is one request through
// HttpRuntime.ProcessRequest, whose handler fills the session and runs the body. The body runs in
// the site's AppDomain: it must capture nothing (constants, static methods; Db works there too)
// and return a serializable value. An exception in it (an xunit assertion too) is thrown here as
// PageException with the original type, message and stack. Response.Redirect ends the body and
// shows as Status 302 and Location; Server.Transfer/Execute writes "page:" + path to Output.
// Test classes that use it go in [Collection("Web")]: requests one at a time, one site and one
// stand-in for the run (SqlServerFixture starts it and stops it at the end). As in a running
// application, what the library keeps in statics or HttpRuntime.Cache outlives a request.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Xunit;

namespace BelleRia.Tests
{
    [CollectionDefinition("Web")]
    public class WebCollection : ICollectionFixture<SqlServerFixture> { }

    [Serializable]
    public class WebResult
    {
        public object Value;
        public int Status = 200;
        public string Location;
        public string Output;
        public string Error, ErrorStack;
    }

    [Serializable]
    public class PageException : Exception
    {
        private readonly string stack;
        public PageException(string message, string stack) : base(message) { this.stack = stack; }
        protected PageException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        public override string StackTrace { get { return stack; } }
    }

    public static class Web
    {
        private static readonly object gate = new object();
        private static WebHost host;
        private static int hostPort;

        public static T Get<T>(string url, Func<T> body, params object[] session)
        {
            return (T)Send(url, null, null, body, session).Value;
        }

        public static WebResult Run(string url, Action body, params object[] session)
        {
            return Send(url, null, null, body, session);
        }

        public static WebResult Send(string url, string post, string[] headers, Delegate body, params object[] session)
        {
            WebResult result;
            lock (gate)
            {
                SqlServerFixture.Start();
                if (host == null || hostPort != SqlServerFixture.Port)
                {
                    host = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", SqlServerFixture.SiteDir);
                    host.Init(SqlServerFixture.Port, SqlServerFixture.SiteDir);
                    hostPort = SqlServerFixture.Port;
                }
                result = host.Process(url, post, headers ?? new string[0], body, session);
            }
            if (result.Error != null)
                throw new PageException(result.Error, result.ErrorStack);
            return result;
        }
    }

    /// <summary>Lives in the site's AppDomain: runs one request at a time.</summary>
    public class WebHost : MarshalByRefObject
    {
        internal static Delegate Body;
        internal static object[] Session;
        internal static WebResult Result;

        public override object InitializeLifetimeService() { return null; }

        public void Init(int port, string siteDir)
        {
            SqlServerFixture.Port = port;
            SqlServerFixture.SiteDir = siteDir;
        }

        public WebResult Process(string url, string post, string[] headers, Delegate body, object[] session)
        {
            int q = url.IndexOf('?');
            string page = (q < 0 ? url : url.Substring(0, q)).TrimStart('/');
            StringWriter output = new StringWriter();
            Body = body;
            Session = session;
            Result = new WebResult();
            Worker worker = new Worker(page, q < 0 ? "" : url.Substring(q + 1), output, post, headers, Result);
            HttpRuntime.ProcessRequest(worker);
            if (!worker.Ended.WaitOne(120000))
                throw new TimeoutException("no end of request for " + url);
            Result.Output = output.ToString();
            return Result;
        }
    }

    /// <summary>Every path of the site: fills the session, runs the body. A Page, as Mono's
    /// Server.Transfer hands on to pages only.</summary>
    public class PageHandler : System.Web.UI.Page, IRequiresSessionState
    {
        public override void ProcessRequest(HttpContext context)
        {
            if (context.Items["page"] != null)
            {
                context.Response.Write("page:" + context.Request.Path);
                return;
            }
            context.Items["page"] = context.Request.Path;
            for (int i = 0; i + 1 < WebHost.Session.Length; i += 2)
                context.Session[(string)WebHost.Session[i]] = WebHost.Session[i + 1];
            try
            {
                WebHost.Result.Value = WebHost.Body.DynamicInvoke();
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                if (inner is ThreadAbortException)
                    throw;
                WebHost.Result.Error = inner.GetType().FullName + ": " + inner.Message;
                WebHost.Result.ErrorStack = inner.StackTrace;
            }
        }
    }

    /// <summary>The request as the site sees it, and what the response sends back.</summary>
    internal class Worker : SimpleWorkerRequest
    {
        public readonly ManualResetEvent Ended = new ManualResetEvent(false);
        private readonly byte[] post;
        private readonly string[] headers;
        private readonly WebResult result;
        private readonly string page, query;

        public Worker(string page, string query, TextWriter output, string post, string[] headers, WebResult result)
            : base(page, query, output)
        {
            this.page = page;
            this.query = query;
            this.post = post == null ? null : Encoding.UTF8.GetBytes(post);
            this.headers = headers;
            this.result = result;
        }

        public override string GetUriPath() { return "/" + page; }
        public override string GetFilePath() { return "/" + page; }
        public override string GetPathInfo() { return ""; }
        public override string GetRawUrl() { return "/" + page + (query == "" ? "" : "?" + query); }
        public override string GetServerVariable(string name) { return null; }
        public override string GetHttpVerbName() { return post == null ? "GET" : "POST"; }
        /// <summary>A request header "HTTPS" makes the request one over HTTPS.</summary>
        public override bool IsSecure() { return Array.IndexOf(headers, "HTTPS") >= 0; }

        public override string GetKnownRequestHeader(int index)
        {
            if (post != null && index == HeaderContentLength)
                return post.Length.ToString();
            for (int i = 0; i + 1 < headers.Length; i += 2)
                if (GetKnownRequestHeaderIndex(headers[i]) == index)
                    return headers[i + 1];
            if (post != null && index == HeaderContentType)
                return "application/x-www-form-urlencoded";
            return base.GetKnownRequestHeader(index);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            System.Collections.Generic.List<string[]> list = new System.Collections.Generic.List<string[]>();
            for (int i = 0; i + 1 < headers.Length; i += 2)
                if (GetKnownRequestHeaderIndex(headers[i]) < 0)
                    list.Add(new[] { headers[i], headers[i + 1] });
            return list.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return post; }
        public override bool IsEntireEntityBodyIsPreloaded() { return post != null; }
        public override int GetTotalEntityBodyLength() { return post == null ? 0 : post.Length; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            result.Status = statusCode;
            base.SendStatus(statusCode, statusDescription);
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderLocation)
                result.Location = value;
            base.SendKnownResponseHeader(index, value);
        }

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            Ended.Set();
        }
    }
}
