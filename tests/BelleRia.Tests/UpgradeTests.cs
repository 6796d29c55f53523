/*
 * Checks the upgrade reminder that a signed-in page builds from the newest System_UpgradeLog row.
 * Each Log call inserts a row with a later OperatorDate, so each reminder reflects only the row
 * just added.
 */
using System;
using BelleRia.Ado;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>The upgrade reminder a signed-in page reads from the newest upgrade-log row.</summary>
    [Collection("Web")]
    public class UpgradeTests
    {
        /// <summary>
        /// Joins isRemind, UpgradeTime, UpgradeMessage, RemindMessage and CreateDate with "|" so
        /// one string carries every field.
        /// </summary>
        private static string Remind()
        {
            return Web.Get("/Main/Default.aspx", () =>
            {
                SystemUpgradEntity e = new SystemUpgradEntity();
                return e.isRemind + "|" + e.UpgradeTime + "|" + e.UpgradeMessage + "|" + e.RemindMessage + "|" + e.CreateDate;
            }, "UserID", 1L);
        }

        private static void Log(DateTime operatorDate, int remindType, int minutes, object estimate)
        {
            // UpgradeContent is the upgrade text followed by the remind type, so type 2 gives 升级2.
            Db.Execute("Main", "INSERT INTO System_UpgradeLog (OperatorDate, RemindType, UpgradeTime, UpgradeContent, RemindMessage, estimateUPDate) " +
                "VALUES (@p0, @p1, @p2, N'升级' + CONVERT(varchar(10), @p1), N'请保存', @p3)", operatorDate, remindType, minutes, estimate);
        }

        [Fact]
        public void RemindsOfARunningTimedUpgradeAndAPlannedOneStillAheadOnly()
        {
            // now is cut to whole seconds so it matches the formatted CreateDate; the planned
            // upgrade falls at 22:00 two days ahead.
            DateTime now = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), started = now.AddMinutes(-1), planned = now.Date.AddDays(2).AddHours(22);
            Log(started, 1, 10, null);
            string[] timed = Remind().Split('|');
            Assert.Equal(new[] { "1", "升级1", "请保存", started.ToString("yyyy-MM-dd HH:mm:ss") }, new[] { timed[0], timed[2], timed[3], timed[4] });
            // The upgrade started a minute ago and runs 10 minutes, so about 540 seconds remain;
            // the range allows for slow runs.
            Assert.InRange(int.Parse(timed[1]), 420, 541);

            // A planned upgrade reports 0 remaining and its planned time as CreateDate.
            Log(now.AddSeconds(-40), 2, 0, planned);
            Assert.Equal("2|0|升级2|请保存|" + planned.ToString("yyyy-MM-dd HH:mm:ss"), Remind());

            // A timed upgrade whose minutes have run out and a planned one already past: nothing.
            Log(now.AddSeconds(-30), 1, 0, null);
            // Both messages come back empty, while isRemind still shows the row's type.
            Assert.Matches(@"^1\|0\|\|\|", Remind());
            Log(now.AddSeconds(-20), 2, 0, now.AddDays(-1));
            Assert.Matches(@"^2\|0\|\|\|", Remind());
        }
    }
}
