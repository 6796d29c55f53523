/*
 * Shared static conversions. Nulls and DBNull become "", numbers are parsed through decimal with
 * the invariant culture, dates fall back to MinValue or MaxValue, and comma lists become quoted
 * SQL IN lists. Apart from bool and DateTime inputs, the numeric and date helpers judge an object
 * by its CNullToStr text. The class also undoes JavaScript escape sequences, decrypts configured
 * strings with the DecryptKey setting, and writes alert scripts into the current HTTP response.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Text;
using System.Web;

namespace BelleRia.Base
{
    /// <summary>
    /// 公共函数：空值转换、日期、IN 串、解密、弹出提示
    /// </summary>
    public class PublicFuction
    {
        /// <summary>
        /// null、DBNull 转为 ""
        /// </summary>
        public static string CNullToStr(object o)
        {
            if (o == null || o == DBNull.Value)
            {
                return string.Empty;
            }
            return o.ToString();
        }

        /// <summary>
        /// null 或不能转换时为 0
        /// </summary>
        public static int CNullToInt(object o)
        {
            // The cast truncates toward zero: "2.9" gives 2 and "-2.9" gives -2. A value outside
            // the int range throws OverflowException from the cast instead of returning 0.
            return (int)CNullToDec(o);
        }

        public static long CNullToInt64(object o)
        {
            return (long)CNullToDec(o);
        }

        public static decimal CNullToDec(object o)
        {
            decimal d;
            if (o is bool)
            {
                // A bool is handled before parsing because its text "True" would not parse and
                // would give 0.
                return (bool)o ? 1 : 0;
            }
            // Float accepts a sign, a decimal point and an exponent but no thousands separator:
            // "1e3" gives 1000, while "1,000" fails and gives 0. The invariant culture makes "."
            // the decimal mark on any server.
            if (decimal.TryParse(CNullToStr(o), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            return 0;
        }

        /// <summary>
        /// null 或不能转换时为 DateTime.MinValue
        /// </summary>
        public static DateTime CNullToDate(object o)
        {
            if (o is DateTime)
            {
                return (DateTime)o;
            }
            DateTime d;
            // Text is parsed with the current culture, so the accepted layouts depend on the
            // server's regional settings.
            if (DateTime.TryParse(CNullToStr(o), out d))
            {
                return d;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// 按格式输出日期，null 或不能转换时为 ""
        /// </summary>
        public static string CNullToDate(object o, string format)
        {
            DateTime d = CNullToDate(o);
            // An actual DateTime.MinValue input also comes out as "".
            return d == DateTime.MinValue ? string.Empty : d.ToString(format);
        }

        /// <summary>
        /// 不能转换时为 DateTime.MaxValue
        /// </summary>
        public static DateTime CStrToDate(string s)
        {
            DateTime d;
            if (DateTime.TryParse(s, out d))
            {
                return d;
            }
            // Failure gives MaxValue here, the opposite end from CNullToDate's MinValue.
            return DateTime.MaxValue;
        }

        /// <summary>
        /// "a,b" 转为 'a','b'
        /// </summary>
        public static string FormatStrIN(string s)
        {
            string[] items = CNullToStr(s).Split(',');
            for (int i = 0; i < items.Length; i++)
            {
                // Each item is wrapped in quotes, with its own single quotes doubled: "a,b'c"
                // gives 'a','b''c'. Spaces are kept, and null or "" gives ''.
                items[i] = "'" + items[i].Replace("'", "''") + "'";
            }
            return string.Join(",", items);
        }

        /// <summary>
        /// 解密连接字符串（与 DBAccessPageUrl.Decrypt_NwServer 同一 AES 方式，密钥取配置 DecryptKey）
        /// </summary>
        public static string Decrypt(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            return DBAccessPageUrl.Decrypt_NwServer(s, ConfigurationSettings.AppSettings["DecryptKey"]);
        }

        /// <summary>
        /// JavaScript 的 unescape：%XX 与 %uXXXX
        /// </summary>
        public static string unescape(string s)
        {
            if (s == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                int code;
                // %u is tried first, so "%u0041" becomes "A" rather than a two-digit escape
                // followed by "41". A bad sequence such as "%zz" is copied as is.
                if (s[i] == '%' && i + 6 <= s.Length && s[i + 1] == 'u'
                    && int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, null, out code))
                {
                    sb.Append((char)code);
                    i += 6;
                }
                else if (s[i] == '%' && i + 3 <= s.Length
                    && int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, null, out code))
                {
                    sb.Append((char)code);
                    i += 3;
                }
                else
                {
                    sb.Append(s[i]);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 在当前页面弹出提示
        /// </summary>
        public static void PopMsg(string msg)
        {
            // Outside a request, for example on a background thread, nothing is written.
            if (HttpContext.Current != null)
            {
                // JavaScriptStringEncode escapes quotes and backslashes, so the message stays
                // inside the single-quoted alert argument.
                HttpContext.Current.Response.Write("<script type=\"text/javascript\">alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');</script>");
            }
        }

        public static void PopMsg(ReturnCode rc)
        {
            // An empty Summary falls back to a generic text that includes the numeric code, e.g.
            // Code -1.
            PopMsg(string.IsNullOrEmpty(rc.Summary) ? "操作失败，错误码：" + rc.Code : rc.Summary);
        }
    }
}
