/*
 * Runs SystemDataClear as user 18 inside page requests. The tests list the imported charges and
 * prepayments of a named batch, read, change and delete single records, and page houses and
 * imported deposits within the user's houses. The constructor writes the shared rows in Main the
 * first time it runs. The helpers flatten each paged result as its total, a space and the values
 * of the listed columns. Only rows of a batch that is not cancelled count as imported; records
 * outside such a batch answer a negative code that names them.
 */
using System.Data;
using System.Linq;
using BelleRia.Ado;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>Imported charges, prepayments and deposits cleaned up by signed-in user 18.</summary>
    [Collection("Web")]
    public class DataClearTests
    {
        /// <summary>
        /// Fields split on § and name from value on ∝. Batches 1801 and 1802 share this name, and
        /// charge 1813 of the cancelled 1802 is never listed.
        /// </summary>
        private const string Batch = "DataFlag∝0§BatchName∝清理批次18§HouseID∝0§HouseName∝§OperUserID∝0";

        /// <summary>
        /// xUnit builds a new instance for each test, so the rows are inserted only while house
        /// 1801 is absent. That way the Seed.Insert identity values are written once.
        /// </summary>
        public DataClearTests()
        {
            if (Db.Query("Main", "SELECT 1 FROM CRM_HouseInfo WHERE ID = 1801").Rows.Count > 0)
                return;
            // User 18 sees precinct 1801 and its houses 1803 and 1804; house 1805 lies in precinct 1806. Batch 1802 is cancelled.
            Seed.Insert("Main", "CRM_HouseInfo", "ID, AncestorID, HouseName, OrderStr, ResKind", "1801, '|0|', 'P', 'a', 1", "1803, '|0|1801|', N'1栋101', 'b', 5",
                "1804, '|0|1801|', N'1栋102', 'c', 5", "1805, '|0|1806|', 'Q', 'd', 5");
            Seed.Insert("Main", "Wygl_Tenement_CustomerInfo", "ID, CustomerName", "1881, N'业主甲'");
            Seed.Insert("Main", "System_DataImportBatch", "ID, BatchName, ImportType, IsCanceled", "1801, N'清理批次18', 1, 0", "1802, N'清理批次18', 1, 1");
            Seed.Insert("Main", "Wygl_Charge_CustomerChargeDetail", "ID, ImportBatchID, HouseID, CustomerID, ChargeSum, CalcStartDate",
                "1811, 1801, 1803, 1881, 100, '2026-01-01'", "1812, 1801, 1804, 1881, 120, NULL", "1813, 1802, 1803, 1881, 130, NULL", "1814, NULL, 1803, 1881, 140, NULL");
            Seed.Insert("Main", "Wygl_Charge_PrePaymentDetail", "ID, ImportBatchID, HouseID, BeforeBalance, OccurBalance, AfterBalance",
                "1821, 1801, 1803, 10, 20, 30", "1822, 1801, 1804, 0, 5, 5", "1823, NULL, 1803, 0, 7, 7");
            Db.Execute("Main", "INSERT INTO CRM_OperatorHouse (OperatorCode, HouseID, AncestorID) VALUES (18, 1801, '|0|') " +
                "INSERT INTO Wygl_Tenement_Sales (HouseID, CustomerID, TenementStatus) VALUES (1803, 1881, 1) " +
                "INSERT INTO Wygl_Charge_ChargeDepositDetail (HouseID, OccurBalance, RealDoDate, IsImportData) " +
                "VALUES (1803, 100, '2026-03-01 10:00', 1), (1804, 200, '2026-03-02', 1), (1804, 300, '2026-03-01', 0), (1805, 400, '2026-03-01', 1)");
        }

        /// <summary>
        /// Type 1 lists charges and type 2 prepayments, as the tests use them.
        /// </summary>
        private static string Imported(int type, int size, int page, string column)
        {
            int total;
            string rows = Seed.Text(new SystemDataClear().GetImportData(type, Batch, size, page, out total, null), column);
            return total + " " + rows;
        }

        private static string Houses(string condition, int size, int page, params string[] columns)
        {
            int total;
            string rows = Seed.Text(new SystemDataClear().GetHouseInfo(condition, size, page, out total, null), columns);
            return total + " " + rows;
        }

        /// <summary>
        /// The page size is fixed at 10; only the page changes.
        /// </summary>
        private static string Deposits(string condition, int page = 0)
        {
            int total;
            string rows = Seed.Text(new SystemDataClear().GetDepositInfo(condition, 10, page, out total, null), "HouseName", "OccurBalance");
            return total + " " + rows;
        }

        [Fact]
        public void ImportedChargesAreListedReadModifiedAndDeleted()
        {
            Assert.Equal("2 1812 | 1811,1803,1栋101,业主甲,100.00,2026-01-01 | 1 0 1 | 1 1811", Web.Get("/Sys/DataClear.aspx", () =>
            {
                SystemDataClear clear = new SystemDataClear();
                // Two charges of batch 1801 count; 1813 is in the cancelled batch and 1814 is in
                // none. Size 1, page 1 gives 1812.
                string page = Imported(1, 1, 1, "ChargeDetailID");
                string one = Seed.Text(clear.GetChargeInfo(1811, null), "ChargeDetailID", "HouseID", "HouseName", "CustomerName", "ChargeSum", "CalcStartDate");
                // This class answers 1 for success. Reading 1813 gives no row because its batch is
                // cancelled, and after 1812 is deleted only 1811 is listed.
                return page + " | " + one + " | " + clear.ModifyChargeInfo(1811, "ChargeSum∝90§Discount∝10.5§PaidChargeSum∝79.5", null).Code + " " +
                    clear.GetChargeInfo(1813, null).Rows.Count + " " + clear.DeleteCharge(1812L, null).Code + " | " + Imported(1, 0, 0, "ChargeDetailID");
            }, "UserID", 18L));
            // The amounts come back with two decimals: 10.5 reads 10.50.
            Assert.Equal("90.00,10.50,79.50", Seed.Text("Main", "SELECT ChargeSum, Discount, PaidChargeSum FROM Wygl_Charge_CustomerChargeDetail WHERE ID = 1811"));
        }

        [Fact]
        public void PrepaymentsFollowTheSameRulesAndARecordNotImportedAnswersTheReason()
        {
            Assert.Equal("2 1821;1822 | 1821,30.00 | 1 | -1 账单[1814]不是有效批次的导入数据 | -2 预存记录[1823]不是有效批次的导入数据 | -1 预存记录[1823]不是有效批次的导入数据 | 1 | 1 1821",
                Web.Get("/Sys/DataClear.aspx", () =>
            {
                SystemDataClear clear = new SystemDataClear();
                // 1823 has no batch, so only 1821 and 1822 are listed.
                string all = Imported(2, 0, 0, "PreChargeDetailID"), one = Seed.Text(clear.GetPreChargeInfo(1821, null), "PreChargeDetailID", "AfterBalance");
                // Charge 1814 and prepayment 1823 are in no batch. Changing either answers -1, and
                // a delete list that includes 1823 answers -2; each result names the record.
                ReturnCode[] codes = { clear.ModifyPreChargeInfo(1821, "OccurBalance∝50§OperatorDate∝2026-04-01", null), clear.ModifyChargeInfo(1814, "ChargeSum∝1§Discount∝0§PaidChargeSum∝0", null),
                    clear.DeletePreCharge("1822,1823", null), clear.ModifyPreChargeInfo(1823, "OccurBalance∝1§OperatorDate∝", null), clear.DeletePreCharge("1822", null) };
                // Trim removes the trailing space when the summary is empty, so successes read
                // "1".
                return all + " | " + one + " | " + string.Join(" | ", codes.Select(c => (c.Code + " " + c.Summary).Trim())) + " | " + Imported(2, 0, 0, "PreChargeDetailID");
            }, "UserID", 18L));
            // Setting OccurBalance to 50 recomputes AfterBalance from BeforeBalance: 10 + 50 = 60.
            Assert.Equal("10.00,50.00,60.00,2026-04-01", Seed.Text("Main", "SELECT BeforeBalance, OccurBalance, AfterBalance, CONVERT(varchar(10), OperatorDate, 120) " +
                "FROM Wygl_Charge_PrePaymentDetail WHERE ID = 1821"));
        }

        /// <summary>
        /// Precinct 1801 of user 18 holds houses 1803 and 1804; 1805 is under precinct 1806 and
        /// does not appear even when asked for by ID. 1804 has no sale, so its customer is empty.
        /// An empty HouseID acts like 0, name 102 matches 1804, and HouseID 1803 wins over the name
        /// filter. Size 0 returns every row, and a page past the end gives the total with no rows.
        /// </summary>
        [Fact]
        public void HousesAndImportedDepositsOfTheUsersHousesArePagedAndFiltered()
        {
            // Deposits list only imported ones on the user's houses: 300 is not imported and 400
            // is on 1805. The day filter keeps 1803's 100 even though it carries a time of day.
            Assert.Equal("2 1803,业主甲;1804, | 2 1804 | 1 1804 | 1 1803 | 0  | 2 1栋101,100.00;1栋102,200.00 | 1 1栋101,100.00 | 1 1栋102,200.00 | 2 1803;1804 | 2  | 2 ", Web.Get("/Sys/DataClear.aspx", () =>
                string.Join(" | ", Houses("HouseID∝0§HouseName∝", 10, 0, "ID", "CustomerName"), Houses("HouseID∝§HouseName∝", 1, 1, "ID"),
                    Houses("HouseID∝0§HouseName∝102", 10, 0, "ID"), Houses("HouseID∝1803§HouseName∝102", 10, 0, "ID"), Houses("HouseID∝1805§HouseName∝", 10, 0, "ID"),
                    Deposits("HouseID∝1801§HouseName∝§OperateDate∝"), Deposits("HouseID∝0§HouseName∝§OperateDate∝2026-03-01"), Deposits("HouseID∝0§HouseName∝102§OperateDate∝"),
                    Houses("HouseID∝0§HouseName∝", 0, 0, "ID"), Houses("HouseID∝0§HouseName∝", 1, 5, "ID"), Deposits("HouseID∝1801§HouseName∝§OperateDate∝", 3)), "UserID", 18L));
        }
    }
}
