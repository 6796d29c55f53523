using System.Configuration;

namespace BelleRia.BPMWorkFlow
{
    /// <summary>
    /// 工作流数据库设置
    /// </summary>
    public class BPMDBSetting
    {
        /// <summary>
        /// 从主库访问工作流表的前缀 [库名].dbo.；未配置 BPMDBName 时为 ""（工作流表在主库中）
        /// </summary>
        public static string DBNameSql
        {
            get
            {
                string name = ConfigurationSettings.AppSettings["BPMDBName"];
                return string.IsNullOrEmpty(name) ? string.Empty : "[" + name + "].dbo.";
            }
        }
    }
}
