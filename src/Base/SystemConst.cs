namespace BelleRia.Base
{
    /// <summary>
    /// 系统常量
    /// </summary>
    public class SystemConst
    {
        /// <summary>
        /// 查询结果默认表名
        /// </summary>
        public const string DefaultTableName = "Table";

        /// <summary>
        /// 执行语句时丢弃结果所用的表名
        /// </summary>
        public const string ExecuteTableName = "ExecuteTable";
    }
}
