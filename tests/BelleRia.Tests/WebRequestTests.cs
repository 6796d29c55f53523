/*
 * Checks that WebRequest.add, run inside a simulated page request to /Web/Request.aspx through
 * Web.Get, stores rows in the WEB_Request table of the Main database. One call fills every field,
 * and a second passes only name, company and IP. The test expects 100 from each call and then
 * reads the rows back by company.
 */
using System.Data;
using BelleRia.Ado;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>A customer's web request, stored from a page.</summary>
    [Collection("Web")]
    public class WebRequestTests
    {
        [Fact]
        public void AddStoresTheRequestInWebRequest()
        {
            Assert.Equal("100 100", Web.Get("/Web/Request.aspx", () =>
            {
                WebRequest request = new WebRequest();
                return request.add("张三", "公司22", "工程部", "13800000022", "zs@test.cn", "想试用", "物业系统", "10.0.0.22") + " "
                    + request.add("李四", "公司22b", "", "", "", "", "", "10.0.0.23");
            }));
            // Rows are looked up by Company, so each add call uses its own company value to find
            // its row.
            Assert.Equal("李四", Db.Query("Main", "SELECT Name FROM WEB_Request WHERE Company = @p0", "公司22b").Rows[0][0]);
            DataRow row = Db.Query("Main", "SELECT * FROM WEB_Request WHERE Company = @p0", "公司22").Rows[0];
            Assert.Equal("张三 工程部 13800000022 zs@test.cn 想试用 物业系统 10.0.0.22", string.Join(" ",
                row["Name"], row["Department"], row["Phone"], row["Email"], row["Remark"], row["Product"], row["CreateIP"]));
        }
    }
}
