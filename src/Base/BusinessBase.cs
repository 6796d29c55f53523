/*
 * Builds INSERT, UPDATE or DELETE text for one table from the parameters gathered in Parameters,
 * then executes it and logs the outcome. getStructure reads a table's columns once and keeps them
 * in a shared Hashtable. submit uses those columns to keep only the parameters whose names match
 * real columns. The whole parameter list is passed to Execute, and is then replaced by an empty
 * one, so each submit consumes what was added before it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using BelleRia.Log;

namespace BelleRia.Base
{
    /// <summary>
    /// 单表业务基类：按参数生成并提交新增、修改、删除语句
    /// </summary>
    public class BusinessBase
    {
        public enum OperatorType { Add, Update, Delete }

        public enum LoggerType { Add, OnlyEror }

        /// <summary>
        /// Static, so every BusinessBase instance writes to the same DB log.
        /// </summary>
        private static ILogger logger = new DBLogger();

        protected Database DataSource = new Database();

        public BusinessBase(string tableName)
        {
            _tableName = tableName;
        }

        private string _tableName;

        public string TableName
        {
            get { return _tableName; }
        }

        /// <summary>
        /// Filled by callers between submits and reset by submit after every execution, whether it
        /// succeeded or failed.
        /// </summary>
        private ParameterList _parameters = new ParameterList();

        public ParameterList Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// 提交：参数中是本表字段的写入（新增为字段值，修改为 SET），条件取自 Parameters.addConditions
        /// </summary>
        public int submit(OperatorType operatorType, LoggerType loggerType)
        {
            DataTable structure = getStructure();
            List<string> columns = new List<string>();
            for (int i = 0; i < Parameters.ParametersCount; i++)
            {
                string name = Parameters.getParameter(i).ParameterName.TrimStart('@');
                // The leading "@" is stripped before matching. DataColumnCollection.Contains also
                // matches names in a different case, and the table's own spelling is kept, so
                // "@userid" yields "UserID". Parameters that match no column are not written but
                // are still sent.
                if (structure != null && structure.Columns.Contains(name))
                {
                    columns.Add(structure.Columns[name].ColumnName);
                }
            }

            string sql;
            if (operatorType == OperatorType.Add)
            {
                // With @Name and @Age matching columns, this gives "INSERT INTO T (Name,Age)
                // VALUES (@Name,@Age)".
                sql = "INSERT INTO " + TableName + " (" + string.Join(",", columns) + ") VALUES (@" + string.Join(",@", columns) + ")";
            }
            else if (operatorType == OperatorType.Update)
            {
                List<string> sets = columns.ConvertAll(c => c + "=@" + c);
                // The same parameters give "UPDATE T SET Name=@Name,Age=@Age WHERE 1=1". WHERE 1=1
                // is a valid clause that conditions beginning with AND or OR can follow, and on
                // its own it matches every row.
                sql = "UPDATE " + TableName + " SET " + string.Join(",", sets) + " WHERE 1=1";
            }
            else
            {
                sql = "DELETE FROM " + TableName + " WHERE 1=1";
            }

            ReturnCode rc = DataSource.Execute(sql, Parameters);
            _parameters = new ParameterList();
            // Failures are always logged; successes are logged only when loggerType is Add.
            if (rc.Code < 0)
            {
                logger.LogMessage(TableName + " " + operatorType + " 失败：" + rc.Summary);
            }
            else if (loggerType == LoggerType.Add)
            {
                logger.LogMessage(TableName + " " + operatorType + " 成功");
            }
            return rc.Code;
        }

        /// <summary>
        /// 表结构：每表读取一次，存于 DataSource.getStructures()
        /// </summary>
        private DataTable getStructure()
        {
            Hashtable structures = BelleRia.DataSource.getStructures();
            DataTable structure = structures[TableName] as DataTable;
            if (structure == null)
            {
                structure = new DataTable(TableName);
                // WHERE 1=0 returns no rows but fills the table's columns. On failure nothing is
                // cached, so the next call tries again and the caller's column list stays empty.
                if (DataSource.Query("SELECT * FROM " + TableName + " WHERE 1=0", null, structure).Code < 0)
                {
                    return null;
                }
                structures[TableName] = structure;
            }
            return structure;
        }
    }
}
