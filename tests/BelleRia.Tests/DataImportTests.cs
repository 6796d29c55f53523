/*
 * Drives one import batch through its whole life and compares every observed result with the fixed
 * string Done. It runs once against the main database and once against a company database reached
 * through a DBAccessID. Life makes the calls inside a page request and picks the plain or
 * DBAccessID overload at each step by the same test. It joins codes, flags and messages into one
 * space-separated string, so the order of values in Done must follow the order Life collects them
 * in. The company test registers the company database's encrypted connection string in
 * System_ParamValue first and removes it again in finally.
 */
using System.Web;
using BelleRia.Ado;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>Import batches, on the main database and on a company database (DBAccessID 1902).</summary>
    [Collection("Web")]
    public class DataImportTests
    {
        // Added; the name again refused; a failed check, not a success; a passing one, a success; not imported yet; marked imported;
        // found by name, ID and data, same file, by precinct and by QueryBatch, none for another precinct; repeated personnel (not before);
        // cleared, gone; an unknown batch's reason.
        private const string Done = "1 -1 1 False 1 True False 100 True True True True 1 1 True 0 True False 1 清除批次成功！ False -2 导入批次[999999]不存在";

        /// <summary>A batch's life through the plain methods (db null) or those given a DBAccessID; the rows it needs are written to database name.</summary>
        private static string Life(string batch, string db, string name)
        {
            SystemDataImport import = new SystemDataImport();
            // A null db selects the plain overloads throughout, so both tests share a single
            // sequence of steps and a single expected string.
            bool main = db == null;
            int id = (main ? import.AddFileInfo(batch, "导入.xls", 9, "md5", 2) : import.AddFileInfo(batch, "导入.xls", 9, "md5", 2, db)).Code;
            // q is the QueryBatch filter, with fields joined by '§' and the batch name
            // URL-encoded. DBAccessID is added only for the company database. Appending "1" later
            // turns the precinct 1901 into 19011, where no batch lives, so that query is expected
            // to return 0 rows.
            string bid = id.ToString(), q = "BatchName=" + HttpUtility.UrlEncode(batch) + "§IsImport=1§DataFlag=2" + (main ? "" : "§DBAccessID=" + db) + "§PreinctIds=1901";
            // The same name with a leading space and empty file details is expected to be refused
            // with -1, so the name is matched after trimming.
            int twice = (main ? import.AddFileInfo(" " + batch, "", 0, "", 2) : import.AddFileInfo(" " + batch, "", 0, "", 2, db)).Code;
            // A check recorded with state 3 must leave IsSuccess false; only the later check with
            // state 0 makes it true.
            int failed = (main ? import.AddCheckInfo(bid, batch, "导入.xls", 3) : import.AddCheckInfo(bid, batch, "导入.xls", 3, db)).Code;
            bool failedOk = main ? import.IsSuccess(batch) : import.IsSuccess(batch, db);
            int check = (main ? import.AddCheckInfo(bid, batch, "导入.xls", 0) : import.AddCheckInfo(bid, batch, "导入.xls", 0, db)).Code;
            bool ok = main ? import.IsSuccess(batch) : import.IsSuccess(batch, db);
            // Read before SetImportBatch, so Done expects False here and True at the first entry
            // of found.
            bool importedBefore = main ? import.IsExistsBatch(batch) : import.IsExistsBatch(batch, db);
            int set = (main ? import.SetImportBatch(batch, bid) : import.SetImportBatch(batch, bid, db)).Code;
            // Moves the batch into precinct 1901, which both q and GetBatchByPrecinctId look for.
            // It also adds a charge-detail row tied to the batch so IsExistsBatchData has data to
            // find, plus a personnel sample row whose name carries surrounding spaces.
            Db.Execute(name, "UPDATE System_DataImportBatch SET PrecinctID = 1901 WHERE ID = @p0 " +
                "INSERT INTO Wygl_Charge_CustomerChargeDetail (ImportBatchID, ChargeSum) VALUES (@p0, 1) INSERT INTO [人事数据样表] ([姓名], [身份证号码]) VALUES (N' 重复人 ', '19')", id);
            bool repeatBefore = main ? import.IsRepeatUsers() : import.IsRepeatUsers(db);
            Db.Execute(name, "INSERT INTO System_Users (UserName, PostTitle) VALUES (N'重复人', '19')");
            // The file name is passed to IsSameBatch with surrounding spaces and is still expected
            // to match the stored "导入.xls".
            object[] found = {
                main ? import.IsExistsBatch(batch) : import.IsExistsBatch(batch, db),
                ((main ? import.GetBatchId(batch) : import.GetBatchId(batch, db)) == id),
                main ? import.IsExistsBatch((long)id) : import.IsExistsBatch((long)id, db),
                main ? import.IsExistsBatchData(id) : import.IsExistsBatchData(id, db),
                main ? import.IsSameBatch(batch, " 导入.xls ") : import.IsSameBatch(batch, " 导入.xls ", db),
                (main ? import.GetBatchByPrecinctId("1901, x") : import.GetBatchByPrecinctId("1901, x", db)).Rows.Count,
                import.QueryBatch(q).Select("ID = " + id + " AND IsCheck = 1 AND IsSuccess = 1").Length == 1,
                import.QueryBatch(q + "1").Rows.Count, main ? import.IsRepeatUsers() : import.IsRepeatUsers(db), repeatBefore };
            // After clearing, IsExistsBatch by ID must be False. Clearing the unknown batch 999999
            // must return -2 with a message naming that ID.
            ReturnCode cleared = main ? import.ClearImportBatch(bid) : import.ClearImportBatch(bid, db);
            bool after = main ? import.IsExistsBatch((long)id) : import.IsExistsBatch((long)id, db);
            ReturnCode missing = main ? import.ClearImportBatch("999999") : import.ClearImportBatch("999999", db);
            return string.Join(" ", id > 0 ? 1 : id, twice, failed, failedOk, check, ok, importedBefore, set, string.Join(" ", found),
                cleared.Code, cleared.Summary, after, missing.Code, missing.Summary);
        }

        [Fact]
        public void ABatchIsAddedCheckedImportedFoundAndCleared()
        {
            // Web.Get runs Life inside a request for the import page with UserID set to 19.
            Assert.Equal(Done, Web.Get("/Sys/DataImport.aspx", () => Life("导入批次19", null, "Main"), "UserID", 19L));
        }

        [Fact]
        public void WithADBAccessIDAbove1TheBatchLivesOnTheCompanyDatabase()
        {
            // The company database for DBAccessID 1902 is looked up from a System_ParamValue row
            // of type 90100585 keyed by that ID, holding Import19's connection string encrypted.
            Db.Execute("Main", "INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValue) VALUES (90100585, 1902, @p0)", Db.Encrypt(Db.ConnectionString("Import19")));
            try
            {
                Assert.Equal(Done + " True", Web.Get("/Sys/DataImport.aspx", () => Life("公司批次19", "1902", "Import19") + " " +
                    (new SystemDataImport().AddFileInfo("主库批次19", "", 0, "", 2, "1").Code > 0), "UserID", 19L));
                Assert.Equal("公司批次19 主库批次19", Seed.Text("Import19", "SELECT BatchName FROM System_DataImportBatch WHERE BatchName LIKE N'%批次19'") + " " +
                    Seed.Text("Main", "SELECT BatchName FROM System_DataImportBatch WHERE BatchName IN (N'公司批次19', N'主库批次19')"));
            }
            finally
            {
                // Runs even when an assertion fails, so other tests in the Web collection never
                // see a company 1902 mapping.
                Db.Execute("Main", "DELETE FROM System_ParamValue WHERE ParamTypeID = 90100585 AND ParamValueID = 1902");
            }
        }
    }
}
