/*
 * Gives static entry points for reading and changing the database, each creating a new Database,
 * forwarding the command text, ParameterList and target DataSet or DataTable, and returning its
 * ReturnCode. The paged Query overloads instead build a ParameterList for a named stored
 * procedure, run it into a fresh DataSet and pull the total row count and the page rows from fixed
 * result-set positions. For the procedures that take clauses separately, SqlTextPart first cuts
 * the SELECT text into column list, source, filter and ordering with regular expressions.
 * MakeInParam, MakeOutParam and MakeParam build single SqlParameter objects and need an instance.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using System.Data;
using BelleRia.Base;

namespace BelleRia
{
    public class DataSource
    {
        /// <summary>
        /// Static, so every new DataSource() resets this one shared time for the whole process.
        /// </summary>
        private static System.DateTime lastLoadTime;
        private static Hashtable tables = new Hashtable();

        public DataSource()
        {
            lastLoadTime = DateTime.Now;
        }

        public static Hashtable getStructures()
        {
            return Business.Runtime.Buffer.getStructures();
        }

        /// <summary>
        /// 读取数据库数据，绑定内存中的Dataset
        /// </summary>
        public static ReturnCode Bind(string commandText, ParameterList sqlParameters,DataSet ds)
        {
            // Same call as the three-argument Query with parameters: results land in the table
            // named by SystemConst.DefaultTableName inside ds.
            return new Database().ExecuteDataset(commandText, sqlParameters, SystemConst.DefaultTableName,ds);
        }

        /// <summary>
        /// 读取数据库数据，绑定内存中的Dataset
        /// </summary>
        public static ReturnCode Query(string commandText, DataSet ds)
        {
            // Uses the Database overload without a table name and passes null for the parameter
            // list.
            return new Database().ExecuteDataset(commandText, null, ds);
        }

        public static ReturnCode Query(string commandText, ParameterList sqlParameters, DataSet ds)
        {
            return new Database().ExecuteDataset(commandText, sqlParameters, SystemConst.DefaultTableName, ds);
        }

        public static ReturnCode Query(string commandText, ParameterList sqlParameters, string tableName, DataSet ds)
        {
            return new Database().ExecuteDataset(commandText, sqlParameters, tableName, ds);
        }

        public static ReturnCode Query(string commandText, ParameterList sqlParameters, DataTable dt)
        {
            return new Database().ExecuteDataset(commandText, sqlParameters, dt);
        }

        public static ReturnCode Query(SqlConnection conn, string commandText, ParameterList sqlParameters, DataTable dt)
        {
            return new Database().ExecuteDataset(conn, commandText, sqlParameters, dt);
        }

        public static ReturnCode Query(SqlConnection conn, string commandText, ParameterList sqlParameters, DataSet ds)
        {
            return new Database().ExecuteDataset(conn, commandText, sqlParameters, ds);
        }

        public static ReturnCode Query(string commandText, int CurrentPage, int PageSize, out DataTable dt, out int TotalCount)
        {
            // Sends the raw command text to QueryByPage; success is judged only by result.Code >=
            // 0, since SqlDT is never null here.
            string ProcedureName = "QueryByPage";
            ParameterList sqlParameters = new ParameterList();
            sqlParameters.addParameter("@currentpage", SqlDbType.Int, 0, CurrentPage);
            sqlParameters.addParameter("@pagesize", SqlDbType.Int, 0, PageSize);
            sqlParameters.addParameter("@sql", SqlDbType.VarChar, 0, commandText);
            DataSet SqlDT = new DataSet();
            ReturnCode result = new Database().RunProc(ProcedureName, sqlParameters, SqlDT);
            if (SqlDT != null && result.Code >= 0)
            {
                // Reads the total from the second result set and the page rows from the third; if
                // fewer sets come back, or the count cell is not integer text, indexing or
                // int.Parse throws instead of returning a code.
                TotalCount = int.Parse(SqlDT.Tables[1].Rows[0][0].ToString());
                dt = SqlDT.Tables[2];
            }
            else
            {
                // On failure callers get a null table and a zero total alongside the failing
                // ReturnCode.
                TotalCount = 0;
                dt = null;
            }

            return result;
        }

        public static ReturnCode Query(string commandText, string primaryKey, int CurrentPage, int PageSize,
                                       out DataTable dt, out int TotalCount)
        {
            // Parts that are missing from the SELECT come back as empty strings.
            SqlTextPart sqlText = new SqlTextPart(commandText);

            // Passes the SELECT in pieces as SqlTextPart splits it, e.g. "SELECT id, name FROM t
            // WHERE id > 5 ORDER BY id" sends "id, name", "t", "id > 5" and "id".
            string ProcedureName = "System_QueryByPage_SelectTopNotIn";
            ParameterList sqlParameters = new ParameterList();
            sqlParameters.addParameter("@SelecColumn", SqlDbType.VarChar, 0,sqlText.SelecColumn );
            sqlParameters.addParameter("@MainTableJoin", SqlDbType.VarChar, 0, sqlText.MainTableJoin);
            sqlParameters.addParameter("@WhereCondition", SqlDbType.VarChar, 0, sqlText.WhereCondition);
            sqlParameters.addParameter("@OrderBy", SqlDbType.VarChar, 0, sqlText.OrderBy);
            sqlParameters.addParameter("@PrimaryKey", SqlDbType.VarChar, 100, primaryKey);
            sqlParameters.addParameter("@CurrentPage", SqlDbType.Int, 4, CurrentPage);
            sqlParameters.addParameter("@Pagesize", SqlDbType.Int, 4, PageSize);
            DataSet SqlDT = new DataSet();   
            ReturnCode result = new Database().RunProc(ProcedureName, sqlParameters, SqlDT);
            if (SqlDT != null && result.Code >= 0)
            {
                // Unlike QueryByPage, this procedure's count is in the first result set and the
                // rows in the second.
                TotalCount = int.Parse(SqlDT.Tables[0].Rows[0][0].ToString());
                dt = SqlDT.Tables[1];
            }
            else
            {
                TotalCount = 0;
                dt = null;
            }

            return result;
        }

        public static ReturnCode Query(string commandText, int IsUnique, string primaryKey, int CurrentPage, int PageSize,
                                       out DataTable dt, out int TotalCount)
        {
            SqlTextPart sqlText = new SqlTextPart(commandText);

            // Same as the overload above, with IsUnique sent as one more integer parameter.
            string ProcedureName = "System_QueryByPage_SelectTopNotIn";
            ParameterList sqlParameters = new ParameterList();
            sqlParameters.addParameter("@SelecColumn", SqlDbType.VarChar , 0, sqlText.SelecColumn);
            sqlParameters.addParameter("@MainTableJoin", SqlDbType.VarChar, 0, sqlText.MainTableJoin);
            sqlParameters.addParameter("@WhereCondition", SqlDbType.VarChar , 0, sqlText.WhereCondition);
            sqlParameters.addParameter("@OrderBy", SqlDbType.VarChar, 0, sqlText.OrderBy);
            sqlParameters.addParameter("@PrimaryKey", SqlDbType.VarChar , 100 , primaryKey);
            sqlParameters.addParameter("@CurrentPage", SqlDbType.Int , 4, CurrentPage);
            sqlParameters.addParameter("@Pagesize", SqlDbType.Int, 4, PageSize);
            sqlParameters.addParameter("@IsUnique", SqlDbType.Int, 4, IsUnique);

            DataSet SqlDT = new DataSet();
            ReturnCode result = new Database().RunProc(ProcedureName, sqlParameters, SqlDT);
            if (SqlDT != null && result.Code >= 0)
            {
                TotalCount = int.Parse(SqlDT.Tables[0].Rows[0][0].ToString());
                dt = SqlDT.Tables[1];
            }
            else
            {
                TotalCount = 0;
                dt = null;
            }

            return result;
        }

        public static ReturnCode Query(string commandText, string primaryKey, string orderbyPrimaryKey, int CurrentPage, int PageSize, out DataTable dt, out int TotalCount)
        {
            SqlTextPart sqlText = new SqlTextPart(commandText);

            // Uses System_QueryByPage_SetRowcount, which receives no OrderBy part; ordering is
            // described by orderbyPrimaryKey instead, and any ORDER BY text in commandText is not
            // sent.
            string ProcedureName = "System_QueryByPage_SetRowcount";
            ParameterList sqlParameters = new ParameterList();
            // The column list goes with size 500 here, where the other paged overloads pass 0.
            sqlParameters.addParameter("@SelecColumn", SqlDbType.VarChar,500, sqlText.SelecColumn);
            sqlParameters.addParameter("@MainTableJoin", SqlDbType.VarChar, 0, sqlText.MainTableJoin);
            sqlParameters.addParameter("@WhereCondition", SqlDbType.VarChar, 0, sqlText.WhereCondition);
            sqlParameters.addParameter("@PrimaryKey", SqlDbType.VarChar, 100, primaryKey);
            sqlParameters.addParameter("@OrderbyPrimaryKey", SqlDbType.VarChar, 4, orderbyPrimaryKey);
            sqlParameters.addParameter("@CurrentPage", SqlDbType.Int, 4, CurrentPage);
            sqlParameters.addParameter("@Pagesize", SqlDbType.Int, 4, PageSize);

            DataSet SqlDT = new DataSet();  
            ReturnCode result = new Database().RunProc(ProcedureName, sqlParameters, SqlDT);
            if (SqlDT != null && result.Code >= 0)
            {
                TotalCount = int.Parse(SqlDT.Tables[0].Rows[0][0].ToString());
                dt = SqlDT.Tables[1];
            }
            else
            {
                TotalCount = 0;
                dt = null;
            }

            return result;
        }


        public static ReturnCode Query_Page(string tbName, string tbFields, string tbOrder, string Condition, int PageSize, int PageIndex, int OrderType, out DataTable dt)
        {
            // Fills a DataTable directly from System_Common_Page; this overload gives back only
            // the page rows and no total count.
            string ProcedureName = "System_Common_Page";
            ParameterList sqlParameters = new ParameterList();
            sqlParameters.addParameter("@tbName", SqlDbType.VarChar, 0, tbName);
            sqlParameters.addParameter("@tbGetFields", SqlDbType.VarChar, 0, tbFields);
            sqlParameters.addParameter("@OrderfldName", SqlDbType.VarChar, 0, tbOrder);
            sqlParameters.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            sqlParameters.addParameter("@PageIndex", SqlDbType.Int, 0, PageIndex);
            sqlParameters.addParameter("@OrderType", SqlDbType.Int, 0, OrderType);
            sqlParameters.addParameter("@strWhere", SqlDbType.VarChar, 0,Condition);
            DataTable SqlDT = new DataTable();
            ReturnCode result = new Database().RunProc(ProcedureName, sqlParameters, SqlDT);
            if (SqlDT != null && result.Code >= 0)
            {
                dt = SqlDT;
            }
            else
            {
                dt = null;
            }

            return result;
        }


        public static ReturnCode QueryDataSet(string commandText, ParameterList sqlParameters, DataSet ds)
        {
            return new Database().ExecuteDataset(commandText, sqlParameters, ds);
        }



        public static ReturnCode Execute(string commandText, ParameterList sqlParameters)
        {
            DataSet ds = new DataSet();
            // Runs commandText into a throwaway DataSet under SystemConst.ExecuteTableName, so any
            // rows it returns are discarded and only the ReturnCode reaches the caller.
            return new Database().ExecuteDataset(commandText, sqlParameters, SystemConst.ExecuteTableName, ds);
        }

        public static ReturnCode Execute(SqlConnection conn, string commandText, ParameterList sqlParameters)
        {
            DataSet ds = new DataSet();
            // Same, but on the caller's connection.
            return new Database().ExecuteDataset(conn, commandText, sqlParameters, SystemConst.ExecuteTableName, ds);
        }

        public static ReturnCode RunProc(string procName, ParameterList sqlParameters)
        {
            // These RunProc overloads forward unchanged to Database, differing only in the
            // caller's connection, a DataTable or DataSet target, or a command timeout.
            return new Database().RunProc(procName, sqlParameters);
        }

        public static ReturnCode RunProc(string ProcedureName, ParameterList sqlParameters, DataTable SqlDT)
        {
            return new Database().RunProc(ProcedureName, sqlParameters, SqlDT);
        }

        public static ReturnCode RunProc(string ProcedureName, ParameterList sqlParameters, DataSet ds)
        {
            return new Database().RunProc(ProcedureName, sqlParameters, ds);
        }

        public static ReturnCode RunProc(SqlConnection conn, string ProcedureName, ParameterList sqlParameters, DataTable SqlDT)
        {
            return new Database().RunProc(conn, ProcedureName, sqlParameters, SqlDT);
        }

        public static ReturnCode RunProc(SqlConnection conn, string ProcedureName, ParameterList sqlParameters, DataSet ds)
        {
            return new Database().RunProc(conn, ProcedureName, sqlParameters, ds);
        }

        public static ReturnCode RunProc(SqlConnection conn, string ProcedureName, ParameterList sqlParameters, DataTable SqlDT, int cmdTimeout)
        {
            return new Database().RunProc(conn, ProcedureName, sqlParameters, SqlDT, cmdTimeout);
        }


        /// <summary>
        /// Instance methods, unlike the rest of the class, so a caller must construct DataSource,
        /// which also resets lastLoadTime.
        /// </summary>
        public SqlParameter MakeInParam(string ParamName, SqlDbType DbType, int Size, object Value)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Input, Value);
        }

        public SqlParameter MakeOutParam(string ParamName, SqlDbType DbType, int Size)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Output, null);
        }

        public SqlParameter MakeParam(string ParamName, SqlDbType DbType, Int32 Size, ParameterDirection Direction, object Value)
        {
            SqlParameter param;
            // A size of 0 or less uses the constructor without a size, leaving it at
            // SqlParameter's default.
            if (Size > 0)
            {
                param = new SqlParameter(ParamName, DbType, Size);
            }
            else
            {
                param = new SqlParameter(ParamName, DbType);
            }
            param.Direction = Direction;
            // Value is set in every case except an output parameter with a null value, so
            // MakeOutParam's parameters keep their default Value; a null input value is assigned
            // as null, not as DBNull.Value.
            if (!(Direction == ParameterDirection.Output && Value == null))
            {
                param.Value = Value;
            }
            return param;
        }

    }


    /// <summary>
    /// Splits one SELECT statement into column list, source, filter and ordering text for the paged
    /// procedures; each part holds the matched text, and the setters let callers replace a part
    /// before use.
    /// </summary>
    class SqlTextPart
    {
        public SqlTextPart(string selectSql)
        {
            // The lookbehind needs SELECT at the very start after optional whitespace; the lazy
            // body stops at the first whitespace-bounded FROM, so "SELECT a, b FROM t" gives "a,
            // b", and a FROM inside a column subquery ends the list early.
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"(?<=^\s*SELECT\s*)(\s|\S)*?(?=\s+FROM\s+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            _selecColumn = r.Match(selectSql).Value;

            // Source text runs up to the first WHERE; with no WHERE, up to the ORDER BY or the end.
            r = new System.Text.RegularExpressions.Regex(@"(?<=\s+FROM\s+)(\s|\S)*?(?=\s+WHERE\s+|\s+ORDER\s+BY\s+|\s*$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // For "SELECT a FROM t1 JOIN t2 ON t1.k = t2.k WHERE x = 1" this yields "t1 JOIN t2 ON
            // t1.k = t2.k".
            _mainTableJoin = r.Match(selectSql).Value;


            // Greedy match, so the filter extends to the last ORDER BY and can include ORDER BY
            // clauses inside subqueries; with no ORDER BY it runs to the end of the text.
            r = new System.Text.RegularExpressions.Regex(@"(?<=\s+WHERE\s+)((\s|\S)*(?=\s+ORDER\s+BY\s+)|(\s|\S)*$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // For "... WHERE x = 1 ORDER BY a" this gives "x = 1"; with no WHERE the lookbehind
            // never matches and the part is empty.
            _whereCondition = r.Match(selectSql).Value;


            // RightToLeft anchors the match at the end and the lazy body grows leftward only until
            // an ORDER BY precedes it, so the text after the last ORDER BY is taken: "... ORDER BY
            // a, b" gives "a, b".
            r = new System.Text.RegularExpressions.Regex(@"(?<=\s+ORDER\s+BY\s+)(\s|\S)*?(?=$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.RightToLeft);
            _orderBy = r.Match(selectSql).Value;
        }
        private string _selecColumn;

        public string SelecColumn
        {
            get { return _selecColumn; }
            set { _selecColumn = value; }
        }

        private string _mainTableJoin;

        public string MainTableJoin
        {
            get { return _mainTableJoin; }
            set { _mainTableJoin = value; }
        }

        private string _whereCondition;

        public string WhereCondition
        {
            get { return _whereCondition; }
            set { _whereCondition = value; }
        }

        private string _orderBy;

        public string OrderBy
        {
            get { return _orderBy; }
            set { _orderBy = value; }
        }
    }
}
