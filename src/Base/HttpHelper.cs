/*
 * Sends POST and GET requests, logging each URL and reply via the shared dbLog after MaskSecret
 * hides secret and access_token values, and builds an image by fetching a token and posting to an
 * image endpoint. Any method given an https URL first rewrites process-wide ServicePointManager
 * settings and forces HTTP/1.0, so those settings stay in force for later requests. Failures
 * differ by method: Post, Get and GetHeader log and rethrow, PostHeader returns an empty string,
 * and PostImage returns null. CreateSaveQRCodeNew caches the token in the static ACCESS_TOKEN and
 * retries once with a fresh token.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BelleRia.Log;
using System.Drawing;
using Newtonsoft.Json;

namespace BelleRia.Base
{
    public class HttpHelper
    {
        /// <summary>
        /// One DBLogger shared by every static method here.
        /// </summary>
        private static ILogger dbLog = new DBLogger();
        /// <summary>
        /// Static, so one token is shared by all callers in the process. CreateSaveQRCodeNew fills
        /// it and treats an empty value as meaning no token yet.
        /// </summary>
        public static string ACCESS_TOKEN { get; set; }
        /// <summary>
        /// Shape of the token reply for JsonConvert. Only access_token is read, and fields absent
        /// from the reply keep their defaults.
        /// </summary>
        public class AccessToken
        {
            public string access_token { get; set; }
            public int expires_in { get; set; }
            public int errcode { get; set; }
            public string errmsg { get; set; }
        }

        #region 添加请求

        /// <summary>
        /// HTTP POST方式请求数据
        /// </summary>
        /// <param name="url">URL.</param>
        /// <param name="postdata">POST的数据</param>
        /// <returns></returns>
        public static string Post(string url, string postdata, string contentType = "")
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpResponse = null;
            try
            {
                dbLog.LogMessage("请求,url:" + MaskSecret(url) + ",postdata：" + MaskSecret(postdata));
                // A new container is made per call, so no cookies carry over between calls. After
                // the reply, the cookies it stored for the request URI are copied onto the
                // response.
                CookieContainer cookieContainer = new CookieContainer();
                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    // These ServicePointManager properties are static and process-wide. Once any
                    // https call runs, requests made after it use TLS 1.2 only, check certificate
                    // revocation, and get a default limit of 100 connections.
                    System.Net.ServicePointManager.Expect100Continue = true;
                    System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                    System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                    // The callback accepts a certificate only when the platform reported no SSL
                    // policy errors, so a name mismatch or an untrusted chain fails the request.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                    // HTTPS requests are sent as HTTP/1.0; plain http keeps the default version.
                    httpWebRequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                }
                else
                {
                    httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                }
                httpWebRequest.Method = "POST";
                // An empty contentType selects form encoding; otherwise the caller's value is used
                // unchanged.
                httpWebRequest.ContentType = contentType != "" ? contentType : "application/x-www-form-urlencoded;";
                byte[] postdatabyte = Encoding.UTF8.GetBytes(postdata);
                httpWebRequest.ContentLength = postdatabyte.Length;
                // Redirects are not followed: a 3xx reply comes back as the response, and its body
                // is what is returned.
                httpWebRequest.AllowAutoRedirect = false;
                httpWebRequest.CookieContainer = cookieContainer;
                httpWebRequest.KeepAlive = true;
                // The body must be written in full, matching ContentLength, and the stream closed
                // before GetResponse.
                Stream stream = httpWebRequest.GetRequestStream();
                stream.Write(postdatabyte, 0, postdatabyte.Length);
                stream.Close();
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                httpResponse.Cookies = httpWebRequest.CookieContainer.GetCookies(httpWebRequest.RequestUri);
                Stream responseStream = httpResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
                StringBuilder stringBuilder = new StringBuilder();
                string text;
                // ReadLine drops line endings and each line gets Environment.NewLine back, so
                // "a\nb" returns "a\r\nb\r\n" on Windows. Any non-empty reply therefore ends with
                // a newline.
                while ((text = streamReader.ReadLine()) != null)
                {
                    stringBuilder.Append(text + Environment.NewLine);
                }
                streamReader.Close();
                responseStream.Close();
                // The reply is logged after masking, just before it is returned.
                dbLog.LogMessage("请求,url:" + MaskSecret(url) + ",postdata：" + MaskSecret(stringBuilder.ToString()));
                return stringBuilder.ToString();
            }
            catch (Exception ex)
            {
                dbLog.LogMessage("请求异常:" + ex.Message);
                // The error is logged and then rethrown, unlike PostHeader, which answers "".
                throw ex;
            }
        }

        /// <summary>
        /// HTTP POST方式请求数据
        /// </summary>
        /// <param name="url">URL.</param>
        /// <param name="json">POST的数据</param>
        /// <param name="dic">默认为NULL  例如：string key = "Authorization";string value = "Bearer " + ACCESS_TOKEN;</param>
        /// <returns></returns>
        public static string PostHeader(string url, string json, Dictionary<string, string> dic = null)
        {

            // Only the URL is logged here; the JSON body and the reply are not.
            dbLog.LogMessage("请求,url:" + MaskSecret(url));
            HttpWebRequest httpWebRequest;
            // Everything up to the try runs outside it, so a bad URL or a null json throws to the
            // caller instead of returning an empty string.
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.ProtocolVersion = System.Net.HttpVersion.Version10;
            }
            else
            {
                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            }
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json;charset=UTF-8";

            if (dic != null && dic.Count != 0)
            {
                foreach (var item in dic)
                {
                    // Headers.Add throws ArgumentException for headers HttpWebRequest sets through
                    // its own properties, such as Content-Type or Host. That also happens outside
                    // the try.
                    httpWebRequest.Headers.Add(item.Key, item.Value);
                }
            }

            byte[] data = Encoding.UTF8.GetBytes(json);
            httpWebRequest.ContentLength = data.Length;
            string result = "";

            try
            {
                using (Stream reqStream = httpWebRequest.GetRequestStream())
                {
                    reqStream.Write(data, 0, data.Length);
                    reqStream.Close();
                }

                //获取服务器返回的HttpResponse对象
                HttpWebResponse webResp = (HttpWebResponse)httpWebRequest.GetResponse();

                Stream respStream = webResp.GetResponseStream();

                string str;

                using (StreamReader streamReader = new StreamReader(respStream, Encoding.UTF8))
                {
                    // Lines are joined with no separator, so "a\nb" comes back as "ab", unlike
                    // Post and Get, which keep a newline per line.
                    while ((str = streamReader.ReadLine()) != null)
                    {
                        result += str;
                    }
                }
            }
            catch (Exception ex)
            {
                // On a network or HTTP error the error is logged and the result is empty.
                result = "";
                dbLog.LogMessage("请求异常:" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// HTTP POST方式请求数据，返回图片
        /// </summary>
        /// <param name="url">URL.</param>
        /// <param name="json">POST的数据</param>
        /// <param name="dic">默认为NULL  例如：string key = "Authorization";string value = "Bearer " + ACCESS_TOKEN;</param>
        /// <returns></returns>
        public static Image PostImage(string url, string json, Dictionary<string, string> dic = null)
        {
            // The request setup is the same as PostHeader, but the reply is treated as image bytes
            // unless it declares a JSON content type.
            dbLog.LogMessage("请求,url:" + MaskSecret(url));
            HttpWebRequest httpWebRequest;
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.ProtocolVersion = System.Net.HttpVersion.Version10;
            }
            else
            {
                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            }
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json;charset=UTF-8";

            if (dic != null && dic.Count != 0)
            {
                foreach (var item in dic)
                {
                    httpWebRequest.Headers.Add(item.Key, item.Value);
                }
            }

            byte[] data = Encoding.UTF8.GetBytes(json);
            httpWebRequest.ContentLength = data.Length;
            string result = "";
            byte[] byteArray = null;

            try
            {
                using (Stream reqStream = httpWebRequest.GetRequestStream())
                {
                    reqStream.Write(data, 0, data.Length);
                    reqStream.Close();
                }

                //获取服务器返回的HttpResponse对象
                HttpWebResponse webResp = (HttpWebResponse)httpWebRequest.GetResponse();

                Stream respStream = webResp.GetResponseStream();

                // A JSON content type means the endpoint answered with an object instead of an
                // image. Its text is logged with the request body, and byteArray stays null.
                if (respStream == null || (webResp.ContentType != null && webResp.ContentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    string str;

                    using (StreamReader streamReader = new StreamReader(respStream, Encoding.UTF8))
                    {
                        while ((str = streamReader.ReadLine()) != null)
                        {
                            result += str;
                        }
                    }
                    dbLog.LogMessage("生成二维码失败,data:" + json + "；Result:" + result);
                }
                else
                {
                    // Any other content type is read to the end as raw bytes.
                    byteArray = StreamToBytes(respStream);
                }
                // Any exception in the try, such as the WebException GetResponse throws for an
                // HTTP error status, is swallowed without logging and leaves byteArray null.
                webResp.Close();

            }
            catch (Exception ex)
            {

            }
            // Null bytes give a null Image. Otherwise Image.FromStream decodes them here, outside
            // the try, so bytes that are not an image throw ArgumentException to the caller.
            Image img = byteArray == null ? null : ByteArrayConvertToImage(byteArray);
            return img;
        }

        /// <summary>
        /// Returns true only when an image was obtained and saved to path as JPEG; no image, or any
        /// exception, gives false. The token cached in ACCESS_TOKEN is reused across calls, and a
        /// null image triggers one token refresh and one retry.
        /// </summary>
        public static bool CreateSaveQRCodeNew(string path, string page, string scene)
        {

            try
            {
                //小程序AppID
                string appId = "YOUR_APP_ID";

                //小程序的唯一凭证密钥
                string appSecret = "YOUR_APP_SECRET";
                //微信接口地址，取配置 WeixinApiUrl，默认 https://api.weixin.qq.com
                string apiUrl = System.Configuration.ConfigurationSettings.AppSettings["WeixinApiUrl"] ?? "https://api.weixin.qq.com";
                // string.Format fills {0} and {1} with the app id and secret; the token goes into
                // {0} of codeUrl.
                string tokenUrl = apiUrl + "/cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}";
                string codeUrl = apiUrl + "/wxa/getwxacodeunlimit?access_token={0}";
                Image img = null;
                // The page and scene sent are the ones given; the flags are fixed values.
                Dictionary<string, object> body = new Dictionary<string, object>();
                body.Add("page", page);
                body.Add("scene", scene);
                body.Add("check_path", false);
                body.Add("env_version", "trial");

                // The body is a JSON object with keys page, scene, check_path and env_version. A
                // null page or scene is serialized as null.
                string json = JsonConvert.SerializeObject(body);

                // A token is fetched only when none is cached. Get rethrows on failure, which
                // lands in the catch below and returns false.
                if (String.IsNullOrEmpty(HttpHelper.ACCESS_TOKEN))
                {
                    string resultAccess = HttpHelper.Get(string.Format(tokenUrl, appId, appSecret));

                    AccessToken accessToken = JsonConvert.DeserializeObject<AccessToken>(resultAccess);
                    // A reply without access_token, such as an error object, stores "", so the
                    // next call fetches again.
                    HttpHelper.ACCESS_TOKEN = accessToken != null && accessToken.access_token != null ? accessToken.access_token : "";
                }
                img = HttpHelper.PostImage(string.Format(codeUrl, HttpHelper.ACCESS_TOKEN), json);
                // A null image is taken to mean the cached token may be stale, so a fresh one is
                // fetched unconditionally and the post is tried once more. A second null returns
                // false.
                if (img == null)
                {
                    string result = HttpHelper.Get(string.Format(tokenUrl, appId, appSecret));
                    AccessToken ac = JsonConvert.DeserializeObject<AccessToken>(result);
                    HttpHelper.ACCESS_TOKEN = ac != null && ac.access_token != null ? ac.access_token : "";
                    img = HttpHelper.PostImage(string.Format(codeUrl, HttpHelper.ACCESS_TOKEN), json);
                }

                if (img != null)
                {
                    // The image is copied into a new Bitmap before saving.
                    Bitmap bt = new Bitmap(img);
                    // Always saved as JPEG, whatever extension path has. Save throws if the folder
                    // does not exist, and that returns false.
                    bt.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                else
                {
                    return false;
                }


            }
            catch (Exception ex)
            {
                // Any failure, including one from Get, which rethrows, gives false.
                return false;
            }
            return true;
        }

        /// <summary>
        /// HTTP GET方式请求数据.
        /// </summary>
        /// <param name="url">URL.</param>
        /// <returns></returns>
        public static string Get(string url, string contentType = "")
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpResponse = null;
            try
            {

                dbLog.LogMessage("请求,url:" + MaskSecret(url));
                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    System.Net.ServicePointManager.Expect100Continue = true;
                    System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                    System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                    httpWebRequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                }
                else
                {
                    httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                }
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = contentType != "" ? contentType : "text/html;charset=UTF-8";
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Stream responseStream = httpResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
                StringBuilder stringBuilder = new StringBuilder();
                string text;
                while ((text = streamReader.ReadLine()) != null)
                {
                    stringBuilder.Append(text + Environment.NewLine);
                }
                streamReader.Close();
                dbLog.LogMessage("响应报文:" + MaskSecret(stringBuilder.ToString()));
                return stringBuilder.ToString();
            }
            catch (Exception ex)
            {
                dbLog.LogMessage("请求异常:" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// HTTP GET方式请求数据.
        /// </summary>
        /// <param name="url">URL.</param>
        /// <returns></returns>
        public static string GetHeader(string url, string contentType = "", Dictionary<string, string> header = null)
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpResponse = null;
            try
            {
                dbLog.LogMessage("请求,url:" + MaskSecret(url));
                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    System.Net.ServicePointManager.Expect100Continue = true;
                    System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                    System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                    httpWebRequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                }
                else
                {
                    httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                }
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = contentType != "" ? contentType : "text/html;charset=UTF-8";

                if (header != null && header.Count != 0)
                {
                    foreach (var item in header)
                    {
                        httpWebRequest.Headers.Add(item.Key, item.Value);
                    }
                }

                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Stream responseStream = httpResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
                StringBuilder stringBuilder = new StringBuilder();
                string text;
                while ((text = streamReader.ReadLine()) != null)
                {
                    stringBuilder.Append(text + Environment.NewLine);
                }
                streamReader.Close();
                dbLog.LogMessage("响应报文:" + MaskSecret(stringBuilder.ToString()));
                return stringBuilder.ToString();
            }
            catch (Exception ex)
            {
                dbLog.LogMessage("请求异常:" + ex.Message);
                throw ex;
            }
        }


        /// <summary>
        /// Reads one byte at a time until ReadByte returns -1, so it works on network streams whose
        /// Length is unavailable. The stream is left open and positioned at its end.
        /// </summary>
        public static byte[] StreamToBytes(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            int temp = stream.ReadByte();
            while (temp != -1)
            {
                bytes.Add((byte)temp);
                temp = stream.ReadByte();
            }
            return bytes.ToArray();
        }

        public static Image ByteArrayConvertToImage(byte[] buffer)
        {
            // GDI+ needs its source stream for the whole lifetime of the image, so the stream is
            // left open for the returned Image.
            return Image.FromStream(new MemoryStream(buffer));
        }

        /// <summary>
        /// The first pattern, case-insensitive, replaces what follows secret= or access_token= up
        /// to the next &amp; or whitespace: "appid=a&amp;secret=xyz" becomes
        /// "appid=a&amp;secret=***". The second, case-sensitive, blanks a JSON string value:
        /// {"access_token":"abc","expires_in":7200} becomes
        /// {"access_token":"***","expires_in":7200}. Null or empty text is returned as is.
        /// </summary>
        private static string MaskSecret(string text)
        {
            if (String.IsNullOrEmpty(text))
                return text;
            text = Regex.Replace(text, "(secret=|access_token=)[^&\\s]*", "$1***", RegexOptions.IgnoreCase);
            return Regex.Replace(text, "(\"access_token\"\\s*:\\s*\")[^\"]*", "$1***");
        }

        #endregion
    }
}
