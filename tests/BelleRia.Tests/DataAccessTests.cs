/*
 * Runs DataSource, Database, ParameterList and BusinessBase calls inside page requests against two
 * databases, Main and Other. Each test creates tables with unique names, makes the calls in the
 * page body, and joins the results into one string checked against a single expectation. The codes
 * checked are 100 for a statement that succeeds, the procedure's own return value for RunProc,
 * -110 when the server rejects the SQL, and -101 when no connection opens. Paging forms are
 * compared by their total and the IDs on the page returned.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>SQL, statements, procedures, paging and table structures, from a page.</summary>
    [Collection("Web")]
    public class DataAccessTests
    {
        private static ParameterList Id(int id)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.Int, 0, id);
            return pl;
        }

        /// <summary>
        /// Joins every row's Name with no separator: rows 乙 and 丙 read "乙丙", and an empty table
        /// reads "".
        /// </summary>
        private static string Names(DataTable dt)
        {
            return string.Concat(dt.Rows.Cast<DataRow>().Select(r => r["Name"]));
        }

        /// <summary>The server's message. Mono's SqlException.Message repeats it on a second line.</summary>
        private static string Message(ReturnCode rc)
        {
            // A summary with no newline is kept whole.
            return rc.Summary.Split('\n')[0];
        }

        private static SqlConnection Other()
        {
            // Returns a new connection that is not opened; it is handed to DataSource and not
            // disposed here.
            return new SqlConnection(Db.ConnectionString("Other"));
        }

        [Fact]
        public void QueryFillsTablesAndSetsOnCurrentOrGivenConnection()
        {
            Db.Execute("Main", "CREATE TABLE Rows1 (ID int, Name nvarchar(20)) INSERT INTO Rows1 VALUES (1, N'甲') INSERT INTO Rows1 VALUES (2, N'乙') INSERT INTO Rows1 VALUES (3, N'丙')");
            Db.Execute("Other", "CREATE TABLE Rows1 (ID int, Name nvarchar(20)) INSERT INTO Rows1 VALUES (2, N'外')");
            Assert.Equal("乙丙 乙丙 乙丙 乙丙 乙丙 乙丙 甲乙丙 外 外", Web.Get("/Rows.aspx", () =>
            {
                const string sql = "SELECT Name FROM Rows1 WHERE ID >= @ID ORDER BY ID";
                DataTable dt = new DataTable(), viaDb = new DataTable(), other = new DataTable();
                DataSet bound = new DataSet(), named = new DataSet(), plain = new DataSet(), viaDbSet = new DataSet(), all = new DataSet(), otherSet = new DataSet();
                DataSource.Query(sql, Id(2), dt);
                // Bind leaves its result under the DataSet's default table name "Table"; the
                // overload given "Rows" uses that name.
                DataSource.Bind(sql, Id(2), bound);
                DataSource.Query(sql, Id(2), "Rows", named);
                DataSource.QueryDataSet(sql, Id(2), plain);
                new Database().Query(sql, Id(2), viaDb);
                new Database().ExecuteDataset(sql, Id(2), viaDbSet);
                DataSource.Query("SELECT Name FROM Rows1 ORDER BY ID", all);
                DataSource.Query(Other(), sql, Id(2), other);
                DataSource.Query(Other(), sql, Id(2), otherSet);
                return string.Join(" ", Names(dt), Names(bound.Tables["Table"]), Names(named.Tables["Rows"]), Names(plain.Tables[0]),
                    Names(viaDb), Names(viaDbSet.Tables[0]), Names(all.Tables[0]), Names(other), Names(otherSet.Tables[0]));
            }));
        }

        /// <summary>
        /// On Main, the insert and then the update leave 乙; the insert on Other leaves 外. A missing
        /// table answers -110 from both Execute and Query, along with the server's message.
        /// </summary>
        [Fact]
        public void ExecuteGives100OrMinus110WithTheServersMessage()
        {
            Db.Execute("Main", "CREATE TABLE Exec2 (ID int, Name nvarchar(20))");
            Db.Execute("Other", "CREATE TABLE Exec2 (ID int, Name nvarchar(20))");
            Assert.Equal("100 100 100 -110 Invalid object name 'NoSuchTable'. -110 Invalid object name 'NoSuchTable'.", Web.Get("/Exec.aspx", () =>
            {
                ReturnCode added = DataSource.Execute("INSERT INTO Exec2 (ID, Name) VALUES (@ID, N'甲')", Id(1));
                ReturnCode changed = new Database().Execute("UPDATE Exec2 SET Name = N'乙' WHERE ID = @ID", Id(1));
                ReturnCode elsewhere = DataSource.Execute(Other(), "INSERT INTO Exec2 (ID, Name) VALUES (@ID, N'外')", Id(2));
                ReturnCode bad = DataSource.Execute("INSERT INTO NoSuchTable (ID) VALUES (@ID)", Id(1));
                DataTable dt = new DataTable();
                // A null parameter list is accepted for SQL that has no parameters.
                ReturnCode badQuery = DataSource.Query("SELECT Name FROM NoSuchTable", null, dt);
                return string.Join(" ", added.Code, changed.Code, elsewhere.Code, bad.Code, Message(bad), badQuery.Code, Message(badQuery));
            }));
            Assert.Equal("乙", Db.Query("Main", "SELECT Name FROM Exec2").Rows[0][0]);
            Assert.Equal("外", Db.Query("Other", "SELECT Name FROM Exec2").Rows[0][0]);
        }

        private const string Proc3 = @"CREATE PROCEDURE Proc3 @ID int, @Count int = 0 OUTPUT AS
BEGIN
    SET NOCOUNT ON
    SELECT Name FROM Proc3Rows WHERE ID >= @ID ORDER BY ID
    SELECT @Count = COUNT(*) FROM Proc3Rows WHERE ID >= @ID
    RETURN 7
END";

        [Fact]
        public void RunProcGivesReturnCodeAndRows()
        {
            // Main holds 甲 and 乙 and Other holds 外 and 另 at IDs 1 and 2, so the names in each
            // result show which database answered.
            foreach (string db in new[] { "Main", "Other" })
            {
                Db.Execute(db, "CREATE TABLE Proc3Rows (ID int, Name nvarchar(20))");
                Db.Execute(db, "INSERT INTO Proc3Rows VALUES (1, @p0) INSERT INTO Proc3Rows VALUES (2, @p1)", db == "Main" ? "甲" : "外", db == "Main" ? "乙" : "另");
                Db.Execute(db, Proc3);
            }
            Assert.Equal("7 7 乙 7 乙 7 另 7 另 7 外另 7 2 -110 Could not find stored procedure 'NoSuchProc'.", Web.Get("/Proc.aspx", () =>
            {
                DataTable dt = new DataTable(), other = new DataTable(), timed = new DataTable();
                DataSet ds = new DataSet(), otherSet = new DataSet();
                // With @ID = 2 every form answers 7 and one row: 乙 on Main, 另 on Other. The
                // timeout form with @ID = 1 gives both of Other's rows, 外另.
                ReturnCode plain = DataSource.RunProc("Proc3", Id(2));
                ReturnCode table = DataSource.RunProc("Proc3", Id(2), dt);
                ReturnCode set = DataSource.RunProc("Proc3", Id(2), ds);
                ReturnCode onOther = DataSource.RunProc(Other(), "Proc3", Id(2), other);
                ReturnCode setOnOther = DataSource.RunProc(Other(), "Proc3", Id(2), otherSet);
                ReturnCode withTimeout = DataSource.RunProc(Other(), "Proc3", Id(1), timed, 5);

                DataSource source = new DataSource();
                // Value is read after the connection closes, from these parameter objects.
                SqlParameter count = source.MakeOutParam("@Count", SqlDbType.Int, 4);
                SqlParameter returned = source.MakeParam("@R", SqlDbType.Int, 0, ParameterDirection.ReturnValue, null);
                using (SqlConnection conn = new SqlConnection(DBAccessPageUrl.GetConnectionString()))
                using (SqlCommand cmd = new SqlCommand("Proc3", conn) { CommandType = CommandType.StoredProcedure })
                {
                    cmd.Parameters.Add(source.MakeInParam("@ID", SqlDbType.Int, 4, 1));
                    cmd.Parameters.Add(count);
                    cmd.Parameters.Add(returned);
                    conn.Open();
                    // Output and return values are filled in once ExecuteNonQuery ends. With @ID =
                    // 1 they read 2 and 7.
                    cmd.ExecuteNonQuery();
                }
                // A missing procedure answers -110 with the server's message.
                ReturnCode missing = DataSource.RunProc("NoSuchProc", null);
                return string.Join(" ", plain.Code, table.Code, Names(dt), set.Code, Names(ds.Tables[0]), onOther.Code, Names(other),
                    setOnOther.Code, Names(otherSet.Tables[0]), withTimeout.Code, Names(timed), returned.Value, count.Value, missing.Code, Message(missing));
            }));
        }

        /// <summary>
        /// One ParameterList serves a query, a RunProc that fails, and the same query again. The
        /// second query still finds 乙, so the list stays usable after a failure.
        /// </summary>
        [Fact]
        public void AParameterListServesAgainAndAnUnreachableDatabaseAnswersMinus101()
        {
            Db.Execute("Main", "CREATE TABLE Reuse3Rows (ID int, Name nvarchar(20)) INSERT INTO Reuse3Rows VALUES (1, N'甲') INSERT INTO Reuse3Rows VALUES (2, N'乙')");
            Assert.Equal("乙 乙 -110 -101 -101", Web.Get("/Proc.aspx", () =>
            {
                DataTable first = new DataTable(), second = new DataTable(), rows = new DataTable(), none = new DataTable();
                ParameterList id = Id(2);
                DataSource.Query("SELECT Name FROM Reuse3Rows WHERE ID = @ID", id, first);
                ReturnCode failed = DataSource.RunProc("NoSuchProc", id, rows);
                DataSource.Query("SELECT Name FROM Reuse3Rows WHERE ID = @ID", id, second);
                // The server is named with port 1 and a 3-second connect timeout, so opening fails
                // quickly. Query and RunProc then both answer -101, not -110.
                const string nowhere = "Server=127.0.0.1,1;Database=Nowhere;User ID=sa;Password=x;Connect Timeout=3";
                ReturnCode query = DataSource.Query(new SqlConnection(nowhere), "SELECT 1", null, none);
                ReturnCode proc = DataSource.RunProc(new SqlConnection(nowhere), "NoSuchProc", id, none);
                return string.Join(" ", Names(first), Names(second), failed.Code, query.Code, proc.Code);
            }));
        }

        /// <summary>
        /// Gives the total, a colon and the page's IDs: total 7 with rows 4, 5, 6 gives "7:4,5,6".
        /// </summary>
        private static string Ids(DataTable dt, int total)
        {
            return total + ":" + string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["ID"]));
        }

        /// <summary>
        /// Page4 holds IDs 1 to 7, each form reporting total 7. With size 3, page 2 is 4, 5, 6 and
        /// page 3 is only 7. In DESC order 7, 6, 5 fill page 1, so page 2 is 4, 3, 2.
        /// </summary>
        [Fact]
        public void EveryPagingFormGivesTheTotalAndThePageAskedFor()
        {
            Db.Execute("Main", "CREATE TABLE Page4 (ID int, Name nvarchar(20))");
            for (int i = 1; i <= 7; i++)
                Db.Execute("Main", "INSERT INTO Page4 (ID, Name) VALUES (@p0, @p1)", i, "名" + i);
            Assert.Equal("7:4,5,6 7:4,5,6 7:4,5,6 7:4,5,6 7:7 7:4,3,2 -:4,5,6 -:7 5:3,4,5 5:3,4,5 6:5,6,7 7:4,5,6", Web.Get("/Page.aspx", () =>
            {
                const string sql = "SELECT ID, Name FROM Page4 WHERE ID > 0 ORDER BY ID";
                const string unordered = "SELECT ID, Name FROM Page4 WHERE ID > 2";
                DataTable byProc, topNotIn, unique, rowCount, last, desc, common, commonLast, noOrder, noOrderRowCount, repeated, noWhere;
                int t1, t2, t3, t4, t5, t6, t7, t8, t9;
                DataSource.Query(sql, 2, 3, out byProc, out t1);
                DataSource.Query(sql, "ID", 2, 3, out topNotIn, out t2);
                DataSource.Query(sql, 1, "ID", 2, 3, out unique, out t3);
                DataSource.Query(sql, "ID", "ASC", 2, 3, out rowCount, out t4);
                DataSource.Query(sql, "ID", 3, 3, out last, out t5);
                // t5 is reused; the last page and this one both report 7.
                DataSource.Query(sql, "ID", "DESC", 2, 3, out desc, out t5);
                // Query_Page takes the size before the page (3, 2 gives 4, 5, 6) and returns no
                // total. Ids is called with 0 here, and its "0:" is rewritten to "-:".
                DataSource.Query_Page("Page4", "ID, Name", "ID", "ID > 0", 3, 2, 0, out common);
                DataSource.Query_Page("Page4", "ID, Name", "ID", "", 3, 3, 0, out commonLast);
                // SQL with no ORDER BY still pages by the ID column given: IDs 3 to 7 match, so
                // the total is 5 and page 1 of size 3 is 3, 4, 5.
                DataSource.Query(unordered, "ID", 1, 3, out noOrder, out t6);
                DataSource.Query(unordered, "ID", "ASC", 1, 3, out noOrderRowCount, out t7);
                // Each key k is repeated k-1 times by the join; the unique pages skip distinct keys.
                DataSource.Query("SELECT Page4.ID FROM Page4 JOIN Page4 AS P2 ON P2.ID < Page4.ID WHERE Page4.ID > 0", 1, "Page4.ID", 2, 3, out repeated, out t8);
                // SQL with ORDER BY but no WHERE pages like the others: 7:4,5,6.
                DataSource.Query("SELECT ID, Name FROM Page4 ORDER BY ID", "ID", 2, 3, out noWhere, out t9);
                return string.Join(" ", Ids(byProc, t1), Ids(topNotIn, t2), Ids(unique, t3), Ids(rowCount, t4), Ids(last, t5),
                    Ids(desc, t5), Ids(common, 0).Replace("0:", "-:"), Ids(commonLast, 0).Replace("0:", "-:"), Ids(noOrder, t6), Ids(noOrderRowCount, t7), Ids(repeated, t8), Ids(noWhere, t9));
            }));
        }

        [Fact]
        public void StructuresHoldTheColumnsOfATableWrittenTo()
        {
            Db.Execute("Main", "CREATE TABLE Struct5 (ID int, Name nvarchar(20), Memo nvarchar(50))");
            Assert.Equal("100 ID,Name,Memo", Web.Get("/Struct.aspx", () =>
            {
                BusinessBase record = new BusinessBase("Struct5");
                record.Parameters.addParameter("@ID", 1);
                record.Parameters.addParameter("@Name", "甲");
                record.Parameters.addParameter("@NotAColumn", 2);
                int code = record.submit(BusinessBase.OperatorType.Add, BusinessBase.LoggerType.OnlyEror);
                DataTable structure = (DataTable)DataSource.getStructures()["Struct5"];
                return code + " " + string.Join(",", structure.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            }));
            Assert.Equal("甲", Db.Query("Main", "SELECT Name FROM Struct5 WHERE ID = 1").Rows[0][0]);
        }
    }
}
