/*
 * Builds an upgrade notice from the first row of SystemUpgradeLog.Query, filling public fields
 * that callers read after the constructor. When that row's RemindType is 1 and its UpgradeTime
 * minutes since OperatorDate have not yet passed, UpgradeTime becomes the remaining seconds. When
 * RemindType is 2 and estimateUPDate is still ahead, it shows that date with no countdown.
 */
using BelleRia.Base;
using System;
using System.Data.SqlClient;
using System.Data;

namespace BelleRia.Ado
{
    public class SystemUpgradEntity
    {
        public int isRemind = 0;
        public int UpgradeTime = 0;
        public string UpgradeMessage = "";
        public string RemindMessage = "";
        /// <summary>
        /// Kept as the current time when neither case applies.
        /// </summary>
        public String CreateDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        public SystemUpgradEntity()
        {
            SystemUpgradeLog log = new SystemUpgradeLog();
            DataTable dt = log.Query();
            if (dt.Rows.Count > 0)
            {
                TimeSpan ts = System.DateTime.Now - PublicFuction.CNullToDate(dt.Rows[0]["OperatorDate"]);
                DataRow dr = dt.Rows[0];
                isRemind = PublicFuction.CNullToInt(dr["RemindType"]);
                // With UpgradeTime 10 and 200 seconds since OperatorDate, 200 is below 600, and
                // 600 - 200 = 400 seconds remain.
                if (isRemind == 1 && ts.TotalSeconds < PublicFuction.CNullToInt(dt.Rows[0]["UpgradeTime"])*60)//剩余的时间
                {
                    UpgradeTime = PublicFuction.CNullToInt(PublicFuction.CNullToInt(dt.Rows[0]["UpgradeTime"])*60 - ts.TotalSeconds);
                    UpgradeMessage = dt.Rows[0]["UpgradeContent"].ToString();
                    RemindMessage = dt.Rows[0]["RemindMessage"].ToString();
                    CreateDate = PublicFuction.CNullToDate(dt.Rows[0]["OperatorDate"],"yyyy-MM-dd HH:mm:ss");
                }
                else if (isRemind == 2 && PublicFuction.CNullToDate(dt.Rows[0]["estimateUPDate"])>System.DateTime.Now)
                {
                    // No countdown here; CreateDate shows the expected upgrade time instead.
                    UpgradeTime = 0;
                    UpgradeMessage = dt.Rows[0]["UpgradeContent"].ToString();
                    RemindMessage = dt.Rows[0]["RemindMessage"].ToString();
                    CreateDate = PublicFuction.CNullToDate(dt.Rows[0]["estimateUPDate"], "yyyy-MM-dd HH:mm:ss");
                }
            }
        }
    }
}
