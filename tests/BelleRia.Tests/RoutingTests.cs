/*
 * Checks how DBAccessPageUrl chooses the connection string of a request. The inputs are the
 * session's DBAccessID, the page URL matched against prefixes in System_DBAccessPageUrl, a
 * parent-page URL in the query, a history-archive flag, a precinct route, and a sub-database ID
 * taken from the query or from an encrypted posted package. The constructor writes the branch
 * list, the page-to-branch rows and a routed interface code. Fresh clears the static list and the
 * cached entries inside each request, so DBAccessPageUrl rereads those rows. Results are compared
 * by the Database= part of the connection string alone.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>The connection of a request, and the branch databases.</summary>
    [Collection("Web")]
    public class RoutingTests
    {
        /// <summary>
        /// The constructor deletes all page rows and server configs, not only its own, so each test
        /// starts from exactly these rows and with no server encryption key.
        /// </summary>
        public RoutingTests()
        {
            // Branches: 1 the main database, 2 and 3 two branches; /Charge/ pages are branch 2's,
            // one report page branch 3's; interface code 10001 is routed to a sub-database.
            Db.Execute("Main", "DELETE FROM System_ParamValue WHERE ParamTypeID IN (90100585, 8010001001) DELETE FROM System_DBAccessPageUrl DELETE FROM System_ServerConfig");
            // The two arrays are index-aligned, and ParamValueID is i + 1, so Main is branch 1,
            // Branch1 is branch 2 and Branch2 is branch 3. OrderID equals the ID, so the list
            // order matches.
            string[] names = { "总部", "分公司一", "分公司二" }, databases = { "Main", "Branch1", "Branch2" };
            for (int i = 0; i < 3; i++)
                Db.Execute("Main", "INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValueName, ParamValue, OrderID) VALUES (90100585, @p0, @p1, @p2, @p0)",
                    i + 1, names[i], Db.Encrypt(Db.ConnectionString(databases[i])));
            // '/Charge/' is a prefix, so every page under that folder belongs to branch 2. The
            // report page is a single page of branch 3.
            Db.Execute("Main", "INSERT INTO System_DBAccessPageUrl (PageUrl, DBAccessID) VALUES ('/Charge/', 2) INSERT INTO System_DBAccessPageUrl (PageUrl, DBAccessID) VALUES ('/Report/Month.aspx', 3)");
            // Only code 10001 is registered under 8010001001, so 10002 and 20002 act as
            // unregistered codes in the package tests.
            Db.Execute("Main", "INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValue, OrderID) VALUES (8010001001, 1, '10001', 1)");
        }

        /// <summary>In the request: what an application start finds, the rows above.</summary>
        private static void Fresh()
        {
            // _dbList is static and lives as long as the application domain. Without clearing it,
            // a request would see branch rows loaded by an earlier test.
            DBAccessPageUrl._dbList.Clear();
            // Removing these keys makes the next lookups read the page rows, the branch list and
            // the interface codes from the database again.
            foreach (string key in new[] { "DBAccessPageUrlAll", "DBAccessAll", "AppRouteInterface" })
                HttpRuntime.Cache.Remove(key);
        }

        private static string Database(string connectionString)
        {
            return Regex.Match(connectionString ?? "", "Database=([^;]*)").Groups[1].Value;
        }

        private static string Conn(string url, params object[] session)
        {
            // Fresh runs inside the request, so the connection string is computed from the current
            // rows and the session given here.
            return Database(Web.Get(url, () => { Fresh(); return DBAccessPageUrl.GetConnectionString(); }, session));
        }

        [Fact]
        public void BranchPagesOfTheSessionsBranchUseItsDatabase()
        {
            // Route7 holds a different value in Main and in Branch1, so the row returned shows
            // which database DataSource.Query used.
            Db.Execute("Main", "CREATE TABLE Route7 (Name nvarchar(20)) INSERT INTO Route7 VALUES (N'主库')");
            Db.Execute("Branch1", "CREATE TABLE Route7 (Name nvarchar(20)) INSERT INTO Route7 VALUES (N'分库')");
            // A /Charge/ page with session branch 2 reads from Branch1, the database of branch 2.
            // A query string does not affect the prefix match.
            Assert.Equal("分库", Web.Get("/Charge/List.aspx?ID=1", () =>
            {
                Fresh();
                DataTable dt = new DataTable();
                DataSource.Query("SELECT Name FROM Route7", null, dt);
                return dt.Rows[0][0];
            }, "UserID", 7001L, "UserName", "张三", "DBAccessID", 2L));

            // With no DBAccessID in the session, even a branch page stays on Main.
            Assert.Equal("Main", Conn("/Charge/List.aspx"));
            // A page under no prefix stays on Main whatever the session's branch is.
            Assert.Equal("Main", Conn("/Other/List.aspx", "DBAccessID", 2L));
            // The report page belongs to branch 3, so it is routed only when the session's branch
            // is 3 (next line gives Branch2). Under branch 2 it stays on Main.
            Assert.Equal("Main", Conn("/Report/Month.aspx", "DBAccessID", 2L));
            Assert.Equal("Branch2", Conn("/Report/Month.aspx", "DBAccessID", 3L));
            // A common page is routed by the page named in ParentDBPageUrl, here a /Charge/ page,
            // so branch 2 applies.
            Assert.Equal("Branch1", Conn("/Common/Pick.aspx?ParentDBPageUrl=" + HttpUtility.UrlEncode("/Charge/Edit.aspx"), "DBAccessID", 2L));
            // Over HTTPS the site's own address is taken off a parent URL too (the test site is 127.0.0.1:80).
            Assert.Equal("Branch1", Database(Web.Send("/Common/Pick.aspx?ParentDBPageUrl=" + HttpUtility.UrlEncode("https://127.0.0.1:80/Charge/Edit.aspx"), null,
                new[] { "HTTPS", "on" }, (Func<string>)(() => { Fresh(); return DBAccessPageUrl.GetConnectionString(); }), "DBAccessID", 2L).Value as string));
        }

        [Fact]
        public void HistoryArchiveRequestsUseTheHistoryDatabase()
        {
            // IsHistoryArchive=1 sends the request to History regardless of branch routing, while
            // =0 leaves the branch routing in force.
            Assert.Equal("History", Conn("/Charge/List.aspx?IsHistoryArchive=1", "DBAccessID", 2L));
            Assert.Equal("Branch1", Conn("/Charge/List.aspx?IsHistoryArchive=0", "DBAccessID", 2L));
            // For an ajaxpro call the flag is found in the request body text, with no session and
            // no query string.
            Assert.Equal("History", Database(Web.Send("/ajaxpro/WebRoot.Charge.List,WebRoot.ashx", "{\"IsHistoryArchive=1\"}",
                new[] { "Ajax-method", "GetList", "Content-Type", "text/plain" }, (Func<string>)DBAccessPageUrl.GetConnectionString).Value as string));
        }

        [Fact]
        public void PrecinctRouteHoldsUntilCleared()
        {
            Db.Execute("Main", "DELETE FROM Wygl_System_SubConnConfig DELETE FROM Wygl_System_SubPrecinctConfig");
            Db.Execute("Main", "INSERT INTO Wygl_System_SubConnConfig (ConnString) VALUES (@p0)", Db.ConnectionString("Precinct1"));
            // MAX(ID) links the precinct row to the SubConnConfig row just inserted, whose
            // identity value is not known beforehand.
            Db.Execute("Main", "INSERT INTO Wygl_System_SubPrecinctConfig (PrecinctID, PrecinctShortName, SubConnConfigID) SELECT 1, N'东区', MAX(ID) FROM Wygl_System_SubConnConfig");
            // An unknown precinct name returns false and leaves Main in place. A known one returns
            // true and routes to Precinct1 until Clear, after which the request is back on Main.
            Assert.Equal("False Main True Precinct1 Main", Web.Get("/Charge/List.aspx", () =>
            {
                bool unknown = DBAccessPageUrl.CONN_ROUTE.SetPrecinctConnString("西区");
                string before = DBAccessPageUrl.GetConnectionString();
                bool known = DBAccessPageUrl.CONN_ROUTE.SetPrecinctConnString("东区");
                string routed = DBAccessPageUrl.GetConnectionString();
                DBAccessPageUrl.CONN_ROUTE.Clear();
                return string.Join(" ", unknown, Database(before), known, Database(routed), Database(DBAccessPageUrl.GetConnectionString()));
            }));
        }

        private static string Package(string nwCode, string key)
        {
            // SubDBConfigID 3 is branch 3, Branch2. Only NWCode and the encryption key vary
            // between the calls.
            return Db.Encrypt("{\"Request\":{\"Head\":{\"NWCode\":\"" + nwCode + "\",\"SubDBConfigID\":\"3\"},\"Data\":{}}}", key);
        }

        private static string Server(string package)
        {
            // The package is posted as the plain-text body of the server page, and the connection
            // string is computed inside that request.
            return Database(Web.Send("/Service/NewseeServer.aspx", package, new[] { "Content-Type", "text/plain" },
                (Func<string>)(() => { Fresh(); return DBAccessPageUrl.GetConnectionString(); })).Value as string);
        }

        [Fact]
        public void SubDatabaseOrOAComesFromTheQueryOrThePackage()
        {
            // The query's SubDBConfigID is honoured on Download.aspx and ImgShow.aspx. The other
            // page and a missing parameter both stay on Main.
            Assert.Equal("Branch2", Conn("/Common/Download.aspx?SubDBConfigID=3"));
            Assert.Equal("Branch2", Conn("/Common/ImgShow.aspx?SubDBConfigID=3"));
            Assert.Equal("Main", Conn("/Common/Other.aspx?SubDBConfigID=3"));
            Assert.Equal("Main", Conn("/Common/Download.aspx"));

            const string key = "BelleRiaTests-ServerKey-01234567"; // the ServerEncryptKey setting
            // Code 10001 is registered, so the package's sub-database ID applies (Branch2).
            // Unregistered 10002 stays on Main, and 20002 goes to the OA database, whose encrypted
            // connection string SqlServerFixture writes into Web.config.
            Assert.Equal("Branch2", Server(Package("10001", key)));
            Assert.Equal("Main", Server(Package("10002", key)));
            Assert.Equal("OA", Server(Package("20002", key)));
            // The key is 32 UTF-8 bytes, a valid AES key. Once System_ServerConfig holds it,
            // packages encrypted under it decode and route the same way.
            Db.Execute("Main", "INSERT INTO System_ServerConfig (EncryptKey) VALUES ('ServerKey-0123456789abcdefghijkl')");
            Assert.Equal("Branch2", Server(Package("10001", "ServerKey-0123456789abcdefghijkl")));
            Assert.Equal("OA", Server(Package("20002", "ServerKey-0123456789abcdefghijkl")));
            Assert.Equal("True False ServerKey-0123456789abcdefghijkl", Web.Get("/a.aspx", () =>
            {
                Fresh();
                // IsAppRoute is true only for the registered code, and GetServerConfig returns the
                // key from System_ServerConfig.
                return DBAccessPageUrl.IsAppRoute("10001") + " " + DBAccessPageUrl.IsAppRoute("10002") + " " + DBAccessPageUrl.GetServerConfig();
            }));
        }

        [Fact]
        public void BranchListsAndTheUsersCheckedBranch()
        {
            // User 7001 has branch 3 recorded in System_UserPermission, and user 7002 has no row
            // there.
            Db.Execute("Main", "DELETE FROM System_UserPermission WHERE UserID IN (7001, 7002) INSERT INTO System_UserPermission (UserID, DBAccessID) VALUES (7001, 3)");
            foreach (string db in new[] { "Main", "Branch1", "Branch2" })
                Db.Execute(db, "DELETE FROM CRM_OperatorHouse WHERE OperatorCode IN (7001, 7002)");
            // Houses give user 7001 branches 2 and 3 and user 7002 branch 3 only. Main holds no
            // house rows for either user.
            Db.Execute("Branch1", "INSERT INTO CRM_OperatorHouse (OperatorCode, HouseID) VALUES (7001, 1)");
            Db.Execute("Branch2", "INSERT INTO CRM_OperatorHouse (OperatorCode, HouseID) VALUES (7001, 1) INSERT INTO CRM_OperatorHouse (OperatorCode, HouseID) VALUES (7002, 1)");
            // Expected, in order: both branch lists; 7001's stored branch 3; after setting 2, 7001
            // gets branch 2 checked of 2 and 3; the session's branch before and after listing
            // 7002, who gets only 3; user 1 with all branches and the first checked; 0 for 7002,
            // who has no stored branch; then the session-branch lookups.
            Assert.Equal("总部,分公司一,分公司二 总部,分公司一,分公司二 3 2 2:1,3:0 2 3:1 3 1:1,2:0,3:0 0 分公司一 Main Branch2 Branch1 2:1,3:0", Web.Get("/a.aspx", () =>
            {
                Fresh();
                DBAccessPageUrl access = new DBAccessPageUrl();
                Func<DBAccess[], string> names = list => string.Join(",", list.Select(d => d.DBAccessName));
                Func<DBAccess[], string> marks = list => string.Join(",", list.Select(d => d.DBAccessID + ":" + d.IsChecked));
                string all = names(access.GetDBAccessAll()), cached = names(DBAccessPageUrl.GetNewDBAccessAll());
                // This reads the branch stored for the user, here 3 from System_UserPermission.
                long checkedBefore = access.GetCheckedDBAccess(7001);
                access.SetCheckedDBAccess(7001, 2);
                DBAccess[] mineList = access.GetDBAccessByUserID(7001);
                string mine = access.GetCheckedDBAccess(7001) + " " + marks(mineList);
                // The session holds 2 before the call and is expected to hold 3 after it, 7002's
                // only branch, so listing a user's branches can change the session's branch.
                string firstOnly = HttpContext.Current.Session["DBAccessID"] + " " + marks(access.GetDBAccessByUserID(7002)) + " " + HttpContext.Current.Session["DBAccessID"];
                string admin = marks(access.GetDBAccessByUserID(1)) + " " + access.GetCheckedDBAccess(7002);
                // The session is set back to 2 so that GetDBAccess names branch 2's database.
                HttpContext.Current.Session["DBAccessID"] = 2L;
                // GetServerConnStringByDBID returns the stored, encrypted string, so it is
                // decrypted before comparing. Reading mineList again expects the later calls to
                // have left its objects unchanged.
                return string.Join(" ", all, cached, checkedBefore, mine, firstOnly, admin, access.GetDBAccess().DBAccessName, Database(access.GetMainServer()),
                    Database(DBAccessPageUrl.GetServerConnStringBySubDBID(3)), Database(PublicFuction.Decrypt(access.GetServerConnStringByDBID(2))), marks(mineList));
            }, "DBAccessID", 2L));
        }

        [Fact]
        public void IsDBAccessUrlTellsTheBranchPages()
        {
            // Under session branch 2, pages below /Charge/ count, including subfolders and query
            // strings. Other pages and branch 3's report page do not.
            Assert.Equal("1 1 0 0", Web.Get("/a.aspx", () =>
            {
                Fresh();
                return DBAccessPageUrl.IsDBAccessUrl("/Charge/List.aspx?ID=1") + " " + DBAccessPageUrl.IsDBAccessUrl("/Charge/Sub/Edit.aspx") + " "
                    + DBAccessPageUrl.IsDBAccessUrl("/Other/List.aspx") + " " + DBAccessPageUrl.IsDBAccessUrl("/Report/Month.aspx");
            }, "DBAccessID", 2L));
            // Under branch 1, the main database, branch 3's report page counts and an unlisted
            // page does not.
            Assert.Equal("1 0", Web.Get("/a.aspx", () =>
            {
                Fresh();
                return DBAccessPageUrl.IsDBAccessUrl("/Report/Month.aspx") + " " + DBAccessPageUrl.IsDBAccessUrl("/Other/List.aspx");
            }, "DBAccessID", 1L));
        }

        [Fact]
        public void WriteLogNamesTheUserAndTheDatabase()
        {
            Web.Run("/a.aspx", () =>
            {
                // A call without an exception writes to the day's DB_ log file.
                DBAccessPageUrl.WriteLog("OK.txt", Db.ConnectionString("Branch1"), "SELECT 1 AS 日志");
                // A call with an exception writes to the day's Error_ log file, and the
                // exception's message is written as well.
                DBAccessPageUrl.WriteLog("Error.txt", Db.ConnectionString("Branch2"), "SELECT 2 AS 日志", new InvalidOperationException("失败了"));
            }, "UserID", 7001L, "UserName", "张三");
            // The file names use the day of the run in yyyyMMdd form under the site's Log folder.
            string folder = Path.Combine(SqlServerFixture.SiteDir, "Log"), day = DateTime.Now.ToString("yyyyMMdd");
            // The entry shows the user's name and ID and only the lowercased server and database
            // parts of the connection string, without the user ID or password.
            Assert.Contains("[张三(7001)]  数据库:server=127.0.0.1," + SqlServerFixture.Port + ";database=branch1;   SQL语句：SELECT 1 AS 日志",
                File.ReadAllText(Path.Combine(folder, "DB_" + day + ".log")));
            string errors = File.ReadAllText(Path.Combine(folder, "Error_" + day + ".log"));
            Assert.Contains("[张三(7001)]  数据库:server=127.0.0.1," + SqlServerFixture.Port + ";database=branch2;   SQL语句：SELECT 2 AS 日志", errors);
            Assert.Contains("失败了", errors);
        }
    }
}
