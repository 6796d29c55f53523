/*
 * Tests for system_CompanyPermission and System_PageControlRoleRights, run inside the page bodies
 * passed to Web.Run and Web.Get with UserID 1. Each test seeds rows in Main, calls the business
 * method in the page body, and then checks both the value the call returns and the rows left in
 * the database. Seed writes rows with fixed identity values and flattens tables to "a,b;c,d"
 * strings, so each assertion compares a single string. Each test uses its own company or role
 * number (16, 162, 17), which keeps its WHERE clauses off the other tests' rows.
 */
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.Business;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>Rows for the tests: written with their identity values, read as "a,b;c,d".</summary>
    internal static class Seed
    {
        /// <summary>
        /// Puts every row in one statement between SET IDENTITY_INSERT ON and OFF, so the given ID
        /// values are written as they stand. For example, rows "1, 'a'" and "2, 'b'" become VALUES
        /// (1, 'a'), (2, 'b').
        /// </summary>
        public static void Insert(string db, string table, string columns, params string[] rows)
        {
            Db.Execute(db, "SET IDENTITY_INSERT " + table + " ON INSERT INTO " + table + " (" + columns + ") VALUES (" + string.Join("), (", rows) + ") SET IDENTITY_INSERT " + table + " OFF");
        }

        /// <summary>
        /// Joins rows with ';' and each row's values with ','. DBNull prints as nothing, which is
        /// where the runs of commas in the expected strings come from. Named columns are taken in
        /// the order given; with no names, or a table with no columns, the whole table is used.
        /// Rows (1,'a') and (2,null) give "1,a;2,", and an empty table gives "".
        /// </summary>
        public static string Text(DataTable dt, params string[] columns)
        {
            return string.Join(";", (columns.Length == 0 || dt.Columns.Count == 0 ? dt : dt.DefaultView.ToTable(false, columns)).Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        }

        /// <summary>
        /// Flattens the result of a query with all its columns, in select order.
        /// </summary>
        public static string Text(string db, string sql, params object[] values)
        {
            return Text(Db.Query(db, sql, values));
        }
    }

    /// <summary>A company's menu rights, and the page-control rights of a role.</summary>
    [Collection("Web")]
    public class CompanyTests
    {
        /// <summary>
        /// Adds a config row for the company with SystemID 2 and IsFlag 1 and returns its ID as
        /// text. The lookup reads the first row for the company, so callers need a company number
        /// no other test uses.
        /// </summary>
        private static string Config(int company)
        {
            Db.Execute("Main", "INSERT INTO Service_ServerUpgradeConfig (CompanyID, SystemID, IsFlag) VALUES (@p0, 2, 1)", company);
            return Db.Query("Main", "SELECT ID FROM Service_ServerUpgradeConfig WHERE CompanyID = @p0", company).Rows[0][0].ToString();
        }

        /// <summary>
        /// M2 and M3 start with right 11111. After batchSet returns 100: M1, its child M11 and M2
        /// hold the tree's rights with IsFlag 0; M3 (all zeros) and M4 (no right) have no row; the
        /// page output reports 4 records; and the config row's IsFlag is 0.
        /// </summary>
        [Fact]
        public void BatchSetWritesTheTreesRightsAndPopsTheCount()
        {
            Config(16);
            Db.Execute("Main", "INSERT INTO system_CompanyPermission (CompanyID, SystemID, MenuID, MenuRight, IsFlag) VALUES (16, 2, 'M2', '11111', 1), (16, 2, 'M3', '11111', 1)");
            WebResult page = Web.Run("/Sys/CompanyPermission.aspx", () =>
            {
                // The root's empty MenuId leaves no row of its own. M1 fills every descriptive
                // field so each one can be checked in its own column, while M11 sets only OrderId
                // and IsLeaf.
                MenuItem root = new MenuItem { MenuId = "", Childs = new[] {
                    new MenuItem { MenuId = "M1", MenuRight = "11000", MenuName = "菜单一", ParentId = "0", Url = "m1.aspx", Layer = "1", IconIndex = "2", OrderId = "",
                        HotKey = "F1", IsSys = "0", ModeType = "3", FatherModuleID = "F", Childs = new[] { new MenuItem { MenuId = "M11", MenuRight = "10000", OrderId = "7", IsLeaf = true } } },
                    new MenuItem { MenuId = "M2", MenuRight = "10100" }, new MenuItem { MenuId = "M3", MenuRight = "00000" }, new MenuItem { MenuId = "M4" } } };
                Assert.Equal(100, new system_CompanyPermission().batchSet("16", "2", new MenuTree { Root = root }));
            }, "UserID", 1L);
            Assert.Contains("成功设置4条记录!", page.Output);
            // M11 sets no ParentId, and its FatherMenuID comes out empty. The trailing "|0" is the
            // config row's IsFlag.
            Assert.Equal("M1,11000,0,菜单一,0,m1.aspx,1,0,2,,F1,0,3,F;M11,10000,0,,,,,1,,7,,,,;M2,10100,0,,,,,,,,,,,|0", Seed.Text("Main",
                "SELECT MenuID, MenuRight, IsFlag, MenuName, FatherMenuID, URL, Layer, IsLeaf, IconIndex, OrderID, HotKey, IsSys, ModeType, FatherModuleID " +
                "FROM system_CompanyPermission WHERE CompanyID = 16 ORDER BY MenuID") + "|" + Seed.Text("Main", "SELECT IsFlag FROM Service_ServerUpgradeConfig WHERE CompanyID = 16"));
        }

        /// <summary>JavaScript's escape(), which the page applies twice to what the target system sends.</summary>
        private static string Escape(string s)
        {
            // ASCII letters, digits and @*_+-./ stay as they are; other characters below 256
            // become %XX, and the rest become %uXXXX. Applied twice, "=" goes to "%3D" and then
            // "%253D", and "∝" goes to "%u221D" and then "%25u221D".
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
                b.Append(c < 128 && (char.IsLetterOrDigit(c) || "@*_+-./".IndexOf(c) >= 0) ? c.ToString() : c < 256 ? "%" + ((int)c).ToString("X2") : "%u" + ((int)c).ToString("X4"));
            return b.ToString();
        }

        /// <summary>
        /// OLD is a SystemID 2 row and is replaced by the listed menus; KEPT belongs to SystemID 3
        /// and survives.
        /// </summary>
        [Fact]
        public void TargetMenuReplacesTheRowsWhichAreListedAndFlaggedByConfigID()
        {
            string id = Config(162);
            Db.Execute("Main", "INSERT INTO system_CompanyPermission (CompanyID, SystemID, MenuID, MenuRight, IsFlag) VALUES (162, 2, 'OLD', '1', 0), (162, 3, 'KEPT', '1', 1)");
            Assert.Equal("-100 从客户获取到的信息中，参数个数不正确！ 100 100 T1,目标?菜单&'一,t1.aspx,;T2,二,,5", Web.Get("/Sys/TargetMenu.aspx?id=" + id, () =>
            {
                system_CompanyPermission permission = new system_CompanyPermission();
                string config = HttpContext.Current.Request.QueryString["id"];
                // Title and value without op and end are rejected with -100 and the
                // parameter-count message.
                ReturnCode bad = permission.UpdateFromTargetMenu(config, "title=MenuID&value=T9");
                // Fields split on ∝ and rows on §. T1's OrderID and T2's URL are empty, and T2's
                // OrderID is 5. The expected name shows ※ and 卐 coming back as ? and &.
                ReturnCode good = permission.UpdateFromTargetMenu(config, "op=menu&" +
                    Escape(Escape("title=MenuID∝MenuName∝URL∝OrderID")) + "&" + Escape(Escape("value=T1∝目标※菜单卐'一∝t1.aspx∝§T2∝二∝∝5")) + "&end=1");
                return bad.Code + " " + bad.Summary + " " + good.Code + " " + permission.updateIsFlag(config, 0).Code + " " +
                    Seed.Text(permission.QueryPermission(config), "MenuID", "MenuName", "URL", "OrderID");
            }, "UserID", 1L));
            // Each row reads SystemID, MenuID, MenuRight and IsFlag run together: "2" + "T1" +
            // "11111" + "0" gives "2T1111110". ORDER BY 1 sorts the config row's "0" first.
            Assert.Equal("0;2T1111110;2T2111110;3KEPT11", Seed.Text("Main", "SELECT IsFlag FROM Service_ServerUpgradeConfig WHERE CompanyID = 162 UNION ALL " +
                "SELECT CONVERT(varchar(5), SystemID) + MenuID + MenuRight + CONVERT(varchar(5), IsFlag) FROM system_CompanyPermission WHERE CompanyID = 162 ORDER BY 1"));
        }

        /// <summary>
        /// Role 17 starts with a right on control 1713, which belongs to a page of 17B.
        /// </summary>
        [Fact]
        public void PageControlRightsOfAMenuTreeAreReadAndSavedForARole()
        {
            // 17A1 is a child of 17A and 17A11 a child of 17A1; pages 1701 and 1702 hang on 17A
            // and 17A11.
            Db.Execute("Main", "INSERT INTO System_Menu (MenuID, FatherMenuID) VALUES ('17A', '0'), ('17A1', '17A'), ('17A11', '17A1'), ('17B', '0') " +
                "INSERT INTO System_PageControlRoleRights (RoleID, PageControlItemsID, ReadRight, ModifyRight) VALUES (17, 1713, 1, 1)");
            Seed.Insert("Main", "System_Page", "PageID, MenuID, PageName, PageUrl", "1701, '17A', N'页一', 'p1.aspx'", "1702, '17A11', N'页二', 'p2.aspx'", "1703, '17B', N'页三', 'p3.aspx'");
            Seed.Insert("Main", "System_PageControlItems", "ID, PageID, ControlName", "1711, 1701, N'保存'", "1712, 1702, N'删除'", "1713, 1703, N'打印'");
            Assert.Equal("1 -1 1 1 17A,1701,页一,p1.aspx,1711,保存,17,1,0;17A11,1702,页二,p2.aspx,1712,删除,17,1,1", Web.Get("/Sys/PageControlRights.aspx", () =>
            {
                System_PageControlRoleRights rights = new System_PageControlRoleRights();
                // "true" is accepted as a right and stored as 1.
                ReturnCode saved = rights.Save(17, "1711∝1∝0§1712∝true∝1");
                // A control ID that is not a number answers -1 and leaves the rows from the
                // previous save in place.
                ReturnCode bad = rights.Save(17, "x∝1∝1");
                // Get(17, "17A1") finds only 17A11's page. Get(18, "17B") still lists control 1713
                // although role 18 has no right rows. Get(17, "17A") lists the controls of the
                // menu's own page and its grandchild's page.
                return saved.Code + " " + bad.Code + " " + rights.Get(17, "17A1").Rows.Count + " " + rights.Get(18, "17B").Rows.Count + " " +
                    Seed.Text(rights.Get(17, "17A"), "MenuID", "PageID", "PageName", "PageUrl", "CtrlID", "ControlName", "roleID", "ReadRight", "ModifyRight");
            }, "UserID", 1L));
            // The seeded right on 1713 is gone: a save replaces every earlier row of the role.
            Assert.Equal("1711,1,0;1712,1,1", Seed.Text("Main", "SELECT PageControlItemsID, ReadRight, ModifyRight FROM System_PageControlRoleRights WHERE RoleID = 17 ORDER BY 1"));
        }
    }
}
