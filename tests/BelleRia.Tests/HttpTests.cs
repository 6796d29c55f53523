/*
 * Exercises DoHttpPost and HttpHelper against Loopback, a local HttpListener that answers every
 * request with one fixed status, content type and body. Loopback also records the method, content
 * type, headers and body of the last request. Each test starts a Loopback, calls a client method
 * on its Url, and checks the returned text, image or exception together with what the server
 * recorded. Loopback records a request before it writes the answer, so once a client call returns,
 * the recorded fields hold that call's request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>
    /// An HttpListener on a free 127.0.0.1 port giving one fixed answer to every request and
    /// keeping the last request's method, content type, headers and body.
    /// </summary>
    internal class Loopback : IDisposable
    {
        /// <summary>
        /// Owned by the instance; Dispose closes it, which also ends the serving thread.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// Written by the serving thread for each request and overwritten by the next one; tests
        /// read them only after the client call has returned.
        /// </summary>
        public string Method, ContentType, Body;
        public NameValueCollection Headers;

        public Loopback(int status, string contentType, byte[] answer)
        {
            // Binding to port 0 lets the system choose a free port. The probe is stopped again so
            // that HttpListener can take that port under the prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // HttpListener prefixes must end with "/", which Url does.
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread, so an undisposed Loopback does not keep the test process alive.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // Closing the listener makes GetContext throw, and that ends the loop quietly.
                    try { c = _listener.GetContext(); } catch (Exception) { return; }
                    Method = c.Request.HttpMethod;
                    ContentType = c.Request.ContentType;
                    Headers = new NameValueCollection(c.Request.Headers);
                    // The body is always decoded as UTF-8, whatever charset the request declares.
                    using (StreamReader reader = new StreamReader(c.Request.InputStream, Encoding.UTF8)) Body = reader.ReadToEnd();
                    c.Response.StatusCode = status;
                    c.Response.ContentType = contentType;
                    // The same bytes go out for every request; status and content type are fixed
                    // per instance.
                    c.Response.OutputStream.Write(answer, 0, answer.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Plain-text shortcut: the answer string is sent as UTF-8 text.
        /// </summary>
        public Loopback(int status, string answer) : this(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(answer)) { }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class DoHttpPostTests
    {
        [Fact]
        public void PostsMessageAndForm()
        {
            using (Loopback server = new Loopback(200, "答复"))
            {
                // The string overload posts its argument as the raw body with content type
                // text/xml and returns the answer text.
                Assert.Equal("答复", DoHttpPost.DoPost("<a>报文</a>", server.Url));
                Assert.Equal(new[] { "POST", "text/xml", "<a>报文</a>" }, new[] { server.Method, server.ContentType, server.Body });

                // "二&c=3+4" checks that the dictionary overload escapes '&', '=' and '+'. Parsing
                // the body must give b back intact and no c field at all.
                Assert.Equal("答复", DoHttpPost.DoPost(new Dictionary<string, string> { { "a", "1" }, { "b", "二&c=3+4" } }, server.Url));
                NameValueCollection form = System.Web.HttpUtility.ParseQueryString(server.Body);
                Assert.Equal(new[] { "application/x-www-form-urlencoded", "1", "二&c=3+4", null }, new[] { server.ContentType, form["a"], form["b"], form["c"] });
            }
        }

        [Fact]
        public void FailuresComeBackEmptyAndOtherStatusesAsText()
        {
            using (Loopback server = new Loopback(500, "boom"))
            {
                // A 500 answer yields an empty string from both overloads rather than an
                // exception.
                Assert.Equal("", DoHttpPost.DoPost("<a/>", server.Url));
                Assert.Equal("", DoHttpPost.DoPost(new Dictionary<string, string>(), server.Url));
            }
            using (Loopback server = new Loopback(202, "queued"))
            {
                // A success status other than 200 comes back as a message built from the status
                // description, here "Accepted" for 202.
                Assert.Equal("POST failed. Received HTTP Accepted", DoHttpPost.DoPost("<a/>", server.Url));
            }
        }
    }

    public class HttpHelperTests
    {
        /// <summary>
        /// Post, Get and GetHeader are expected to return the answer line by line with
        /// Environment.NewLine after each line, so "\r\n" becomes NL and a trailing NL appears.
        /// PostHeader joins the lines with no separator at all.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        [Fact]
        public void CallsCarryBodyHeadersAndAnswer()
        {
            Dictionary<string, string> header = new Dictionary<string, string> { { "Authorization", "Bearer t" } };
            using (Loopback server = new Loopback(200, "第一行\r\nline2"))
            {
                Assert.Equal("第一行" + NL + "line2" + NL, HttpHelper.Post(server.Url, "x=值"));
                // Post sends form content type with a trailing semicolon and the body exactly as
                // given.
                Assert.Equal(new[] { "POST", "application/x-www-form-urlencoded;", "x=值" }, new[] { server.Method, server.ContentType, server.Body });

                Assert.Equal("第一行line2", HttpHelper.PostHeader(server.Url, "{\"a\":1}", header));
                // PostHeader sends JSON as UTF-8 and copies each dictionary entry into the request
                // headers.
                Assert.Equal(new[] { "application/json;charset=UTF-8", "Bearer t", "{\"a\":1}" }, new[] { server.ContentType, server.Headers["Authorization"], server.Body });

                Assert.Equal("第一行" + NL + "line2" + NL, HttpHelper.Get(server.Url));
                Assert.Equal("GET", server.Method);

                // GetHeader takes a second string argument (empty here) before the header
                // dictionary, and the headers must still arrive.
                Assert.Equal("第一行" + NL + "line2" + NL, HttpHelper.GetHeader(server.Url, "", header));
                Assert.Equal("Bearer t", server.Headers["Authorization"]);
            }
        }

        [Fact]
        public void PostImageReadsPicture()
        {
            byte[] png;
            // A 3×2 PNG built in memory serves as the answer; its size read back proves PostImage
            // decoded the picture.
            using (Bitmap bitmap = new Bitmap(3, 2))
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            using (Loopback server = new Loopback(200, "image/png", png))
            using (Image image = HttpHelper.PostImage(server.Url, "{\"scene\":\"a=1\"}", new Dictionary<string, string> { { "X-Key", "k" } }))
            {
                Assert.Equal(new Size(3, 2), image.Size);
                // The JSON body is sent unchanged, '=' included, and the custom header arrives.
                Assert.Equal(new[] { "{\"scene\":\"a=1\"}", "k" }, new[] { server.Body, server.Headers["X-Key"] });
            }
        }

        [Fact]
        public void ErrorsThrowOrComeBackEmptyOrNull()
        {
            using (Loopback server = new Loopback(500, "boom"))
            {
                // On a 500 answer, Post, Get and GetHeader throw WebException, while PostHeader
                // returns "" and PostImage returns null.
                Assert.Throws<WebException>(() => HttpHelper.Post(server.Url, "x=1"));
                Assert.Throws<WebException>(() => HttpHelper.Get(server.Url));
                Assert.Throws<WebException>(() => HttpHelper.GetHeader(server.Url));
                Assert.Equal("", HttpHelper.PostHeader(server.Url, "{}"));
                Assert.Null(HttpHelper.PostImage(server.Url, "{}"));
                // Content-Type is a restricted header for HttpWebRequest, so putting it in the
                // header dictionary raises ArgumentException instead of being sent.
                Assert.Throws<ArgumentException>(() => HttpHelper.PostHeader(server.Url, "{}", new Dictionary<string, string> { { "Content-Type", "text/plain" } }));
            }
            using (Loopback server = new Loopback(200, "application/json", Encoding.UTF8.GetBytes("{\"errcode\":1}")))
            {
                // A 200 answer with a JSON content type is taken as an error reply and gives null
                // instead of an image.
                Assert.Null(HttpHelper.PostImage(server.Url, "{}"));
            }
            using (Loopback server = new Loopback(200, "not an image"))
            {
                // A 200 text answer that is not image data surfaces as ArgumentException.
                Assert.Throws<ArgumentException>(() => HttpHelper.PostImage(server.Url, "{}"));
            }
        }
    }
}
