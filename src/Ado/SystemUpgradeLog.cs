/*
 * Returns every upgrade log row, newest OperatorDate first, as a DataTable filled by
 * DataSource.Query.
 */
using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>
    /// 系统升级日志 System_UpgradeLog
    /// </summary>
    public class SystemUpgradeLog
    {
        /// <summary>
        /// 升级日志，最新的在前
        /// </summary>
        public DataTable Query()
        {
            DataTable dt = new DataTable();
            DataSource.Query("SELECT OperatorDate,RemindType,UpgradeTime,UpgradeContent,RemindMessage,estimateUPDate FROM System_UpgradeLog ORDER BY OperatorDate DESC", null, dt);
            return dt;
        }
    }
}
