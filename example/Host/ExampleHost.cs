// Serves the example site on 127.0.0.1 through ASP.NET's own hosting (System.Web.Hosting) behind an
// HttpListener. It stands in for xsp4, which does not start on Debian's Mono 6.8 (a Mono.Security
// mismatch): mono example/bin/ExampleHost.exe example 8080
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace ExampleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            string port = args.Length > 1 ? args[1] : "8080";
            // Creates a separate AppDomain for the site, with virtual path "/" and physical root
            // root, and returns a proxy to the SiteHost created inside it, so each Process call
            // crosses into that domain.
            SiteHost site = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", root);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                // GetContext blocks until a request arrives, so this thread handles one request at
                // a time.
                HttpListenerContext context = listener.GetContext();
                string page = context.Request.Url.AbsolutePath.TrimStart('/');
                // "/Foo.aspx?id=3" becomes page "Foo.aspx" and query "id=3", and "/" becomes
                // Default.aspx. Only the rendered text reaches the client, always labelled as
                // UTF-8 HTML.
                byte[] body = Encoding.UTF8.GetBytes(site.Process(page == "" ? "Default.aspx" : page, context.Request.Url.Query.TrimStart('?')));
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>Lives in the site's AppDomain: one request at a time.</summary>
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// A null lease means the proxy held by Main never expires while the listener loop runs.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        public string Process(string page, string query)
        {
            StringWriter output = new StringWriter();
            Worker worker = new Worker(page, query, output);
            HttpRuntime.ProcessRequest(worker);
            // The request may finish on another thread, so this waits for EndOfRequest. After 60
            // seconds it returns whatever output has been written so far.
            worker.Ended.WaitOne(60000);
            return output.ToString();
        }
    }

    internal class Worker : SimpleWorkerRequest
    {
        public readonly ManualResetEvent Ended = new ManualResetEvent(false);

        public Worker(string page, string query, TextWriter output) : base(page, query, output) { }

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            // Signalled after the base call, so the output is complete before Process reads it.
            Ended.Set();
        }
    }
}
