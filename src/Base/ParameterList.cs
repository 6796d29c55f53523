/*
 * Collects SqlParameters plus text conditions for one statement. Parameters keep their insertion
 * order and are read by index. Each condition is stored as a fragment with its AND or OR and
 * joined into ConditionText. Null values become DBNull.Value, because a SqlParameter whose Value
 * is null is not sent as SQL NULL. The order-by members are fixed at zero and an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace BelleRia.Base
{
    /// <summary>
    /// 参数列表：SQL 参数，以及 Database 追加到命令文本之后的条件
    /// </summary>
    public class ParameterList
    {
        private List<SqlParameter> parameters = new List<SqlParameter>();
        private List<string> conditions = new List<string>();

        /// <summary>
        /// 添加参数，null 以 DBNull 传入
        /// </summary>
        public void addParameter(string name, object value)
        {
            parameters.Add(new SqlParameter(name, value ?? DBNull.Value));
        }

        /// <summary>
        /// 添加指定类型的参数；size 为 0 时不设长度
        /// </summary>
        public void addParameter(string name, SqlDbType dbType, int size, object value)
        {
            // A size of 0 or less leaves the length unset, so the parameter's length is not fixed
            // here.
            SqlParameter param = size > 0 ? new SqlParameter(name, dbType, size) : new SqlParameter(name, dbType);
            param.Value = value ?? DBNull.Value;
            parameters.Add(param);
        }

        public SqlParameter getParameter(int i)
        {
            return parameters[i];
        }

        public int ParametersCount
        {
            get { return parameters.Count; }
        }

        /// <summary>
        /// 添加条件，如 addConditions("AND", "ID=1")
        /// </summary>
        public void addConditions(string andOr, string text)
        {
            // A leading space is added so the fragments can be appended straight after command
            // text.
            conditions.Add(" " + andOr + " " + text);
        }

        public int ConditionsCount
        {
            get { return conditions.Count; }
        }

        public string ConditionText
        {
            // addConditions("AND","ID=1") followed by addConditions("OR","X=2") gives " AND ID=1
            // OR X=2".
            get { return string.Concat(conditions); }
        }

        /// <summary>
        /// 本库的调用不加排序子句
        /// </summary>
        public int OrderBysCount
        {
            get { return 0; }
        }

        public string OrderBysText
        {
            get { return string.Empty; }
        }
    }
}
