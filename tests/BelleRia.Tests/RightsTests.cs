/*
 * Checks that a user's menu rights come from the roles that user holds, and that the charge-item
 * combos render the table's rows as XML options. xUnit builds a new instance for each test, so the
 * constructor resets the role and user rows before every test. Each test runs its code inside a
 * page request through Web.Get, Run or Send, passing the session as name/value pairs. Rights are
 * compared as five-character strings in read, modify, add, delete, print order, which is also the
 * order of the MenuRight column.
 */
using System.Data;
using System.Linq;
using BelleRia.Base;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>Menu rights of the signed-in user, and the charge-item combos.</summary>
    [Collection("Web")]
    public class RightsTests
    {
        /// <summary>
        /// Each DELETE runs before its INSERT, so repeated construction never doubles the rows and
        /// a user's rights stay exactly these.
        /// </summary>
        public RightsTests()
        {
            // User 9001 has roles 9001 (read and modify M9) and 9002 (print M8); user 9002 has role
            // 9002 only; role 9003 grants everything to nobody.
            Db.Execute("Main", "DELETE FROM System_RoleUser WHERE UserID IN (9001, 9002) DELETE FROM System_RoleRight WHERE RoleID IN (9001, 9002, 9003)");
            Db.Execute("Main", "INSERT INTO System_RoleUser (RoleID, UserID) VALUES (9001, 9001) INSERT INTO System_RoleUser (RoleID, UserID) VALUES (9002, 9001) INSERT INTO System_RoleUser (RoleID, UserID) VALUES (9002, 9002)");
            // Role 9003 grants 11111 on M9 but belongs to no user, so any 1 beyond 11000 for M9
            // would show rights taken from a role the user does not hold.
            Db.Execute("Main", "INSERT INTO System_RoleRight (RoleID, MenuID, MenuRight) VALUES (9001, 'M9', '11000') INSERT INTO System_RoleRight (RoleID, MenuID, MenuRight) VALUES (9002, 'M8', '00001') INSERT INTO System_RoleRight (RoleID, MenuID, MenuRight) VALUES (9003, 'M9', '11111')");
        }

        private static string Rights(bool read, bool modify, bool add, bool delete, bool print)
        {
            // For example, (true, true, false, false, true) gives "11001".
            return string.Concat(new[] { read, modify, add, delete, print }.Select(b => b ? "1" : "0"));
        }

        [Fact]
        public void RolesOfTheUserGrantTheirRights()
        {
            // For M9 alone, role 9001 gives 11000. For "M9,M8" the expected 11001 is the union of
            // both menus' rights, 11000 from M9 and 00001 from M8. The NoMsg variant must agree
            // with Authorization on both.
            Assert.Equal("11000 11001 11000 11001 M8:00001,M9:11000", Web.Get("/System/Menu.aspx", () =>
            {
                Authorization one = new Authorization("M9"), both = new Authorization("M9,M8");
                AuthorizationNoMsg oneNoMsg = new AuthorizationNoMsg("M9"), bothNoMsg = new AuthorizationNoMsg("M9,M8");
                // The fragment is appended to GetRight's own query, hence the leading " And". The
                // expected rows are only the user's M8 and M9 rows, sorted, with nothing from role
                // 9003.
                DataTable table = oneNoMsg.GetRight(" And MenuID IN ('M8', 'M9')");
                return string.Join(" ", Rights(one.Read, one.Modify, one.Add, one.Delete, one.Print), Rights(both.Read, both.Modify, both.Add, both.Delete, both.Print),
                    Rights(oneNoMsg.Read, oneNoMsg.Modify, oneNoMsg.Add, oneNoMsg.Delete, oneNoMsg.Print), Rights(bothNoMsg.Read, bothNoMsg.Modify, bothNoMsg.Add, bothNoMsg.Delete, bothNoMsg.Print),
                    string.Join(",", table.Rows.Cast<DataRow>().Select(r => r["MenuID"] + ":" + r["MenuRight"]).OrderBy(s => s)));
            }, "UserID", 9001L, "UserName", "李四"));
        }

        [Fact]
        public void NoUserIsRedirectedToTimeout()
        {
            // With no UserID in the session, construction ends the request with a 302 to
            // /timeout.aspx.
            WebResult result = Web.Run("/System/Menu.aspx", () => new Authorization("M9"));
            Assert.Equal(302, result.Status);
            Assert.Equal("/timeout.aspx", result.Location);
            // An empty-string UserID counts as no user, and the NoMsg variant redirects as well.
            result = Web.Run("/System/Menu.aspx", () => new AuthorizationNoMsg("M9"), "UserID", "");
            Assert.Equal(302, result.Status);
            Assert.Equal("/timeout.aspx", result.Location);
        }

        [Fact]
        public void NoReadRightGoesToNoPowerOnlyWithMessages()
        {
            // User 9002 has no M9 row, so Authorization writes the no-power page as output with
            // status 200 instead of redirecting.
            WebResult result = Web.Run("/System/Menu.aspx", () => new Authorization("M9"), "UserID", 9002L);
            Assert.Equal(200, result.Status);
            Assert.Equal("page:/noPower.aspx", result.Output);
            // The same user through AuthorizationNoMsg gets no redirect, only all five flags
            // false.
            result = Web.Send("/System/Menu.aspx", null, null, (System.Func<string>)(() =>
            {
                AuthorizationNoMsg rights = new AuthorizationNoMsg("M9");
                return Rights(rights.Read, rights.Modify, rights.Add, rights.Delete, rights.Print);
            }), "UserID", 9002L);
            Assert.Equal(200, result.Status);
            Assert.Equal("00000", result.Value);
        }

        [Fact]
        public void ChargeItemCombosListTheItems()
        {
            Db.Execute("Main", "DELETE FROM Wygl_Charge_ChargeItem");
            // On an empty table the output is only the XML wrapper, without even the -1 option.
            Assert.Equal("<?xml version=\"1.0\" ?><complete></complete>", Web.Get("/Charge/Item.aspx", () => new ControlsHelper().GetComboChargeItem()));
            Db.Execute("Main", "INSERT INTO Wygl_Charge_ChargeItem (ChargeItemName) VALUES (N'物业费') INSERT INTO Wygl_Charge_ChargeItem (ChargeItemName) VALUES (N'水费')");
            // The IDs are read back because the database assigns them, and the expected options
            // must list them in ID order.
            DataTable items = Db.Query("Main", "SELECT ID, ChargeItemName FROM Wygl_Charge_ChargeItem ORDER BY ID");
            string options = string.Concat(items.Rows.Cast<DataRow>().Select(r => "<option value=\"" + r["ID"] + "\">" + r["ChargeItemName"] + "</option>"));
            Assert.Equal("<?xml version=\"1.0\" ?><complete><option value=\"-1\">全选</option>" + options + "</complete>",
                Web.Get("/Charge/Item.aspx", () => new ControlsHelper().GetComboChargeItem()));
            // The pre-charge combo adds a value-0 option between the -1 option and the items.
            Assert.Equal("<?xml version=\"1.0\" ?><complete><option value=\"-1\">全选</option><option value=\"0\">综合预收款</option>" + options + "</complete>",
                Web.Get("/Charge/Item.aspx", () => new ControlsHelper().GetComboPreChargeItem()));
        }
    }
}
