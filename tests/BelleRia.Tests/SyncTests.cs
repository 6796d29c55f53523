/*
 * Checks DBDataSync, which copies data between the main database and the branches SyncBranch1 and
 * SyncBranch2, with SyncHub as the main database a branch names for its payment configuration. The
 * constructor saves Main's branch list and System_Configs rows and replaces them, so Main is ID 1
 * and the branches are IDs 2 and 3. Each database starts with a Stoped sync state and precinct and
 * customer dates two days old, and Dispose puts the saved rows back. Each test calls DBDataSync
 * inside a page request, then compares return codes, copied rows, sync state and dates, and the
 * System_OperationLog and error-file text written during the test.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>Data between the main database (Main) and its branches (SyncBranch1,
    /// SyncBranch2; SyncHub as the main database that a branch names for its payment
    /// configuration), real databases on the stand-in.</summary>
    [Collection("Web")]
    public class SyncTests : IDisposable
    {
        private const string B1 = "SyncBranch1", B2 = "SyncBranch2", Hub = "SyncHub";
        /// <summary>
        /// A connection string with a 3-second timeout that the tests expect to fail, used for a
        /// branch that cannot be opened.
        /// </summary>
        private const string Unreachable = "Server=127.0.0.1,1;Database=Nowhere;User ID=sa;Password=x;Connect Timeout=3";
        /// <summary>
        /// These copies are taken before the constructor rewrites the rows, so Dispose can restore
        /// them column for column.
        /// </summary>
        private readonly DataTable savedParams, savedConfigs;

        // Main lists itself (ID 1) and the two branches; each database has its System_Configs row.
        public SyncTests()
        {
            savedParams = Db.Query("Main", "SELECT * FROM System_ParamValue WHERE ParamTypeID IN (90100585, 90100585005)");
            savedConfigs = Db.Query("Main", "SELECT * FROM System_Configs");
            Db.Execute("Main", "DELETE FROM System_ParamValue WHERE ParamTypeID IN (90100585, 90100585005)");
            // A single 90100585005 row with value 1, rewritten alongside the branch list.
            Db.Execute("Main", "INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValueName, ParamValue, OrderID) VALUES (90100585005, 1, N'间隔天数', '1', 1)");
            string[] list = { "Main", B1, B2 };
            // ParamValueID and OrderID are both i + 1, so branches are visited in the order Main,
            // SyncBranch1, SyncBranch2.
            for (int i = 0; i < list.Length; i++)
                Db.Execute("Main", "INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValueName, ParamValue, OrderID) VALUES (90100585, @p0, @p1, @p2, @p0)",
                    i + 1, list[i], Db.Encrypt(Db.ConnectionString(list[i])));
            // Arguments are database, IsMainDB, DBPartitionID, state, begin time and the
            // precinct/customer sync date. Only Main is marked as the main database.
            Config("Main", 1, 1, "Stoped", null, Day(-2));
            Config(B1, 0, 2, "Stoped", null, Day(-2));
            Config(B2, 0, 3, "Stoped", null, Day(-2));
        }

        public void Dispose()
        {
            // The test's rows are removed first so the saved ones go back without duplicates.
            Db.Execute("Main", "DELETE FROM System_ParamValue WHERE ParamTypeID IN (90100585, 90100585005)");
            Db.Execute("Main", "DELETE FROM System_Configs");
            foreach (DataTable t in new[] { savedParams, savedConfigs })
                foreach (DataRow r in t.Rows)
                {
                    // Column names come in the same order as ItemArray, so @p0, @p1 and so on line
                    // up with the row's values.
                    string[] cols = t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                    // The table is chosen by comparing the DataTable reference with savedParams.
                    Db.Execute("Main", "INSERT INTO " + (t == savedParams ? "System_ParamValue" : "System_Configs") + " (" + string.Join(",", cols)
                        + ") VALUES (" + string.Join(",", cols.Select((c, i) => "@p" + i)) + ")", r.ItemArray);
                }
        }

        private static DateTime Day(int days) { return DateTime.Now.AddDays(days); }

        private static void Config(string db, int isMain, int dbId, string state, object begin, object precinctSync, object systemSync = null)
        {
            Db.Execute(db, "DELETE FROM System_Configs INSERT INTO System_Configs (IsMainDB, DBPartitionID, DataSyncState, DataSyncBeginTime, PrecinctLastSyncDateTime, CustomerLastSyncDateTime, SystemDataLastSyncDateTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p4, @p5)",
                isMain, dbId, state, begin, precinctSync, systemSync);
        }

        /// <summary>A row with its key (the first column, an identity) as given, replacing the one with that key.</summary>
        private static void Row(string db, string table, string cols, params object[] v)
        {
            // The key is the first column and the first value (@p0), so the old row with that key
            // is deleted before the insert. IDENTITY_INSERT is switched on only for that insert so
            // the explicit ID can be written. For example, "ID,DepartmentName" with 8001 replaces
            // department 8001.
            string key = cols.Split(',')[0];
            Db.Execute(db, "DELETE FROM " + table + " WHERE " + key + " = @p0 SET IDENTITY_INSERT " + table + " ON INSERT INTO " + table + " (" + cols + ") VALUES ("
                + string.Join(",", v.Select((x, i) => "@p" + i)) + ") SET IDENTITY_INSERT " + table + " OFF", v);
        }

        /// <summary>The rows as "a|b;c|d".</summary>
        private static string Q(string db, string sql, params object[] v)
        {
            // Two rows of two columns give "a|b;c|d". NULL prints as an empty field, and no rows
            // give "".
            return string.Join(";", Db.Query(db, sql, v).Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        }

        /// <summary>
        /// This is the highest log ID so far, or 0 for an empty table. LogSince then returns only
        /// the summaries logged after it, joined by ";" in ID order.
        /// </summary>
        private static long Mark(string db) { return Convert.ToInt64(Db.Query(db, "SELECT ISNULL(MAX(ID), 0) FROM System_OperationLog").Rows[0][0]); }

        private static string LogSince(string db, long mark) { return Q(db, "SELECT Summary FROM System_OperationLog WHERE ID > @p0 ORDER BY ID", mark); }

        private static string ErrorFile()
        {
            string dir = Path.Combine(SqlServerFixture.SiteDir, "Log");
            // All Error_*.log files of any day are concatenated. A missing Log folder gives "".
            return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir, "Error_*.log").Select(File.ReadAllText)) : "";
        }

        /// <summary>
        /// An empty summary gives "0|", the form of a success in these tests.
        /// </summary>
        private static string Code(ReturnCode rc) { return rc.Code + "|" + rc.Summary; }

        private static string Db1(string db) { return "server=127.0.0.1," + SqlServerFixture.Port + ";database=" + db.ToLower() + ";"; }

        // ---- 23: system data from the main database to the branches ----

        [Fact]
        public void SystemDataGoFromTheMainDatabaseToEveryBranch()
        {
            Row("Main", "System_Department", "ID,DepartmentName", 8001L, "同步部门");
            Db.Execute(B1, "DELETE FROM System_Department WHERE ID = 8001");
            Db.Execute(B2, "DELETE FROM System_Department WHERE ID = 8001");
            long mark = Mark("Main");

            // Syncing all servers is expected to return 0.
            Assert.Equal(0, Web.Get("/Sync/System.aspx", () => new DBDataSync().DataSyncAllServer(7L)));

            // On each branch the department is present, the state is back to Stoped and the
            // system-data date is today (a DATEDIFF of 0).
            foreach (string b in new[] { B1, B2 })
                Assert.Equal("同步部门|Stoped|0", Q(b, "SELECT d.DepartmentName, c.DataSyncState, DATEDIFF(DAY, c.SystemDataLastSyncDateTime, GETDATE()) FROM System_Department d, System_Configs c WHERE d.ID = 8001"));
            // The main database is skipped, so its department is neither copied onto itself nor
            // duplicated.
            Assert.Equal("1", Q("Main", "SELECT COUNT(*) FROM System_Department WHERE ID = 8001"));
            // There is one success entry per branch, in list order, and none for the main
            // database.
            Assert.Equal("数据同步：同步成功" + Db1(B1) + ";数据同步：同步成功" + Db1(B2), LogSince("Main", mark));

            // the _Temp tables stay on the branch until dropped
            const string temp = "SELECT COUNT(*) FROM sysobjects WHERE id = object_id(N'[dbo].[System_Department_Temp]')";
            Assert.Equal("1", Q(B1, temp));
            // DropTempTable removes the _Temp copy on the branch named by the connection string.
            Web.Run("/Sync/Drop.aspx", () => new DBDataSync().DropTempTable(Db.ConnectionString("SyncBranch1"), "System_Department"));
            Assert.Equal("0", Q(B1, temp));
        }

        [Fact]
        public void OnlyTheSelectedTablesGoAndUsersChangedSinceTheBranchsLastSync()
        {
            DateTime last = Day(-1);
            // The branch's last system-data sync is set a day ago, the point users are compared
            // against.
            Config(B1, 0, 2, "Stoped", null, null, last);
            Row("Main", "System_Department", "ID,DepartmentName", 8002L, "未选部门");
            Row("Main", "System_Roles", "ID,RoleName", 8003L, "同步角色");
            // User 8004 changed before that date and 8005 after it.
            Row("Main", "System_Users", "UserID,UserName,LastUpdateDateTime", 8004L, "旧用户", last.AddHours(-3));
            Row("Main", "System_Users", "UserID,UserName,LastUpdateDateTime", 8005L, "新用户", last.AddHours(-1));
            Db.Execute(B1, "DELETE FROM System_Department WHERE ID = 8002 DELETE FROM System_Roles WHERE ID = 8003 DELETE FROM System_Users WHERE UserID IN (8004, 8005)");

            // Only the tables named by the codes "1020,2010" are copied. The expected result has
            // roles and users copied but not departments.
            Assert.Equal("0|", Web.Get("/Sync/System.aspx", () => Code(new DBDataSync().DataSyncOneServer(Db.ConnectionString("SyncBranch1"), "1020,2010", 7L))));

            // The department count is 0, the role is present and only user 8005 arrived. If both
            // users had been copied, the scalar user subquery would fail.
            Assert.Equal("0|同步角色|新用户|0", Q(B1, "SELECT (SELECT COUNT(*) FROM System_Department WHERE ID = 8002), (SELECT RoleName FROM System_Roles WHERE ID = 8003), "
                + "(SELECT UserName FROM System_Users WHERE UserID BETWEEN 8004 AND 8005), DATEDIFF(DAY, SystemDataLastSyncDateTime, GETDATE()) FROM System_Configs"));
        }

        [Fact]
        public void ABusyBranchIsLeftAloneAndTheMainDatabaseSkipped()
        {
            Row("Main", "System_Department", "ID,DepartmentName", 8006L, "忙时部门");
            Db.Execute(B1, "DELETE FROM System_Department WHERE ID = 8006");
            // The branch is Running with a begin time of now, so it counts as busy.
            Config(B1, 0, 2, "Running", DateTime.Now, Day(-2));
            long mark = Mark("Main");

            // The busy branch returns code 1 and is not touched. A target that is the main
            // database returns 0 without copying anything.
            Assert.Equal("1|分区数据库服务器正在同步中，不能重复执行！ 0|被同步数据库为主服务器，则不需要同步", Web.Get("/Sync/System.aspx", () =>
                Code(new DBDataSync().DataSyncOneServer(Db.ConnectionString("SyncBranch1"), "1010", 7L)) + " "
                + Code(new DBDataSync().DataSyncOneServer(Db.ConnectionString("Main"), "1010", 7L))));
            // The department was not copied and the busy flag is left as it was.
            Assert.Equal("0|Running", Q(B1, "SELECT (SELECT COUNT(*) FROM System_Department WHERE ID = 8006), DataSyncState FROM System_Configs"));
            // Only the busy branch is logged; skipping the main database writes no log entry.
            Assert.Equal("数据同步：分区数据库服务器正在同步中" + Db1(B1), LogSince("Main", mark));

            // a flag left 'Running' since an earlier day is taken over
            Config(B1, 0, 2, "Running", Day(-1), Day(-2));
            // A Running flag whose begin time is from an earlier day no longer blocks the sync:
            // the department is copied and the flag ends Stoped.
            Assert.Equal("0|", Web.Get("/Sync/System.aspx", () => Code(new DBDataSync().DataSyncOneServer(Db.ConnectionString("SyncBranch1"), "1010", 7L))));
            Assert.Equal("1|Stoped", Q(B1, "SELECT (SELECT COUNT(*) FROM System_Department WHERE ID = 8006), DataSyncState FROM System_Configs"));
            // The main database's own flag is Stoped again after the run.
            Assert.Equal("Stoped", Q("Main", "SELECT DataSyncState FROM System_Configs"));
        }

        [Fact]
        public void FailedStepsReachTheOperationLogAndTheLogFile()
        {
            // The start of a CREATE TABLE statement, completed in two ways: without FatherMenuID
            // for the broken table and with it for the restored one.
            const string menu = "CREATE TABLE System_Menu (ID bigint IDENTITY(1,1) PRIMARY KEY, MenuID varchar(30)";
            Row("Main", "System_Menu", "ID,MenuID,FatherMenuID", 8007L, "M8007", "M8000");
            long mark = Mark("Main");
            // Because SyncBranch2's System_Menu lacks the FatherMenuID column, copying the main
            // database's rows to it fails.
            Db.Execute(B2, "DROP TABLE System_Menu " + menu + ")");   // a branch whose table is older than the main one's
            string result;
            try
            {
                // The unreachable branch keeps only its code, since its summary is not compared.
                // The second call targets the broken table.
                result = Web.Get("/Sync/System.aspx", () =>
                    Code(new DBDataSync().DataSyncOneServer(Unreachable, "0", 7L)).Split('|')[0] + " "
                    + Code(new DBDataSync().DataSyncOneServer(Db.ConnectionString("SyncBranch2"), "1050", 7L)));
            }
            finally
            {
                // The table is restored before the assertions, so it is back even when the request
                // throws and later tests get a complete table.
                Db.Execute(B2, "DROP TABLE System_Menu " + menu + ", FatherMenuID varchar(30))");
            }

            // Both calls return code 1, and the summary of the second starts with the failing
            // table's name.
            Assert.StartsWith("1 1|数据表[System_Menu]:", result);
            // A failed step still leaves the branch's flag Stoped.
            Assert.Equal("Stoped", Q(B2, "SELECT DataSyncState FROM System_Configs"));
            string log = LogSince("Main", mark);
            // The unreachable branch and the failed copy each get an operation-log entry. The
            // second entry ends with the branch's server and database.
            Assert.StartsWith("数据同步：连接分区数据库服务器失败server=127.0.0.1,1;database=nowhere;;数据同步：从源数据库获取数据并备份到目标数据库的临时表出错，数据表[System_Menu]:", log);
            Assert.EndsWith(Db1(B2), log);
            // Both failures also reach the site's error log file.
            Assert.Contains("连接分区数据库服务器失败！", ErrorFile());
            Assert.Contains("从源数据库获取数据并备份到目标数据库的临时表出错", ErrorFile());
        }

        [Fact]
        public void AProcedureRunsOnEveryBranch()
        {
            long m1 = Mark(B1), m2 = Mark(B2);
            // InspectDoWarn is expected to return 2, one per branch. On a branch, a missing
            // procedure gives code 0 with SQL Server's error as the first line of the summary.
            // Aimed at the main database, the call gives code 1 with an empty summary.
            Assert.Equal("2 0|Could not find stored procedure 'System_NoSuchProc'. 1|", Web.Get("/Sync/Inspect.aspx", () =>
                new DBDataSync().DataSync_InspectDoWarn(7L) + " "
                + Code(new DBDataSync().DataSyncServer(Db.ConnectionString("SyncBranch1"), "System_NoSuchProc", null, 7L)).Split('\n')[0] + " "
                + Code(new DBDataSync().DataSyncServer(Db.ConnectionString("Main"), "System_NoSuchProc", null, 7L))));
            // Each branch is expected to get exactly this entry, naming the main server, its
            // database and account, its Stoped state and no last sync time.
            string seen = "数据巡检：MainServer_Main（127.0.0.1," + SqlServerFixture.Port + "/Main，账号sa），同步状态Stoped，最后同步时间无";
            Assert.Equal(seen, LogSince(B1, m1));
            Assert.Equal(seen, LogSince(B2, m2));
            // The error file records the exec text with the @ServerName passed to it.
            Assert.Contains("exec System_NoSuchProc@ServerName='MainServer_Main'", ErrorFile());
        }

        // ---- 24: precincts and customers from the branches to the main database ----

        private const string Houses = "SELECT ID FROM CRM_HouseInfo WHERE ID IN (8101, 8102, 8105, 8201) ORDER BY ID";

        /// <summary>SyncBranch1: live precinct 8101 (house 8102, room, precinct row, owner 8141) and
        /// stopped precinct 8105; SyncBranch2: precinct 8201. Main has none of them, and a call-centre user 8401.</summary>
        private static void Precincts()
        {
            // The branches lose every row of these tables, while Main loses only IDs 8100 to 8299,
            // so its other rows survive.
            string[] tables = { "CRM_HouseInfo", "CRM_RoomInfo", "Wygl_Res_Precinct", "Wygl_Tenement_Sales", "Wygl_Tenement_CustomerInfo", "Wygl_Tenement_IndividualInfo" };
            foreach (string t in tables)
            {
                Db.Execute(B1, "DELETE FROM " + t);
                Db.Execute(B2, "DELETE FROM " + t);
                Db.Execute("Main", "DELETE FROM " + t + " WHERE ID BETWEEN 8100 AND 8299");
            }
            // AncestorID is the path of parent IDs, so house 8102 under 8101 has "|0|8101|".
            const string house = "ID,ParentID,AncestorID,HouseName,ResKind,IsStop";
            Row(B1, "CRM_HouseInfo", house, 8101L, 0L, "|0|", "一期", 1, 0);
            Row(B1, "CRM_HouseInfo", house, 8102L, 8101L, "|0|8101|", "1栋", 2, 0);
            // House 8105 is marked stopped (IsStop 1) and is expected not to be copied.
            Row(B1, "CRM_HouseInfo", house, 8105L, 0L, "|0|", "停用", 1, 1);
            Row(B1, "CRM_RoomInfo", "ID,PrecinctID", 8111L, 8101L);
            Row(B1, "Wygl_Res_Precinct", "ID,HouseID", 8121L, 8101L);
            Row(B1, "Wygl_Tenement_Sales", "ID,HouseID,CustomerID,TenementStatus", 8131L, 8102L, 8141L, 1);
            Row(B1, "Wygl_Tenement_CustomerInfo", "ID,CustomerID,CustomerName", 8141L, 8141L, "张三");
            Row(B1, "Wygl_Tenement_IndividualInfo", "ID,CustomerID", 8151L, 8141L);
            Row(B2, "CRM_HouseInfo", house, 8201L, 0L, "|0|", "二区", 1, 0);
            // IsCallCenter 1 makes this user the one that receives house rights for copied
            // precincts.
            Row("Main", "System_Users", "UserID,UserName,IsCallCenter", 8401L, "呼叫中心", 1);
            // Clearing the user's house rights means any 8101 row found later was made by the
            // sync.
            Db.Execute("Main", "DELETE FROM CRM_OperatorHouse WHERE OperatorCode = 8401");
        }

        [Fact]
        public void PrecinctsAndCustomersComeFromTheBranchesThatAreDue()
        {
            Precincts();
            // SyncBranch2 was synced today, so it is not due and precinct 8201 must not arrive.
            Config(B2, 0, 3, "Stoped", null, DateTime.Now);   // not due: synced today
            // Of these two rows only 8162, which names precinct 8101, is expected to reach Main;
            // precinct 0's row is not copied.
            Row(B1, "Wygl_System_SubPrecinctConfig", "ID,PrecinctID", 8161L, 0L);
            Row(B1, "Wygl_System_SubPrecinctConfig", "ID,PrecinctID", 8162L, 8101L);
            Db.Execute("Main", "DELETE FROM Wygl_System_SubPrecinctConfig WHERE ID IN (8161, 8162)");
            // an unreachable entry before the branches is skipped
            Db.Execute("Main", "INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValueName, ParamValue, OrderID) VALUES (90100585, 9, N'不可达', @p0, 1)",
                Db.Encrypt(Unreachable));
            long mark = Mark("Main");

            // The run is expected to return 3.
            Assert.Equal(3, Web.Get("/Sync/Precinct.aspx", () => new DBDataSync().DateSyncFromAllSubServer(7L)));

            // Live houses 8101 and 8102 arrive, but stopped 8105 does not, and neither does 8201
            // from the branch that is not due.
            Assert.Equal("8101;8102", Q("Main", Houses));
            Assert.Equal("8162|8101", Q("Main", "SELECT ID, PrecinctID FROM Wygl_System_SubPrecinctConfig WHERE ID IN (8161, 8162)"));
            // The room, the precinct row, the customer and the individual info arrive, and the
            // call-centre user gets house 8101, the precinct root, among houses 8101 to 8299.
            Assert.Equal("1|1|张三|1|8101", Q("Main", "SELECT (SELECT COUNT(*) FROM CRM_RoomInfo WHERE ID = 8111), (SELECT COUNT(*) FROM Wygl_Res_Precinct WHERE ID = 8121), "
                + "(SELECT CustomerName FROM Wygl_Tenement_CustomerInfo WHERE ID = 8141), (SELECT COUNT(*) FROM Wygl_Tenement_IndividualInfo WHERE ID = 8151), "
                + "(SELECT HouseID FROM CRM_OperatorHouse WHERE OperatorCode = 8401 AND HouseID > 8100 AND HouseID < 8300)"));
            // Main's flag is back to Stoped, and its precinct sync date is today.
            Assert.Equal("Stoped|0", Q("Main", "SELECT DataSyncState, DATEDIFF(DAY, PrecinctLastSyncDateTime, GETDATE()) FROM System_Configs"));
            // The branch's precinct and customer dates are both set to today.
            Assert.Equal("0|0", Q(B1, "SELECT DATEDIFF(DAY, PrecinctLastSyncDateTime, GETDATE()), DATEDIFF(DAY, CustomerLastSyncDateTime, GETDATE()) FROM System_Configs"));
            // The entry names the branch by its DBPartitionID, 2, and the precinct it finished.
            Assert.Contains("数据库编号2:PrecinctID:8101->End exec System_CustomerDataSyncFromSubServerByWeb", LogSince("Main", mark));
        }

        [Fact]
        public void TheDailyFlagIsTakenOnTheMainDatabaseOnly()
        {
            Precincts();
            // A Running flag set today means another run is in progress, so this one returns 0 and
            // leaves the flag alone.
            Config("Main", 1, 1, "Running", null, DateTime.Now);   // another run holds the flag today
            Assert.Equal(0, Web.Get("/Sync/Precinct.aspx", () => new DBDataSync().DateSyncFromAllSubServer(7L)));
            Assert.Equal("Running", Q("Main", "SELECT DataSyncState FROM System_Configs"));

            // When the site's own database is a branch (IsMainDB 0), the pull does nothing.
            Config("Main", 0, 5, "Stoped", null, Day(-2));   // a branch
            Assert.Equal(0, Web.Get("/Sync/Precinct.aspx", () => new DBDataSync().DateSyncFromAllSubServer(7L)));
            Assert.Equal("", Q("Main", Houses));

            // A Running flag from three days ago is reset and the run proceeds.
            Config("Main", 1, 1, "Running", null, Day(-3));   // a flag left from days ago is reset
            // Null sync dates make SyncBranch2 due as well.
            Config(B2, 0, 3, "Stoped", null, null);   // a branch never synced is due
            // The run is expected to return 6, and houses arrive from both branches.
            Assert.Equal(6, Web.Get("/Sync/Precinct.aspx", () => new DBDataSync().DateSyncFromAllSubServer(7L)));
            Assert.Equal("8101;8102;8201", Q("Main", Houses));
            Assert.Equal("Stoped", Q("Main", "SELECT DataSyncState FROM System_Configs"));
        }

        [Fact]
        public void AFailedPrecinctIsLoggedAndKeepsTheMainSyncDate()
        {
            Precincts();
            Config(B2, 0, 3, "Stoped", null, DateTime.Now);
            const string room = "CREATE TABLE CRM_RoomInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, PrecinctID bigint";
            // Because SyncBranch1's CRM_RoomInfo has an extra RoomName column, copying rooms into
            // Main's table fails and the precinct fails with it.
            Db.Execute(B1, "DROP TABLE CRM_RoomInfo " + room + ", RoomName nvarchar(50))");   // a branch newer than the main database
            Row(B1, "CRM_RoomInfo", "ID,PrecinctID,RoomName", 8111L, 8101L, "101");
            long mark = Mark("Main");
            int n;
            try
            {
                n = Web.Get("/Sync/Precinct.aspx", () => new DBDataSync().DateSyncFromAllSubServer(7L));
            }
            finally
            {
                // The branch table is restored before the assertions, even when the request
                // throws.
                Db.Execute(B1, "DROP TABLE CRM_RoomInfo " + room + ")");
            }

            // n is expected to be 2.
            Assert.Equal(2, n);   // the customers and the call-centre rights, not the precinct
            // None of the precinct's houses remain on Main after the failure.
            Assert.Equal("", Q("Main", Houses));
            // Customers still arrive, since their step is separate from the precinct's.
            Assert.Equal("张三", Q("Main", "SELECT CustomerName FROM Wygl_Tenement_CustomerInfo WHERE ID = 8141"));
            // Main's precinct date keeps its old value of two days ago, so the precinct stays due
            // for the next run.
            Assert.Equal("Stoped|2", Q("Main", "SELECT DataSyncState, DATEDIFF(DAY, PrecinctLastSyncDateTime, GETDATE()) FROM System_Configs"));
            // The branch's own precinct date is set to today regardless.
            Assert.Equal("0", Q(B1, "SELECT DATEDIFF(DAY, PrecinctLastSyncDateTime, GETDATE()) FROM System_Configs"));
            // The failed precinct logs Start and Finally entries but no End.
            Assert.StartsWith("数据库编号2:PrecinctID:8101->Start exec System_PrecinctDataSyncFromSubServerByWeb;数据库编号2:PrecinctID:8101->Finally exec System_PrecinctDataSyncFromSubServerByWeb;", LogSince("Main", mark));
            Assert.Contains("同步分数据库的房产信息时发生错误,数据库编号:2,错误信息:数据表[CRM_RoomInfo]:", ErrorFile());
        }

        [Fact]
        public void APullFromABranchThatCannotBeOpenedFails()
        {
            // A branch that cannot be opened gives code 0, with a summary naming CRM_RoomInfo and
            // the connection failure.
            Assert.Equal("0|数据表[CRM_RoomInfo]:连接分区数据库服务器失败！", Web.Get("/Sync/Precinct.aspx", () =>
                Code(new DBDataSync().PrecinctDataSyncFromSubServer(Unreachable, 7, 11L, 3001L))));
        }

        [Fact]
        public void BranchNumberAndSyncDates()
        {
            Config("Main", 1, 1, "Stoped", null, Day(-5));
            Config(B1, 0, 2, "Stoped", null, Day(-5));
            Db.Execute(Hub, "DELETE FROM System_Configs");
            // GetSubServerID returns the DBPartitionID: 2 for SyncBranch1 and 0 for SyncHub, which
            // has no System_Configs row. Both date updates return code 100.
            Assert.Equal("2 0 100 100", Web.Get("/Sync/Dates.aspx", () =>
            {
                DBDataSync sync = new DBDataSync();
                return sync.GetSubServerID(Db.ConnectionString("SyncBranch1")) + " " + sync.GetSubServerID(Db.ConnectionString("SyncHub")) + " "
                    + sync.UpdatePrecinctAndCustomerSyncDateTime().Code + " " + sync.UpdatePrecinctAndCustomerSyncDateTimeBySub(Db.ConnectionString("SyncBranch1")).Code;
            }));
            const string dates = "SELECT DATEDIFF(DAY, PrecinctLastSyncDateTime, GETDATE()), DATEDIFF(DAY, CustomerLastSyncDateTime, GETDATE()) FROM System_Configs";
            // The update without an argument sets Main's precinct and customer dates to today.
            Assert.Equal("0|0", Q("Main", dates));
            // The update for a branch sets that branch's dates to today.
            Assert.Equal("0|0", Q(B1, dates));
            // SyncBranch2 was not named, so its dates stay two days old.
            Assert.Equal("2|2", Q(B2, dates));
        }

        // ---- 25: a branch's payment configuration to the main database ----

        [Fact]
        public void ABranchsPaymentConfigurationGoesToTheMainDatabaseItNames()
        {
            // The site's database becomes branch 4, and list entry 1 is pointed at SyncHub, which
            // thereby becomes the main database this branch names.
            Config("Main", 0, 4, "Stoped", null, null);   // the site's database is a branch here, SyncHub its main one
            Db.Execute("Main", "UPDATE System_ParamValue SET ParamValue = @p0 WHERE ParamTypeID = 90100585 AND ParamValueID = 1", Db.Encrypt(Db.ConnectionString(Hub)));
            // Precinct 0's row is the payment configuration expected to be copied to SyncHub.
            Row("Main", "Wygl_System_SubPrecinctConfig", "ID,PrecinctID,PrecinctShortName,SubConnConfigID", 8301L, 0L, "微信支付", 1L);
            Db.Execute(Hub, "DELETE FROM Wygl_System_SubPrecinctConfig WHERE ID = 8301");
            long mark = Mark(Hub);
            try
            {
                // One row is copied.
                Assert.Equal(1, Web.Get("/Sync/Pay.aspx", () => new DBDataSync().DateSyncFromAllSubServerByDBID(7L)));
            }
            finally
            {
                // The row is removed from Main even when the request throws, since the next tests
                // treat Main as the main database again.
                Db.Execute("Main", "DELETE FROM Wygl_System_SubPrecinctConfig WHERE ID = 8301");
            }
            Assert.Equal("0|微信支付|1", Q(Hub, "SELECT PrecinctID, PrecinctShortName, SubConnConfigID FROM Wygl_System_SubPrecinctConfig WHERE ID = 8301"));
            // SyncHub's log names the branch as database 4 and precinct 0.
            Assert.Equal("数据库编号4：同步房产0（支付配置）", LogSince(Hub, mark));
        }

        [Fact]
        public void PaymentConfigurationGoesOnlyFromABranchThatNamesItsMainDatabase()
        {
            // On the main database the pull returns 0.
            Assert.Equal(0, Web.Get("/Sync/Pay.aspx", () => new DBDataSync().DateSyncFromAllSubServerByDBID(7L)));   // the main database
            Db.Execute("Main", "DELETE FROM System_Configs");
            // With no System_Configs row it also returns 0.
            Assert.Equal(0, Web.Get("/Sync/Pay.aspx", () => new DBDataSync().DateSyncFromAllSubServerByDBID(7L)));   // no configuration
            Config("Main", 0, 4, "Stoped", null, null);
            // A branch with no list entry 1 has no main database to copy to: it returns 0 and
            // writes an error naming database 4 and the table.
            Db.Execute("Main", "DELETE FROM System_ParamValue WHERE ParamTypeID = 90100585 AND ParamValueID = 1");
            Assert.Equal(0, Web.Get("/Sync/Pay.aspx", () => new DBDataSync().DateSyncFromAllSubServerByDBID(7L)));
            Assert.Contains("同步分数据库的支付配置信息时发生错误,数据库编号:4,错误信息:数据表[Wygl_System_SubPrecinctConfig]:", ErrorFile());
        }

        // ---- 26: tax settings and cities to every branch ----

        [Fact]
        public void TaxSettingsAndCitiesGoToEveryBranch()
        {
            Row("Main", "Wygl_System_TaxSetting", "ID,TaxName,TaxRate", 8501L, "增值税", 0.06);
            Row("Main", "System_Area", "ID,AreaName", 8502L, "深圳");
            // SyncBranch1 already holds ID 8501 with rate 0.03, and the copy is expected to
            // replace it with 0.06.
            Row(B1, "Wygl_System_TaxSetting", "ID,TaxName,TaxRate", 8501L, "增值税", 0.03);   // an old rate, replaced
            Db.Execute(B2, "DELETE FROM Wygl_System_TaxSetting WHERE ID = 8501");
            foreach (string b in new[] { B1, B2 })
                Db.Execute(b, "DELETE FROM System_Area WHERE ID = 8502");

            // Each call returns 2, one per branch.
            Assert.Equal("2 2", Web.Get("/Sync/Tax.aspx", () => new DBDataSync().DataSyncTaxSetting(7L) + " " + new DBDataSync().DataSyncNationalCity(7L)));
            // aimed at the main database itself: nothing to copy, and its flag is released
            Assert.Equal("1| 1|", Web.Get("/Sync/Tax.aspx", () => Code(new DBDataSync().DataSyncOneServerTax(Db.ConnectionString("Main"), 7L, 1L)) + " "
                + Code(new DBDataSync().DataSyncOneServerNationalCity(Db.ConnectionString("Main"), 7L, 1L))));
            // Those calls leave Main's flag Stoped again.
            Assert.Equal("Stoped", Q("Main", "SELECT DataSyncState FROM System_Configs"));

            Assert.Equal("增值税|0.06|深圳|Stoped", Q(B1, "SELECT t.TaxName, t.TaxRate, a.AreaName, c.DataSyncState FROM Wygl_System_TaxSetting t, System_Area a, System_Configs c WHERE t.ID = 8501 AND a.ID = 8502"));
            Assert.Equal("增值税|0.06|深圳|Stoped", Q(B2, "SELECT t.TaxName, t.TaxRate, a.AreaName, c.DataSyncState FROM Wygl_System_TaxSetting t, System_Area a, System_Configs c WHERE t.ID = 8501 AND a.ID = 8502"));
        }

        [Fact]
        public void ABusyBranchGetsNoTaxesOrCities()
        {
            Row("Main", "Wygl_System_TaxSetting", "ID,TaxName,TaxRate", 8503L, "附加税", 0.12);
            Row("Main", "System_Area", "ID,AreaName", 8504L, "广州");
            Db.Execute(B1, "DELETE FROM Wygl_System_TaxSetting WHERE ID = 8503 DELETE FROM System_Area WHERE ID = 8504");
            // A Running flag from yesterday still blocks these two copies, unlike
            // DataSyncOneServer, which takes over such a flag.
            Config(B1, 0, 2, "Running", Day(-1), null);   // this flag is not taken over the next day

            // Both calls to the busy branch return -1, and DataSyncTaxSetting then counts only the
            // one free branch.
            Assert.Equal("-1|分区数据库服务器正在同步中，不能重复执行 -1|分区数据库服务器正在同步中，不能重复执行 1", Web.Get("/Sync/Tax.aspx", () =>
                Code(new DBDataSync().DataSyncOneServerTax(Db.ConnectionString("SyncBranch1"), 7L, 2L)) + " "
                + Code(new DBDataSync().DataSyncOneServerNationalCity(Db.ConnectionString("SyncBranch1"), 7L, 2L)) + " "
                + new DBDataSync().DataSyncTaxSetting(7L)));
            // Nothing reached the busy branch, and its flag is still Running.
            Assert.Equal("0|0|Running", Q(B1, "SELECT (SELECT COUNT(*) FROM Wygl_System_TaxSetting WHERE ID = 8503), (SELECT COUNT(*) FROM System_Area WHERE ID = 8504), DataSyncState FROM System_Configs"));
            // The free branch got the new tax row.
            Assert.Equal("1", Q(B2, "SELECT COUNT(*) FROM Wygl_System_TaxSetting WHERE ID = 8503"));
        }
    }
}
