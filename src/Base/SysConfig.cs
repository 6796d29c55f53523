/*
 * Reads connection strings from appSettings on every access, so a missing key yields null.
 */
using System.Configuration;

namespace BelleRia.Base
{
    /// <summary>
    /// 系统配置：主库与历史库的连接字符串
    /// </summary>
    public class SysConfig
    {
        public static string ConnectionString
        {
            get { return ConfigurationSettings.AppSettings["ConnectionString"]; }
        }

        public static string HistoryConnectionString
        {
            get { return ConfigurationSettings.AppSettings["HistoryConnectionString"]; }
        }
    }
}
