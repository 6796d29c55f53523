/*
 * Holds one database entry: its id, display name, stored connection string and a flag marking the
 * entry a user has selected.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Caching;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelleRia.Log;

namespace BelleRia.Base
{
    /// <summary>
    /// Chooses the SQL Server connection string for the current web request. GetConnectionString
    /// tries its sources in a fixed order: a sub-database id in the request (GetDBConfigConn), a
    /// history-archive flag, a short-lived session override (CONN_ROUTE), an OA code list, and
    /// finally a page-to-database mapping matched against the session's DBAccessID. Encrypted
    /// request bodies are read through GetPackageDataString, which uses the key from
    /// GetServerConfig. Lookups share the ASP.NET application cache and the static _dbList, and
    /// every raw query runs through ExecuteDataSet, which logs it. The same class also lists the
    /// databases a user can reach and keeps the user's choice in System_UserPermission and in
    /// Session["DBAccessID"].
    /// </summary>
    public class DBAccessPageUrl
    {
        /// <summary>
        /// logger records messages, successful queries and routing errors; logger_Err receives only
        /// failed queries from WriteLog; logsr records which branch GetConnectionString took.
        /// </summary>
        private static ILogger logger = new DBLogger();
        private static ILogger logger_Err = new Logger();
        private static ServiceLogger logsr = new ServiceLogger();
        /// <summary>
        /// Name of the flag that routes to the history connection when its value is 1; it is read
        /// from the decrypted Request.Data, from request values, and in lowercase from ajax bodies.
        /// </summary>
        private static string HISTORYDB_FLAG = "IsHistoryArchive";
        /// <summary>
        /// Name of the sub-database id, read from the decrypted Request.Head or from the query
        /// string of file and test pages.
        /// </summary>
        private static string DBCONFIG_FLAG = "SubDBConfigID";
        /// <summary>
        /// Process-wide list of all database entries, filled once by GetNewDBAccessAll; nothing in
        /// this class empties it afterwards.
        /// </summary>
        public static List<DBAccess> _dbList = new List<DBAccess>();

        /// <summary>
        /// Base64-decodes the input, then decrypts it with the UTF-8 bytes of key used directly as
        /// the cipher key, so the key must encode to 16, 24 or 32 bytes or setting Key throws;
        /// malformed Base64 throws a FormatException.
        /// </summary>
        public static string Decrypt_NwServer(string toDecrypt, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] cipherBytes = Convert.FromBase64String(toDecrypt);
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Key = keyBytes;
            rijndael.Mode = CipherMode.ECB;
            rijndael.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = rijndael.CreateDecryptor();
            byte[] resultBytes = transform.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            return Encoding.UTF8.GetString(resultBytes);
        }

        /// <summary>
        /// Reads the codes, in OrderID order, that IsAppRoute checks before GetDBConfigConn honours
        /// a sub-database id.
        /// </summary>
        public static List<string> GetAppRouteInterface()
        {
            List<string> codes = new List<string>();
            DataSet ds = ExecuteDataSet(SysConfig.ConnectionString, "select ParamValue from System_ParamValue where ParamTypeID=8010001001 Order by OrderID ");
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                codes.Add(PublicFuction.CNullToStr(row["ParamValue"]));
            }
            return codes;
        }

        /// <summary>
        /// Stores the code list in the application cache on first use, with no expiry or
        /// dependency, and then matches exactly and case-sensitively. Requires HttpContext.Current,
        /// and a change to the table is not seen until the cache entry is dropped.
        /// </summary>
        public static bool IsAppRoute(string nwCode)
        {
            if (HttpContext.Current.Cache["AppRouteInterface"] == null)
            {
                HttpContext.Current.Cache["AppRouteInterface"] = GetAppRouteInterface();
            }
            List<string> codes = HttpContext.Current.Cache["AppRouteInterface"] as List<string>;
            foreach (string code in codes)
            {
                if (code == nwCode)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a sub-database connection string, or an empty string that tells
        /// GetConnectionString to try its next rule; any error is logged and also yields an empty
        /// string.
        /// </summary>
        private static string GetDBConfigConn(string url)
        {
            try
            {
                // A zero UsingDBRoute setting switches sub-database routing off.
                int usingDBRoute = PublicFuction.CNullToInt(ConfigurationSettings.AppSettings["UsingDBRoute"]);
                if (usingDBRoute == 0)
                    return "";

                // For the server endpoint, the id comes from the decrypted body head and is used
                // only when NWCode is in the route list and the id is positive.
                if (!string.IsNullOrEmpty(url) && url.ToLower().IndexOf("newseeserver.aspx") >= 0)
                {
                    string packageData = GetPackageDataString();
                    logger.LogMessage("ObtelixServer请求报文:" + packageData);
                    // Line breaks are removed from the decrypted text before it is parsed as JSON.
                    JObject json = JObject.Parse(packageData.Replace("\r\n", ""));
                    JToken subDBToken = json.SelectToken("Request.Head." + DBCONFIG_FLAG);
                    JToken nwCodeToken = json.SelectToken("Request.Head.NWCode");
                    if (subDBToken != null && nwCodeToken != null)
                    {
                        bool isAppRoute = IsAppRoute(PublicFuction.CNullToStr(nwCodeToken));
                        string subDBID = PublicFuction.CNullToStr(subDBToken);
                        // Example: SubDBConfigID "5" with a listed NWCode returns
                        // GetServerConnStringBySubDBID(5); an id of "0", or a code that is not
                        // listed, falls through to the URL check below.
                        if (PublicFuction.CNullToInt64(subDBID) > 0 && isAppRoute)
                            return GetServerConnStringBySubDBID(PublicFuction.CNullToInt64(subDBID));
                    }
                }

                // For these pages the id comes from the query string instead; each test is a
                // substring match on the lowercased raw URL, so any URL containing one of these
                // names qualifies.
                if (!string.IsNullOrEmpty(url) && (url.ToLower().IndexOf("testonline.aspx") >= 0 || url.ToLower().IndexOf("download.aspx") >= 0 || url.ToLower().IndexOf("imgshow.aspx") >= 0 || url.ToLower().IndexOf("showfile.aspx") >= 0))
                {
                    long subDBID = PublicFuction.CNullToInt64(HttpContext.Current.Request.QueryString[DBCONFIG_FLAG]);
                    if (subDBID > 0)
                        return GetServerConnStringBySubDBID(subDBID);
                }
            }
            catch (Exception ex)
            {
                logger.LogException("获取分库的数据库连接信息失败:", ex);
            }
            return "";
        }

        /// <summary>
        /// Looks up the stored ParamValue for the id and decrypts it; when no row matches, the
        /// empty string is what gets passed to Decrypt.
        /// </summary>
        public static string GetServerConnStringBySubDBID(long dbId)
        {
            string connStr = string.Empty;
            string sql = string.Format("select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = {0}", dbId);
            DataSet ds = ExecuteDataSet(SysConfig.ConnectionString, sql);
            if (ds.Tables.Count > 0)
            {
                DataTable dt = ds.Tables[0];
                if (dt != null && dt.Rows.Count > 0)
                    connStr = PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]);
            }
            return PublicFuction.Decrypt(connStr);
        }

        /// <summary>
        /// Returns the first source that applies; SysConfig.ConnectionString is the default
        /// whenever a rule does not apply. The history checks only run when sub-database routing
        /// gave nothing.
        /// </summary>
        public static string GetConnectionString()
        {
            string rawUrl = "";
            try
            {
                // Without an HTTP context rawUrl stays empty, so every URL-based rule below is
                // skipped.
                if (HttpContext.Current != null)
                    rawUrl = HttpContext.Current.Request.RawUrl;

                string subDBConn = GetDBConfigConn(rawUrl);
                if (!string.IsNullOrEmpty(subDBConn))
                    return subDBConn;

                // History routing is considered only when a history connection is configured; the
                // three checks are exclusive, chosen by URL first, then request value, then the
                // ajax header.
                if (!string.IsNullOrEmpty(SysConfig.HistoryConnectionString))
                {
                    if (!string.IsNullOrEmpty(rawUrl) && rawUrl.ToLower().IndexOf("newseeserver.aspx") >= 0)
                    {
                        string packageData = GetPackageDataString();
                        JObject json = JObject.Parse(packageData.Replace("\r\n", ""));
                        JToken historyToken = json.SelectToken("Request.Data." + HISTORYDB_FLAG);
                        // Only the text "1" counts; a JSON number 1 also renders as "1" and
                        // matches.
                        if (historyToken != null && "1".Equals(historyToken.ToString()))
                            return SysConfig.HistoryConnectionString;
                    }
                    else if (HttpContext.Current != null && HttpContext.Current.Request[HISTORYDB_FLAG] != null)
                    {
                        // Request[] also searches form fields and cookies, so a value of "1" from
                        // any of these selects the history database.
                        if (HttpContext.Current.Request[HISTORYDB_FLAG].Equals("1"))
                            return SysConfig.HistoryConnectionString;
                    }
                    else if (HttpContext.Current != null && HttpContext.Current.Request.Headers["Ajax-method"] != null)
                    {
                        // Rewinds the input stream so the full body is read even after earlier
                        // reads.
                        HttpContext.Current.Request.InputStream.Seek(0, SeekOrigin.Begin);
                        StreamReader reader = new StreamReader(HttpContext.Current.Request.InputStream, Encoding.UTF8);
                        string body = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(body))
                        {
                            body = body.ToLower();
                            // The body is lowercased first, so "IsHistoryArchive=1" and its
                            // ∝-separated form match in any casing, anywhere in the body.
                            if (body.IndexOf("ishistoryarchive=1") > -1 || body.IndexOf("ishistoryarchive∝1") > -1)
                                return SysConfig.HistoryConnectionString;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Errors in the checks above are swallowed, so control always reaches this point; a
            // session override set by CONN_ROUTE.SetPrecinctConnString wins only until its expiry
            // passes.
            if (CONN_ROUTE.IsRouteConn)
                return CONN_ROUTE.CONN_STRING;

            string connStringOA = ConfigurationSettings.AppSettings["ConnectionStringOA"];
            string connStringOANWCode = ConfigurationSettings.AppSettings["ConnectionStringOA_NWCode"];
            // OA routing needs both settings plus the server endpoint. Unlike the checks above,
            // this parsing sits outside a try, so decryption or parse errors reach the caller.
            if (!string.IsNullOrEmpty(connStringOA) && !string.IsNullOrEmpty(connStringOANWCode) && !string.IsNullOrEmpty(rawUrl) && rawUrl.ToLower().IndexOf("newseeserver.aspx") >= 0)
            {
                string packageData = GetPackageDataString();
                JObject json = JObject.Parse(packageData.Replace("\r\n", ""));
                string headJson = json.SelectToken("Request.Head").ToString();
                RequestPackage package = new RequestPackage();
                package.Head = JsonConvert.DeserializeObject<Head>(headJson);
                // Commas wrap both sides so codes match as whole items: list "A01,B02" becomes
                // ",A01,B02," and contains ",B02," but not ",B0,".
                if (("," + connStringOANWCode + ",").IndexOf("," + package.Head.NWCode + ",") >= 0)
                    return PublicFuction.Decrypt(connStringOA);
                // For the server endpoint with an unlisted code, the main connection is returned
                // before the per-page rules are reached.
                return SysConfig.ConnectionString;
            }

            // Per-page routing runs only when UsingDBAccess is exactly "1".
            if (ConfigurationSettings.AppSettings["UsingDBAccess"] == null || ConfigurationSettings.AppSettings["UsingDBAccess"] != "1")
                return SysConfig.ConnectionString;

            string userInfo = string.Empty;
            // userInfo tags log lines as [name(id)] when both session values exist, and is empty
            // otherwise.
            if (HttpContext.Current != null && HttpContext.Current.Session != null && HttpContext.Current.Session["UserName"] != null && HttpContext.Current.Session["UserID"] != null)
            {
                userInfo = "[" + HttpContext.Current.Session["UserName"].ToString() + "(" + HttpContext.Current.Session["UserID"] + ")]";
            }

            string currentUrl;
            // With no session or no selected DBAccessID, the URL is logged and the main connection
            // is returned.
            if (HttpContext.Current == null || HttpContext.Current.Session == null || HttpContext.Current.Session["DBAccessID"] == null || HttpContext.Current.Session["DBAccessID"].ToString() == "")
            {
                currentUrl = HttpContext.Current == null ? "无请求URL" : HttpContext.Current.Request.RawUrl;
                logsr.LogMessage("[DBAccessPageUrl.GetConnectionString][无Session]" + userInfo + currentUrl + "\r\n");
                return SysConfig.ConnectionString;
            }

            string dBAccessID = HttpContext.Current.Session["DBAccessID"].ToString();
            currentUrl = HttpContext.Current.Request.RawUrl;
            string parentUrl = string.Empty;
            bool useParentUrl = false;
            // A ParentDBPageUrl query value makes the lookup use that page's path, with this
            // site's http or https origin stripped, so the request resolves to the same database
            // as the named page.
            if (HttpContext.Current.Request.QueryString != null && !string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["ParentDBPageUrl"]))
            {
                parentUrl = HttpUtility.UrlDecode(HttpContext.Current.Request.QueryString["ParentDBPageUrl"]).Replace("http://" + HttpContext.Current.Request.Url.Authority, "").Replace("https://" + HttpContext.Current.Request.Url.Authority, "");
                useParentUrl = true;
            }
            string logPrefix = "[DBAccessPageUrl.GetConnectionString][有Session]" + (useParentUrl ? "[取父级URL]" : "[取当前URL]");
            try
            {
                // Lookup errors are logged together with the chosen branch and then rethrown,
                // unlike the earlier rules, which fall back silently.
                string connectionString = GetConnectionStringByCache(useParentUrl ? parentUrl : currentUrl, dBAccessID);
                logsr.LogMessage(logPrefix + userInfo + currentUrl + "\r\n");
                return connectionString;
            }
            catch (Exception ex)
            {
                logsr.LogException(logPrefix + userInfo + currentUrl + "\r\n", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the whole body from position 0, URL-decodes it and decrypts it with the server
        /// key. Each call re-reads the body and re-queries the key, and GetConnectionString can
        /// call it up to three times in one request.
        /// </summary>
        private static string GetPackageDataString()
        {
            byte[] buffer = new byte[HttpContext.Current.Request.InputStream.Length];
            HttpContext.Current.Request.InputStream.Seek(0, SeekOrigin.Begin);
            HttpContext.Current.Request.InputStream.Read(buffer, 0, buffer.Length);
            string body = Encoding.UTF8.GetString(buffer);
            // Plus signs and spaces are escaped first so that URL decoding keeps them as literal
            // characters: "ab+c d" becomes "ab%2Bc%20d", which decodes back to "ab+c d" rather
            // than "ab c d".
            body = body.Replace("+", "%2B").Replace(" ", "%20");
            string data = HttpContext.Current.Server.UrlDecode(body);
            string key = GetServerConfig();
            data = Decrypt_NwServer(data, key);
            return data;
        }

        public static string GetServerConfig()
        {
            // Only EncryptKey from the first returned row is used, and the query sets no row
            // order.
            DataSet ds = ExecuteDataSet(SysConfig.ConnectionString, "SELECT * FROM System_ServerConfig");
            string key = string.Empty;
            if (ds.Tables.Count > 0)
            {
                DataTable dt = ds.Tables[0];
                if (dt != null && dt.Rows.Count > 0)
                    key = PublicFuction.CNullToStr(dt.Rows[0]["EncryptKey"]);
            }
            // With no key stored, the key comes from the ServerEncryptKey setting.
            if (string.IsNullOrEmpty(key))
                key = ConfigurationSettings.AppSettings["ServerEncryptKey"];
            return key;
        }

        /// <summary>
        /// Builds one entry per row of ParamTypeID 90100585 in OrderID order. ConnStr stays
        /// encrypted as stored and IsChecked stays 0. A non-numeric ParamValueID makes long.Parse
        /// throw, and DBNull columns become empty strings.
        /// </summary>
        public DBAccess[] GetDBAccessAll()
        {
            List<DBAccess> list = new List<DBAccess>();
            DataSet ds = ExecuteDataSet(SysConfig.ConnectionString, "select * from System_ParamValue where ParamTypeID=90100585 Order by OrderID ");
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                DBAccess db = new DBAccess();
                db.DBAccessID = long.Parse(row["ParamValueID"].ToString());
                db.DBAccessName = row["ParamValueName"].ToString();
                db.ConnStr = row["ParamValue"].ToString();
                list.Add(db);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Each call returns a new array, but the DBAccess objects inside are the shared ones, so
        /// callers must copy before changing them. An empty table leaves the list empty, so the
        /// query runs again on every call.
        /// </summary>
        public static DBAccess[] GetNewDBAccessAll()
        {
            // One request at a time reads or fills the shared list.
            lock (_dbList)
            {
                if (_dbList.Count > 0)
                    return _dbList.ToArray();

                // An instance is created only because GetDBAccessAll is an instance method.
                _dbList.AddRange(new DBAccessPageUrl().GetDBAccessAll());
                return _dbList.ToArray();
            }
        }

        /// <summary>
        /// Returns the entries the user can reach and marks the one stored in
        /// System_UserPermission. ContainDBAccess costs one query against each entry's own
        /// database, and a failing database connection throws out of this method.
        /// </summary>
        public DBAccess[] GetDBAccessByUserID(long userID)
        {
            DBAccess[] all = GetNewDBAccessAll();
            long checkedID = GetCheckedDBAccess(userID);
            List<DBAccess> list = new List<DBAccess>();
            bool hasChecked = false;
            foreach (DBAccess shared in all)
            {
                // The user's own copy carries the mark; the shared list stays as it is.
                DBAccess db = new DBAccess { DBAccessID = shared.DBAccessID, DBAccessName = shared.DBAccessName, ConnStr = shared.ConnStr };
                if (ContainDBAccess(userID, db))
                {
                    if (checkedID == db.DBAccessID)
                    {
                        hasChecked = true;
                        db.IsChecked = 1;
                    }
                    else
                    {
                        db.IsChecked = 0;
                    }
                    list.Add(db);
                }
            }
            // Example: reachable ids 1 and 3 with stored id 7 marks id 1 and sets
            // Session["DBAccessID"] to 1; with no reachable entries the session is left as it is.
            if (!hasChecked && list.Count > 0)
            {
                list[0].IsChecked = 1;
                HttpContext.Current.Session["DBAccessID"] = list[0].DBAccessID;
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns 0 when the user has no permission row.
        /// </summary>
        public long GetCheckedDBAccess(long userID)
        {
            DataSet ds = ExecuteDataSet(SysConfig.ConnectionString, "select Top 1 DBAccessID from System_UserPermission where UserID='" + userID + "'");
            long dBAccessID = 0;
            if (ds.Tables[0].Rows.Count > 0)
                dBAccessID = PublicFuction.CNullToInt64(ds.Tables[0].Rows[0][0]);
            return dBAccessID;
        }

        public void SetCheckedDBAccess(long userID, long dBAccessID)
        {
            ExecuteDataSet(SysConfig.ConnectionString, "update System_UserPermission set DBAccessID=" + dBAccessID + " where UserID='" + userID + "'   select @@ROWCOUNT");
        }

        /// <summary>
        /// Finds the entry whose id matches Session["DBAccessID"] in an application-cached array
        /// kept apart from _dbList; returns null when no cached entry has that id.
        /// </summary>
        public DBAccess GetDBAccess()
        {
            long dBAccessID = PublicFuction.CNullToInt64(HttpContext.Current.Session["DBAccessID"]);
            if (HttpContext.Current.Cache["DBAccessAll"] == null)
            {
                HttpContext.Current.Cache["DBAccessAll"] = GetDBAccessAll();
            }
            DBAccess[] all = HttpContext.Current.Cache["DBAccessAll"] as DBAccess[];
            foreach (DBAccess db in all)
            {
                if (db.DBAccessID == dBAccessID)
                    return db;
            }
            return null;
        }

        /// <summary>
        /// With UsingDBAccess set to 1, returns the decrypted connection string of entry id 1,
        /// otherwise the main connection; the query runs through DataSource, not ExecuteDataSet.
        /// </summary>
        public string GetMainServer()
        {
            if (PublicFuction.CNullToInt(ConfigurationSettings.AppSettings["UsingDBAccess"]) == 1)
            {
                string connStr = string.Empty;
                string sql = "SELECT * FROM dbo.System_ParamValue WHERE ParamTypeID = 90100585 AND ParamValueID = '1'";
                DataTable dt = new DataTable();
                DataSource.Query(sql, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                    connStr = PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]);
                return PublicFuction.Decrypt(connStr);
            }
            return SysConfig.ConnectionString;
        }

        /// <summary>
        /// Unlike GetServerConnStringBySubDBID, returns the stored value still encrypted, and
        /// queries through DataSource.
        /// </summary>
        public string GetServerConnStringByDBID(int dbId)
        {
            string connStr = string.Empty;
            string sql = string.Format("select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = {0}", dbId);
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
                connStr = PublicFuction.CNullToStr(dt.Rows[0]["ParamValue"]);
            return connStr;
        }

        /// <summary>
        /// User 1 reaches every database; any other user needs at least one CRM_OperatorHouse row
        /// with their id as OperatorCode in that entry's own database.
        /// </summary>
        private bool ContainDBAccess(long userID, DBAccess db)
        {
            if (userID == 1)
                return true;

            string connStr = PublicFuction.Decrypt(db.ConnStr);
            DataSet ds = ExecuteDataSet(connStr, "select Top 1 1 from CRM_OperatorHouse where OperatorCode='" + userID + "'");
            return ds.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// Opens a new connection for each call, fills a DataSet from the SQL text and logs it;
        /// failures are logged with the exception and rethrown. The connection is closed only if it
        /// reached the Open state.
        /// </summary>
        private static DataSet ExecuteDataSet(string connectionString, string sql)
        {
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(connectionString);
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.CommandType = CommandType.Text;
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                WriteLog("OK.txt", connectionString, sql, null);
                return ds;
            }
            catch (Exception ex)
            {
                WriteLog("Error.txt", connectionString, sql, ex);
                throw;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        public static void WriteLog(string fileName, string connectionString, string sql, Exception e = null)
        {
            string userInfo = string.Empty;
            if (HttpContext.Current != null && HttpContext.Current.Session != null && HttpContext.Current.Session["UserName"] != null && HttpContext.Current.Session["UserID"] != null)
            {
                userInfo = "[" + HttpContext.Current.Session["UserName"].ToString() + "(" + HttpContext.Current.Session["UserID"] + ")]";
            }
            // Only the server and database parts of the connection string go into the log line.
            string message = userInfo + "  数据库:" + GetServerDB(connectionString) + "   SQL语句：" + sql + "\r\n";
            if (e != null)
                logger_Err.LogException(message, e);
            else
                logger.LogMessage(message);
        }

        /// <summary>
        /// Keeps the lowercased server= and database= segments in order:
        /// "Server=S1;Database=D1;Pwd=x" gives "server=s1;database=d1;".
        /// </summary>
        private static string GetServerDB(string connectionString)
        {
            string[] parts = connectionString.ToLower().Split(new char[] { ';' });
            string result = string.Empty;
            foreach (string part in parts)
            {
                if (part.IndexOf("server=") >= 0)
                    result = result + part + ";";
                if (part.IndexOf("database=") >= 0)
                    result = result + part + ";";
            }
            return result;
        }

        /// <summary>
        /// Builds a filter matching the page path or any of its parent folders, so a mapping stored
        /// for a folder covers every page under it. Example: "/sys/a/b.aspx?x=1" gives
        /// PageUrl='/sys/a/b.aspx' Or PageUrl='/sys/a/' Or PageUrl='/sys/' Or PageUrl='/'.
        /// </summary>
        private static string ConvertCondition(string pageUrl, string dbTableName)
        {
            string appPath = HttpRuntime.AppDomainAppVirtualPath;
            // A virtual path of "/" has length 1 and is left as it is; otherwise a prefix such as
            // "/app" is stripped from "/app/x.aspx".
            if (appPath.Length > 1)
            {
                if (pageUrl.IndexOf(appPath) == 0)
                    pageUrl = pageUrl.Substring(appPath.Length);
            }
            // AjaxPro URLs are rewritten to a page path: "/ajaxpro/webroot.sys.page,webroot.ashx"
            // becomes "/sys/page.aspx"; this branch does not strip a query string.
            if (pageUrl.ToLower().IndexOf("/ajaxpro/webroot", 0) == 0)
            {
                pageUrl = pageUrl.ToLower();
                pageUrl = pageUrl.Replace("/ajaxpro/webroot.", "/");
                pageUrl = pageUrl.Replace('.', '/');
                pageUrl = pageUrl.Replace(",webroot/ashx", ".aspx");
            }
            else
            {
                pageUrl = pageUrl.Split(new char[] { '?' })[0];
            }
            // Quotes are doubled so the path can sit inside a quoted filter literal.
            pageUrl = pageUrl.Replace("'", "''");
            // A table name such as "A" prefixes each column as "A.PageUrl", which is the form the
            // stored-procedure path uses.
            dbTableName = string.IsNullOrEmpty(dbTableName) ? "" : dbTableName + ".";
            string condition = dbTableName + "PageUrl='" + pageUrl + "'";
            while (!string.IsNullOrEmpty(pageUrl) && pageUrl.IndexOf('/') >= 0)
            {
                pageUrl = pageUrl.Substring(0, pageUrl.LastIndexOf('/'));
                condition = condition + " Or " + dbTableName + "PageUrl='" + pageUrl + "/'";
            }
            return " and (" + condition + ")";
        }

        /// <summary>
        /// Expands the path the same way as ConvertCondition, but first strips this site's http or
        /// https origin, and never rewrites ajax URLs or adds a table prefix.
        /// </summary>
        private static string ConvertConditionNew(string pageUrl)
        {
            pageUrl = pageUrl.Replace("http://" + HttpContext.Current.Request.Url.Authority, "");
            pageUrl = pageUrl.Replace("https://" + HttpContext.Current.Request.Url.Authority, "");
            string appPath = HttpRuntime.AppDomainAppVirtualPath;
            if (appPath.Length > 1)
            {
                int index = pageUrl.IndexOf(appPath);
                if (index == 0)
                    pageUrl = pageUrl.Substring(index + appPath.Length);
            }
            pageUrl = pageUrl.Split(new char[] { '?' })[0];
            pageUrl = pageUrl.Replace("'", "''");
            string condition = "PageUrl='" + pageUrl + "'";
            while (!string.IsNullOrEmpty(pageUrl) && pageUrl.IndexOf('/') >= 0)
            {
                pageUrl = pageUrl.Substring(0, pageUrl.LastIndexOf('/'));
                condition = condition + " Or PageUrl='" + pageUrl + "/'";
            }
            return " and (" + condition + ")";
        }

        /// <summary>
        /// Loads the page mapping joined with the encrypted connection strings and caches it with a
        /// dependency on Web.config, so only a Web.config edit or cache eviction reloads it; table
        /// edits are not seen until then.
        /// </summary>
        private static DataTable GetDBAccessPageUrlAllByCache()
        {
            DataTable dt = new DataTable();
            if (HttpContext.Current.Cache["DBAccessPageUrlAll"] == null)
            {
                CacheDependency dependency = new CacheDependency(HttpRuntime.AppDomainAppPath + "Web.config");
                dt = ExecuteDataSet(SysConfig.ConnectionString, "select dbo.System_ParamValue.ParamValue ConnectionString,dbo.System_DBAccessPageUrl.ID,dbo.System_DBAccessPageUrl.PageUrl,dbo.System_DBAccessPageUrl.DBAccessID from dbo.System_DBAccessPageUrl  join dbo.System_ParamValue  on dbo.System_DBAccessPageUrl.DBAccessID=dbo.System_ParamValue.ParamValueID and dbo.System_ParamValue.ParamTypeID=90100585").Tables[0];
                HttpContext.Current.Cache.Insert("DBAccessPageUrlAll", dt, dependency);
            }
            else
            {
                dt = HttpContext.Current.Cache["DBAccessPageUrlAll"] as DataTable;
            }
            return dt;
        }

        /// <summary>
        /// Keeps mappings for the page or its parent folders under the user's DBAccessID or id 1.
        /// Every candidate path is a prefix of the longer ones, so sorting PageUrl descending puts
        /// the most specific first: rows '/sys/' and '/sys/a/' pick '/sys/a/'. No match gives the
        /// main connection.
        /// </summary>
        private static string GetConnectionStringByCache(string pageUrl, string dBAccessID)
        {
            DataTable dt = GetDBAccessPageUrlAllByCache();
            string condition = " 1=1" + ConvertCondition(pageUrl, "") + " and dBAccessID IN (" + dBAccessID + ",1)";
            DataRow[] rows = dt.Select(condition, "PageUrl desc");
            string connStr = SysConfig.ConnectionString;
            if (rows.Length > 0)
                connStr = PublicFuction.Decrypt(rows[0]["ConnectionString"].ToString());
            return connStr;
        }

        /// <summary>
        /// Returns 1 when the session's own DBAccessID maps the page to a database other than id 1,
        /// or when the session is on id 1 and another entry maps the page; otherwise 0, and 0
        /// whenever UsingDBAccess is not above zero.
        /// </summary>
        public static int IsDBAccessUrl(string pageUrl)
        {
            int result = 0;
            int usingDBAccess = PublicFuction.CNullToInt(ConfigurationSettings.AppSettings["UsingDBAccess"]);
            if (usingDBAccess > 0)
            {
                int sessionDBAccessID = PublicFuction.CNullToInt(HttpContext.Current.Session["DBAccessID"]);
                int pageDBAccessID = 0;
                DataTable dt = GetDBAccessPageUrlAllByCache();
                string condition = " 1=1" + ConvertConditionNew(pageUrl) + " and dBAccessID IN (" + sessionDBAccessID + ")";
                DataRow[] rows = dt.Select(condition, "PageUrl desc");
                if (rows.Length > 0)
                    pageDBAccessID = PublicFuction.CNullToInt(rows[0]["DBAccessID"]);

                // Example: session 3 with the page mapped to 3 gives 1; session 1 with the page
                // mapped only to 1 gives 0, but mapped to 3 gives 1 through IsPageUrlDBAccess.
                if (pageDBAccessID > 1)
                    result = 1;
                else if (sessionDBAccessID == 1 && IsPageUrlDBAccess(pageUrl) == 1)
                    result = 1;

                logger.LogDebugTime("PageUrl:" + pageUrl + ";IsPageUrlDBAccess=" + result + "&Condition=" + condition);
            }
            return result;
        }

        /// <summary>
        /// Returns 1 when any entry other than id 1 maps the page or one of its parent folders.
        /// </summary>
        private static int IsPageUrlDBAccess(string pageUrl)
        {
            int result = 0;
            DataTable dt = GetDBAccessPageUrlAllByCache();
            string condition = " 1=1" + ConvertConditionNew(pageUrl) + " and dBAccessID NOT IN(1)";
            DataRow[] rows = dt.Select(condition, "PageUrl desc");
            if (rows.Length > 0)
                result = 1;
            return result;
        }

        /// <summary>
        /// Passes the A.-prefixed condition and the id to System_DBAccessPageUrl_Select, decrypts
        /// the first column of the first row, and defaults to the main connection; it logs the call
        /// as ExecuteDataSet does.
        /// </summary>
        private static string GetConnectionStringByProc(string pageUrl, string dBAccessID)
        {
            SqlConnection conn = new SqlConnection(SysConfig.ConnectionString);
            string condition = ConvertCondition(pageUrl, "A");
            try
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();
                SqlCommand cmd = new SqlCommand("System_DBAccessPageUrl_Select", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@Condition", SqlDbType.VarChar, 2000).Value = condition;
                cmd.Parameters.Add("@DBAccessID", SqlDbType.BigInt, 8).Value = dBAccessID;
                SqlDataReader reader = cmd.ExecuteReader();
                string connStr = SysConfig.ConnectionString;
                if (reader.Read())
                    connStr = PublicFuction.Decrypt(reader[0].ToString());
                if (!reader.IsClosed)
                    reader.Close();
                WriteLog("OK.txt", SysConfig.ConnectionString, "exec System_DBAccessPageUrl_Select @Condition='" + condition + "',@DBAccessID=" + dBAccessID, null);
                return connStr;
            }
            catch (Exception ex)
            {
                WriteLog("Error.txt", SysConfig.ConnectionString, "exec System_DBAccessPageUrl_Select @Condition='" + condition + "',@DBAccessID=" + dBAccessID, ex);
                throw;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Keeps a short-lived per-session connection override in Session["CONN_STRING"], with its
        /// expiry in Session["CONN_STRING_TIME"].
        /// </summary>
        public class CONN_ROUTE
        {
            /// <summary>
            /// Returns the stored string even after it expires; GetConnectionString checks
            /// IsRouteConn before reading it.
            /// </summary>
            public static string CONN_STRING
            {
                get
                {
                    if (HttpContext.Current != null && HttpContext.Current.Session["CONN_STRING"] != null)
                        return HttpContext.Current.Session["CONN_STRING"].ToString();
                    return null;
                }
            }

            /// <summary>
            /// Removes both keys, so IsRouteConn becomes false at once.
            /// </summary>
            public static void Clear()
            {
                if (HttpContext.Current != null)
                {
                    if (HttpContext.Current.Session["CONN_STRING"] != null)
                        HttpContext.Current.Session.Remove("CONN_STRING");
                    if (HttpContext.Current.Session["CONN_STRING_TIME"] != null)
                        HttpContext.Current.Session.Remove("CONN_STRING_TIME");
                }
            }

            /// <summary>
            /// True only while the session holds a string and an expiry that has not passed; the
            /// expiry must be a DateTime, or the cast throws.
            /// </summary>
            public static bool IsRouteConn
            {
                get
                {
                    if (HttpContext.Current != null && HttpContext.Current.Session != null && HttpContext.Current.Session["CONN_STRING"] != null)
                    {
                        if (HttpContext.Current.Session["CONN_STRING_TIME"] != null && !string.IsNullOrEmpty(HttpContext.Current.Session["CONN_STRING_TIME"].ToString()) && DateTime.Now <= (DateTime)HttpContext.Current.Session["CONN_STRING_TIME"])
                            return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Looks up the connection string of the first sub-connection config linked to the
            /// short name and stores it unchanged, without Decrypt. Returns false, leaving any
            /// earlier override in place, when nothing matches.
            /// </summary>
            public static bool SetPrecinctConnString(string precinctShortName)
            {
                string connString = "";
                string sql = @"SELECT ConnString FROM Wygl_System_SubConnConfig
                            WHERE ID = (
                                SELECT TOP 1 A.SubConnConfigID FROM Wygl_System_SubPrecinctConfig A
                                WHERE A.PrecinctShortName = @PrecinctShortName
                            )";
                ParameterList parameters = new ParameterList();
                parameters.addParameter("@PrecinctShortName", SqlDbType.VarChar, 500, precinctShortName);
                DataTable dt = new DataTable();
                DataSource.Query(sql, parameters, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    connString = PublicFuction.CNullToStr(dt.Rows[0]["ConnString"]);
                    HttpContext.Current.Session["CONN_STRING"] = connString;
                    // Example: set at 10:00:00, the override is used through 10:01:00, because
                    // IsRouteConn compares with <=.
                    HttpContext.Current.Session["CONN_STRING_TIME"] = DateTime.Now.AddMinutes(1);
                    return true;
                }
                return false;
            }
        }
    }
}
