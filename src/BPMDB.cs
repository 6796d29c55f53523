using System.Configuration;

namespace BelleRia
{
    /// <summary>
    /// 流程（BPM）数据库
    /// </summary>
    public class BPMDB
    {
        /// <summary>
        /// 流程数据库的连接字符串（配置项 BPMConnectionString）
        /// </summary>
        public static string GetConnectionString()
        {
            return ConfigurationSettings.AppSettings["BPMConnectionString"];
        }
    }
}
