/*
 * Posts a request body to a URL and returns the reply text, with two overloads: one sends a string
 * as-is with a text/xml content type, the other form-encodes key/value pairs. Each builds an
 * HttpWebRequest and writes UTF-8 bytes, with their count set as ContentLength before the stream
 * is opened, then reads the whole reply. Exceptions inside the try are logged through the static
 * logger_Err shared by both overloads, and the caller gets an empty string.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using BelleRia.Log;

namespace BelleRia.Base
{
    /// <summary>
    /// 处理Http请求
    /// </summary>
    public class DoHttpPost
    {
        /// <summary>
        /// Post方式发送报文
        /// </summary>
        /// <param name="json">post报文串</param>
        /// <param name="url">请求地址</param>
        /// <returns>返回的报文串</returns>
        public static string DoPost(string json, string url)
        {
            string strResult = "";
            // ContentLength must be the UTF-8 byte count, not json.Length: "中" is one char but
            // three bytes. A null json throws here, before the try, so that exception reaches the
            // caller unlogged.
            byte[] data = Encoding.UTF8.GetBytes(json);
            try
            {
                //构造HttpRequest对象
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
                webReq.Method = "POST";
                webReq.ContentLength = data.Length;
                //http协议的ContentType参数为text/xml类型
                webReq.ContentType = "text/xml";

                // The body is fully written and its stream closed before GetResponse is called.
                using (Stream reqStream = webReq.GetRequestStream())
                {
                    //将json串传输到服务器
                    reqStream.Write(data, 0, data.Length);
                }

                //获取服务器返回的HttpResponse对象
                HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse();

                // GetResponse throws WebException for error statuses, so this branch only sees
                // other non-200 codes. A 204 reply, for example, gives the text "POST failed.
                // Received HTTP NoContent" as the result instead of a body.
                if (webResp.StatusCode != HttpStatusCode.OK)
                {
                    string message = String.Format("POST failed. Received HTTP {0}",
                                       webResp.StatusCode);
                    strResult = message;
                }
                else
                {

                    Stream respStream = webResp.GetResponseStream();
                    StreamReader respReader = new StreamReader(respStream);
                    strResult = respReader.ReadToEnd();
                    respReader.Close();
                    respStream.Close();
                }
                // Closing the response releases its connection for reuse.
                webResp.Close();
            }
            catch (WebException webEx)
            {
                // A failure gives an empty string, not the error text; the error is logged.
                strResult = "";
                logger_Err.LogException("NC远程接口调用失败，URL：" + url, webEx);
            }
            catch (Exception ex)
            {
                strResult = "";
                logger_Err.LogException("NC远程接口调用失败，URL：" + url, ex);
            }
            return strResult;
        }

        /// <summary>
        /// Post方式发送报文
        /// </summary>
        /// <param name="dic">post报文串</param>
        /// <param name="url">请求地址</param>
        /// <returns>返回的报文串</returns>
        public static string DoPost(Dictionary<string,string> dic, string url)
        {
            string strResult = "";
            try
            {
                //构造HttpRequest对象
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
                webReq.Method = "POST";
                webReq.ContentType = "application/x-www-form-urlencoded";


                StringBuilder builder = new StringBuilder();
                int i = 0;
                // Keys and values are URL encoded (UTF-8), so '&', '=', '+' and non-ASCII characters
                // reach the server as they are.
                foreach (var item in dic)
                {
                    // i counts the pairs already written, so "&" goes only between them: {a:1,
                    // b:2} gives "a=1&b=2". An empty dictionary sends an empty body with
                    // ContentLength 0.
                    if (i > 0)
                        builder.Append("&");
                    builder.AppendFormat("{0}={1}", System.Web.HttpUtility.UrlEncode(item.Key), System.Web.HttpUtility.UrlEncode(item.Value));
                    i++;
                }
                byte[] data = Encoding.UTF8.GetBytes(builder.ToString());
                webReq.ContentLength = data.Length;
                webReq.KeepAlive = true;
                // Redirects are followed here, unlike HttpHelper.Post, which turns them off.
                webReq.AllowAutoRedirect = true;

                using (Stream reqStream = webReq.GetRequestStream())
                {
                    //将json串传输到服务器
                    reqStream.Write(data, 0, data.Length);
                    reqStream.Close();
                }

                //获取服务器返回的HttpResponse对象
                HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse();

                Stream respStream = webResp.GetResponseStream();
                // The reply is decoded as UTF-8 whatever charset the server declares.
                using (StreamReader respReader = new StreamReader(respStream, Encoding.UTF8))
                {
                    strResult = respReader.ReadToEnd();
                }
            }
            catch (WebException webEx)
            {
                strResult = "";
                logger_Err.LogException("NC远程接口调用失败，URL：" + url, webEx); 
            }
            catch (Exception ex)
            {
                strResult = "";
                logger_Err.LogException("NC远程接口调用失败，URL：" + url, ex); 
            }
            return strResult;
        }

        /// <summary>
        /// One Logger instance shared by both overloads and all callers.
        /// </summary>
        private static ILogger logger_Err = new Logger();
    }
}
