// A plain stand-in for the WeChat service for this project's tests, not the WeChat service.
// On an HttpListener at a 127.0.0.1 address it answers only the two requests that
// HttpHelper.CreateSaveQRCodeNew makes:
//   GET  /cgi-bin/token?...                     a new token: {"access_token":"...","expires_in":7200}
//   POST /wxa/getwxacodeunlimit?access_token=T  for a T it issued, a PNG of a QR code holding
//        "page?scene" of the posted JSON; for any other T, {"errcode":40001,"errmsg":"..."},
//        and for a scene over 32 characters, {"errcode":40169,"errmsg":"..."}.
// It keeps the tokens it issued and the token, page and scene of every code request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace Weixin
{
    public class WeixinStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        /// <summary>
        /// Tokens answered to token requests, in order.
        /// </summary>
        public readonly List<string> Issued = new List<string>();

        /// <summary>
        /// One { token, page, scene } for every code request, in order.
        /// </summary>
        public readonly List<string[]> CodeRequests = new List<string[]>();

        /// <summary>
        /// Starts listening at baseUrl, e.g. "http://127.0.0.1:38571".
        /// </summary>
        public WeixinStub(string baseUrl)
        {
            _listener.Prefixes.Add(baseUrl.TrimEnd('/') + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/cgi-bin/token")
            {
                string token;
                lock (Issued)
                {
                    token = "stub-token-" + (Issued.Count + 1);
                    Issued.Add(token);
                }
                Write(context, "application/json", Encoding.UTF8.GetBytes("{\"access_token\":\"" + token + "\",\"expires_in\":7200}"));
            }
            else if (path == "/wxa/getwxacodeunlimit")
            {
                string token = context.Request.QueryString["access_token"];
                JObject body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
                string page = (string)body["page"];
                string scene = (string)body["scene"];
                bool known;
                lock (Issued)
                {
                    CodeRequests.Add(new[] { token, page, scene });
                    known = Issued.Contains(token);
                }
                if (scene != null && scene.Length > 32)
                {
                    Write(context, "application/json", Encoding.UTF8.GetBytes("{\"errcode\":40169,\"errmsg\":\"invalid length for scene\"}"));
                }
                else if (known)
                {
                    byte[] png = PngByteQRCodeHelper.GetQRCode(page + "?" + scene, QRCodeGenerator.ECCLevel.M, 8);
                    Write(context, "image/png", png);
                }
                else
                {
                    Write(context, "application/json", Encoding.UTF8.GetBytes("{\"errcode\":40001,\"errmsg\":\"invalid credential, access_token is invalid\"}"));
                }
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static void Write(HttpListenerContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Close();
            _thread.Join(5000);
        }
    }
}
