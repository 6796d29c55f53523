/*
 * Runs SQL text and stored procedures against a SQL Server connection and reports each outcome as
 * a ReturnCode instead of throwing. Success is 100 for SQL text, or the procedure's return value
 * for stored procedures. A connection that cannot be opened gives -101, and a SqlException gives
 * -110 with its message. Each public call reuses the connection field, opening it when it is null
 * or closed. It builds a command through CreateCommand or CreateDataAdapter, executes or fills,
 * and logs the text with its parameter values. In finally it clears the command's parameters and
 * closes the connection. Overloads that take a SqlConnection store it in that field, so later
 * calls on the same instance keep using it.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Log;

namespace BelleRia.Base
{
    /// <summary>
    /// 数据库操作基类
    /// 描   述：对sys_db_config表中的业务数据库进行操作.
    /// </summary>
    public class Database : IDisposable
    {
        /// <summary>
        /// Nothing is set up here; the connection is created lazily by open on the first query, so
        /// constructing an instance never touches the database.
        /// </summary>
        public Database()
        {

        }
        #region connection
        /// <summary>
        /// The one connection shared by every call on this instance. It is created by open,
        /// replaced by the overloads that take a SqlConnection, and set back to null by a failed
        /// open or by Dispose.
        /// </summary>
        SqlConnection con = null;
        /// <summary>
        /// 打开数据库连接
        /// </summary>
        private void open()
        {
            try
            {
                // A connection already held, including one handed in by a caller, is reused. Only
                // a null field builds a new one from the configured connection string.
                if (con == null)
                {
                    string connectstring = DBAccessPageUrl.GetConnectionString();
                    con = new SqlConnection(connectstring);
                }
                // Only the Closed state leads to Open, so a connection that is already open is
                // used as it is.
                if (con != null && con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
            }
            catch (Exception e)
            {
                dbLog.LogException("打开数据库连接异常！",e);
                ReturnCode rc = new ReturnCode();
                rc.Code = -101;
                // The -101 message is shown to the user only when running inside an HTTP request;
                // outside one, the failure is only logged.
                if (System.Web.HttpContext.Current != null)
                {
                    PublicFuction.PopMsg(rc);
                }
                // Leaving the field null is how callers learn that opening failed, because this
                // method reports nothing back and swallows the exception.
                con = null;
            }
        }
        //关闭数据库连接

        private void close()
        {
            try
            {
                // Callers reach this only when the connection is non-null and Open. Only a
                // SqlException from Close is caught and turned into a -102 message.
                con.Close();
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                PublicFuction.PopMsg(new ReturnCode() { Code = -102, Summary = ex.Message });
            }

        }

        //关闭
        /// <summary>
        /// 关闭
        /// </summary>
        public void Dispose()
        {
            // After Dispose the field is null, so a later query on the same instance makes open
            // build a new connection from the configured string.
            if (con != null)
            {
                con.Dispose();
                con = null;
            }
        }
        #endregion
        #region query
        /// <summary>
        /// 执行sql，返回DataSet
        /// </summary>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="ds">返回的DataSet</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode ExecuteDataset(string commandText, ParameterList sqlParameters, DataSet ds)
        {
            ReturnCode rc = new ReturnCode();
            SqlDataAdapter da = null;
            try
            {
                // If open failed, con is null: the call answers -101, as RunProc does.
                if (con == null || con.State == ConnectionState.Closed) open();
                if (con == null)
                {
                    rc.Code = -101;
                    return rc;
                }
                // The command is built as CommandType.Text with the default timeout of 1800
                // seconds. Parameters, condition text and order-by text are attached inside
                // CreateDataAdapter.
                da = CreateDataAdapter(commandText, CommandType.Text, sqlParameters);
                da.Fill(ds);
                // Plain SQL text has no procedure return value, so 100 is the fixed success code
                // on this path.
                rc.Code = 100;
                dbLog.LogDebugTime(commandText+GetParamValues(sqlParameters));
            }
            catch (SqlException ex)
            {
                // Rows loaded before the error are discarded, so a caller that sees -110 gets an
                // emptied DataSet. Exceptions other than SqlException are not caught: they pass to
                // the caller after the finally block has run.
                ds.Clear();
                rc.Code = -110;
                rc.Summary = ex.Message;
                dbLog.LogException(commandText+GetParamValues(sqlParameters), ex);
            }
            finally
            {
                // The caller's parameters leave this command, so the same list can be used again.
                if (da != null) da.SelectCommand.Parameters.Clear();
                // The connection is closed after every call, including one the caller supplied
                // through an overload; the next call reopens it through open.
                if (con != null && con.State == ConnectionState.Open)
                {
                    close();
                }
            }
            return rc;
        }

        /// <summary>
        /// 执行sql，返回dataTable
        /// </summary>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="dt">返回的dataTable</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode ExecuteDataset(string commandText, ParameterList sqlParameters, DataTable dt)
        {
            ReturnCode rc = new ReturnCode();
            SqlDataAdapter da = null;
            try
            {
                if (con == null || con.State == ConnectionState.Closed) open();
                if (con == null)
                {
                    rc.Code = -101;
                    return rc;
                }
                da = CreateDataAdapter(commandText, CommandType.Text, sqlParameters);
                // Fill with a DataTable loads the first result set and adds its rows to whatever
                // the table already holds.
                da.Fill(dt);
                rc.Code = 100;
                dbLog.LogDebugTime(commandText + GetParamValues(sqlParameters));
            }
            catch (SqlException ex)
            {
                // As in the DataSet version, a SqlException empties the table and gives -110 with
                // the server's message.
                dt.Clear();
                rc.Code = -110;
                rc.Summary = ex.Message;
                dbLog.LogException(commandText + GetParamValues(sqlParameters), ex);
            }
            finally
            {
                if (da != null) da.SelectCommand.Parameters.Clear();
                if (con != null && con.State == ConnectionState.Open)
                {
                    close();
                }
            }
            return rc;
        }
        /// <summary>
        /// 执行sql，返回dataTable
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="dt">返回的dataTable</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode ExecuteDataset(SqlConnection conn, string commandText, ParameterList sqlParameters, DataTable dt)
        {
            // The caller's connection replaces the field and stays there after the call, so later
            // calls on this instance without a connection use it too.
            con = conn;
            return ExecuteDataset(commandText, sqlParameters, dt);
        }
        /// <summary>
        /// 执行sql，返回DataSet
        /// </summary>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="ds">返回的DataSet</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode ExecuteDataset(SqlConnection conn, string commandText, ParameterList sqlParameters, DataSet ds)
        {
            // Same as the DataTable overload above: the given connection becomes the instance's
            // connection before the shared path runs.
            con = conn;
            return ExecuteDataset(commandText, sqlParameters, ds);

        }
        /// <summary>
        /// 执行sql，返回DataSet
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="sTableName">ds的表名</param>
        /// <param name="ds">返回的DataSet</param>
        /// <returns>ReturnCode</returns>
        internal ReturnCode ExecuteDataset(SqlConnection conn, string commandText,
            ParameterList sqlParameters, string sTableName, DataSet ds)
        {
            // A new table named sTableName receives the rows and is then added to ds.
            DataTable dt = new DataTable(sTableName);
            con = conn;
            ReturnCode rc = ExecuteDataset(commandText, sqlParameters, dt);
            // The table is added even when the query failed, so the caller gets an empty table
            // with code -110. DataSet.Tables.Add throws DuplicateNameException if ds already holds
            // a table of that name, so each name can be used only once per DataSet.
            ds.Tables.Add(dt);
            return rc;
        }

        /// <summary>
        /// 执行sql，返回DataSet
        /// </summary>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="ds">返回的DataSet</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode ExecuteDataset(string commandText, ParameterList sqlParameters,
            string sTableName, DataSet ds)
        {
            // Same as the internal overload above but keeps the current connection. For example, a
            // table name of "Users" produces ds.Tables["Users"] holding the first result set.
            DataTable dt = new DataTable(sTableName);
            ReturnCode rc = ExecuteDataset(commandText, sqlParameters, dt);
            ds.Tables.Add(dt);
            return rc;
        }

        /// <summary>
        /// 执行sql，返回DataSet
        /// </summary>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="ds">返回的DataSet</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode Query(string commandText, ParameterList sqlParameters,
            string tableName, DataSet ds)
        {
            // Alias for the named-table ExecuteDataset, with the same duplicate-name rule on ds.
            return ExecuteDataset(commandText, sqlParameters, tableName, ds);
        }

        /// <summary>
        /// 执行sql，返回dataTable
        /// </summary>
        public ReturnCode Query(string commandText, ParameterList sqlParameters, DataTable dt)
        {
            // Alias for the DataTable ExecuteDataset.
            return ExecuteDataset(commandText, sqlParameters, dt);
        }
        #endregion

        #region Execute
        /// <summary>
        /// 执行sql，返回 RetrunCode
        /// </summary>
        /// <param name="commandText">存储过程或sql语句</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode Execute(string commandText, ParameterList sqlParameters)
        {
            // A fresh DataSet is filled and then dropped, so any rows the statement returns are
            // discarded and only the ReturnCode (100 on success) reaches the caller.
            DataSet ds = new DataSet();
            return ExecuteDataset(commandText, sqlParameters, SystemConst.ExecuteTableName, ds);
        }
        //执行带参存储过程 取返回值.负数返回为失败
        /// <summary>
        /// 执行带参存储过程 取返回值.负数返回为失败
        /// </summary>
        /// <param name="procName">存储过程名称</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode RunProc(string procName, ParameterList sqlParameters)
        {
            ReturnCode rc = new ReturnCode();
            SqlCommand com = null;
            try
            {
                if (con == null || con.State == ConnectionState.Closed) open();
                // open swallows its own exceptions and leaves con null. This check turns that into
                // code -101 instead of a null reference, as in the other query methods.
                if (con == null)
                {
                    rc.Code = -101;
                    return rc;
                }
                // No transaction and a timeout of 0 are passed, so the command gets the
                // 1800-second default. CreateCommand also attaches the "ReturnValue" parameter
                // read below.
                com = CreateCommand(procName, CommandType.StoredProcedure, sqlParameters, null);
                com.ExecuteNonQuery();
                // This is the value the procedure returns, cast to int. A negative value is
                // treated as failure by callers, and -110 is used here for a SqlException.
                rc.Code = (int)com.Parameters["ReturnValue"].Value;
                dbLog.LogDebugTime(procName + GetParamValues(sqlParameters));
            }
            catch (SqlException ex)
            {
                // The exception is logged with the procedure name and parameter values. The Code
                // becomes -110 instead of a return value.
                dbLog.LogException(procName + GetParamValues(sqlParameters), ex);
                rc.Code = -110;
                rc.Summary = ex.Message;
            }
            finally
            {
                // Clearing the collection detaches the parameter objects from this command, also
                // after a failure. That lets the same SqlParameter instances from the ParameterList
                // be added to another command later, because a parameter cannot belong to two
                // collections at once.
                if (com != null) com.Parameters.Clear();
                if (con != null && con.State == ConnectionState.Open)
                {
                    close();
                }
            }
            return rc;
        }
        /// <summary>
        /// 执行带参存储过程 取返回值.负数返回为失败,返回一个table
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="ProcedureName">存储过程名称</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="SqlDT">返回的datatable</param>
        /// <param name="cmdTimeout">超时时间</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode RunProc(SqlConnection conn, string ProcedureName, ParameterList sqlParameters, DataTable SqlDT, int cmdTimeout)
        {
            con = conn;
            return RunProc(ProcedureName, sqlParameters, SqlDT, cmdTimeout);
        }

        /// <summary>
        /// 执行带参存储过程 取返回值.负数返回为失败,返回一个table
        /// </summary>
        /// <param name="ProcedureName">存储过程名称</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="SqlDT">返回的datatable</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode RunProc(SqlConnection conn, string ProcedureName, ParameterList sqlParameters, DataTable SqlDT)
        {
            con = conn;
            return RunProc(ProcedureName, sqlParameters, SqlDT, 0);
        }

        /// <summary>
        /// Stores the caller's connection in the field and then runs the DataSet overload, which
        /// fills one table per result set.
        /// </summary>
        public ReturnCode RunProc(SqlConnection conn, string ProcedureName, ParameterList sqlParameters, DataSet ds)
        {
            con = conn;
            return RunProc(ProcedureName, sqlParameters, ds);
        }
        /// <summary>
        /// 执行带参存储过程 取返回值.负数返回为失败,返回一个table
        /// </summary>
        /// <param name="ProcedureName">存储过程名称</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="SqlDT">返回的datatable</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode RunProc(string ProcedureName, ParameterList sqlParameters, DataTable SqlDT)
        {
            // A timeout of 0 selects the default of 1800 seconds in CreateCommand.
            return RunProc(ProcedureName, sqlParameters, SqlDT, 0);
        }
        /// <summary>
        /// 执行带参存储过程 取返回值.负数返回为失败,返回一个table
        /// </summary>
        /// <param name="ProcedureName">存储过程名称</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="SqlDT">返回的datatable</param>
        /// <param name="cmdTimeout">超时时间</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode RunProc(string ProcedureName, ParameterList sqlParameters, DataTable SqlDT, int cmdTimeout)
        {
            ReturnCode rc = new ReturnCode();
            SqlDataAdapter da = null;
            try
            {
                if (con == null || con.State == ConnectionState.Closed) open();
                if (con == null)
                {
                    rc.Code = -101;
                    return rc;
                }

                // Both branches give 1800 seconds for 0, because CreateCommand treats 0 as the
                // default. Any other value, such as 60, becomes the command timeout in seconds.
                if (cmdTimeout == 0)
                {
                    da = CreateDataAdapter(ProcedureName, CommandType.StoredProcedure, sqlParameters);
                }
                else
                {
                    da = CreateDataAdapter(ProcedureName, CommandType.StoredProcedure, sqlParameters, cmdTimeout);
                }
                da.Fill(SqlDT);

                // The return value is read only after Fill, because ADO.NET fills return and
                // output parameters once the data reader has been closed, which Fill does.
                rc.Code = (int)(da.SelectCommand.Parameters["ReturnValue"].Value);
                dbLog.LogDebugTime(ProcedureName + GetParamValues(sqlParameters));
            }
            catch (SqlException ex)
            {
                dbLog.LogException(ProcedureName + GetParamValues(sqlParameters), ex);

                // The clear has its own try so that a failure while emptying the table is only
                // logged and does not replace the -110 code or the SQL error message.
                try
                {
                    if (null != SqlDT) SqlDT.Clear();
                }
                catch (Exception ex1)
                {
                    dbLog.LogException("DataTable.Clear()异常" + ProcedureName + GetParamValues(sqlParameters), ex1);
                }
                rc.Code = -110;
                rc.Summary = ex.Message;
            }
            finally
            {
                if (da != null) da.SelectCommand.Parameters.Clear();
                if (con != null && con.State == ConnectionState.Open)
                {
                    close();
                }
            }
            return rc;
        }
        /// <summary>
        /// 执行带参存储过程 取返回值.负数返回为失败，返回一个DataSet
        /// </summary>
        /// <param name="ProcedureName">存储过程名称</param>
        /// <param name="sqlParameters">参数列表</param>
        /// <param name="ds">返回的DataSet</param>
        /// <returns>ReturnCode</returns>
        public ReturnCode RunProc(string ProcedureName, ParameterList sqlParameters, DataSet ds)
        {
            ReturnCode rc = new ReturnCode();
            SqlDataAdapter da = null;
            try
            {
                if (con == null || con.State == ConnectionState.Closed) open();
                if (con == null)
                {
                    rc.Code = -101;
                    return rc;
                }
                da = CreateDataAdapter(ProcedureName, CommandType.StoredProcedure, sqlParameters);
                // Fill with a DataSet adds one table per result set, named by the adapter's
                // default naming (Table, Table1, and so on).
                da.Fill(ds);
                rc.Code = (int)(da.SelectCommand.Parameters["ReturnValue"].Value);
                dbLog.LogDebugTime(ProcedureName + GetParamValues(sqlParameters));
            }
            catch (SqlException ex)
            {
                dbLog.LogException(ProcedureName + GetParamValues(sqlParameters), ex);
                try
                {
                    // The DataSet is emptied on a SqlException so partial results are not mistaken
                    // for a success. A failure while clearing is only logged.
                    if (null != ds) ds.Clear();
                }
                catch (Exception ex1)
                {
                    dbLog.LogException("DataSet.Clear()异常，" + ProcedureName + GetParamValues(sqlParameters), ex1);
                }
                rc.Code = -110;
                rc.Summary = ex.Message;
            }
            finally
            {
                if (da != null) da.SelectCommand.Parameters.Clear();
                if (con != null && con.State == ConnectionState.Open)
                {
                    close();
                }
            }
            return rc;
        }

        #endregion
        #region dsMethod
        /// <summary>
        /// 创建命令
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <param name="sqlParameters"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        private SqlCommand CreateCommand(string commandText, CommandType commandType, ParameterList sqlParameters, SqlTransaction transaction)
        {
            // Passes a timeout of 0, which CreateCommand turns into the 1800-second default.
            return CreateCommand(commandText, commandType, sqlParameters, transaction, 0);
        }
        /// <summary>
        /// 创建命令
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <param name="sqlParameters"></param>
        /// <param name="transaction"></param>
        /// <param name="cmdTimeout"></param>
        /// <returns></returns>
        private SqlCommand CreateCommand(string commandText, CommandType commandType, ParameterList sqlParameters, SqlTransaction transaction, int cmdTimeout)
        {
            // The command is bound to the current connection field, so the field must already be
            // set; the callers open it first.
            SqlCommand com = new SqlCommand(commandText, con);
            com.CommandType = commandType;

            if (cmdTimeout == 0)
            {
                // 0 means "use the default": 30 * 60 gives 1800 seconds. Any non-zero value is
                // used as the timeout in seconds unchanged.
                com.CommandTimeout = 30 * 60;
            }
            else
            {
                com.CommandTimeout = cmdTimeout;
            }

            if (transaction != null)
            {
                com.Transaction = transaction;
            }
            if (sqlParameters != null && sqlParameters.ParametersCount > 0)
            {
                if (sqlParameters != null)
                {
                    for (int i = 0; i < sqlParameters.ParametersCount; i++)
                    {
                        SqlParameter sParam = sqlParameters.getParameter(i);
                        // 当out参数为null时，其对应的值会被忽略，使用存储过程出错。
                        if (sParam == null)
                            continue;
                        if (sParam.Direction == ParameterDirection.InputOutput && sParam.Value == null)
                        {
                            sParam.Value = DBNull.Value;
                        }
                        // The caller's own SqlParameter object is added, not a copy. Output values
                        // can therefore be read from the ParameterList after execution, and the
                        // collection must be cleared before the same objects go into another
                        // command.
                        com.Parameters.Add(sParam);
                    }
                    if (sqlParameters.ConditionsCount > 0)
                    {
                        // Condition text is appended straight onto the command text, and order-by
                        // text after it, so the order-by part always comes last.
                        com.CommandText = com.CommandText + sqlParameters.ConditionText;
                    }
                    if (sqlParameters.OrderBysCount > 0)
                    {
                        com.CommandText = com.CommandText + sqlParameters.OrderBysText;
                    }
                }
            }

            if ((com.CommandType).Equals(CommandType.StoredProcedure))
            {
                // Only stored procedures get this parameter. RunProc finds it by the name
                // "ReturnValue", so the name must match in both places.
                com.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            }
            return com;
        }
        /// <summary>
        /// 创建dataapater
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <param name="sqlParameters"></param>
        /// <param name="cmdTimeout"></param>
        /// <returns></returns>
        private SqlDataAdapter CreateDataAdapter(string commandText, CommandType commandType, ParameterList sqlParameters, int cmdTimeout)
        {

            // Goes through the overload with a transaction, passing null for it.
            return CreateDataAdapter(commandText, commandType, sqlParameters, null, cmdTimeout);
        }
        /// <summary>
        /// 创建dataapater
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <param name="sqlParameters"></param>
        /// <param name="transaction"></param>
        /// <param name="cmdTimeout"></param>
        /// <returns></returns>
        private SqlDataAdapter CreateDataAdapter(string commandText, CommandType commandType, ParameterList sqlParameters, SqlTransaction transaction, int cmdTimeout)
        {
            // The parameter list is withheld from CreateCommand and attached once in the adapter
            // overload below. Adding the same SqlParameter objects on both paths would put each
            // instance into the same collection twice.
            SqlCommand sqlCommand = CreateCommand(commandText, commandType, null, transaction, cmdTimeout);
            return CreateDataAdapter(sqlCommand, sqlParameters);
        }
        /// <summary>
        /// 创建dataapater
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <param name="sqlParameters"></param>
        /// <returns></returns>
        private SqlDataAdapter CreateDataAdapter(string commandText, CommandType commandType, ParameterList sqlParameters)
        {
            // Uses no transaction, and CreateCommand then gives the 1800-second default timeout.
            return CreateDataAdapter(commandText, commandType, sqlParameters, null);
        }
        /// <summary>
        /// 创建dataapater
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        /// <param name="sqlParameters"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        private SqlDataAdapter CreateDataAdapter(string commandText, CommandType commandType, ParameterList sqlParameters, SqlTransaction transaction)
        {
            // As in the timeout overload, parameters and appended text are left to the adapter
            // overload so they are attached only once.
            SqlCommand sqlCommand = CreateCommand(commandText, commandType, null, transaction);
            return CreateDataAdapter(sqlCommand, sqlParameters);
        }
        /// <summary>
        /// 创建dataapater
        /// </summary>
        /// <param name="sqlCommand"></param>
        /// <param name="sqlParameters"></param>
        /// <returns></returns>
        private SqlDataAdapter CreateDataAdapter(SqlCommand sqlCommand, ParameterList sqlParameters)
        {
            // The adapter's SelectCommand is this same command object, so parameters added to it
            // below are the ones sent on Fill.
            SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand);
            if (sqlParameters != null)
            {
                for (int i = 0; i < sqlParameters.ParametersCount; i++)
                {
                    // As on the CreateCommand path: null entries are skipped, and an InputOutput
                    // value of null is sent as DBNull.
                    SqlParameter sParam = sqlParameters.getParameter(i);
                    if (sParam == null)
                        continue;
                    if (sParam.Direction == ParameterDirection.InputOutput && sParam.Value == null)
                    {
                        sParam.Value = DBNull.Value;
                    }
                    sqlDataAdapter.SelectCommand.Parameters.Add(sParam);
                }
                sqlDataAdapter.SelectCommand.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
                // Condition and order-by text are appended here, once, for every adapter path; a
                // null list leaves the command text unchanged.
                if (sqlParameters.ConditionsCount > 0)
                {
                    sqlDataAdapter.SelectCommand.CommandText = sqlDataAdapter.SelectCommand.CommandText + sqlParameters.ConditionText;
                }
                if (sqlParameters.OrderBysCount > 0)
                {
                    sqlDataAdapter.SelectCommand.CommandText = sqlDataAdapter.SelectCommand.CommandText + sqlParameters.OrderBysText;
                }
            }
            return sqlDataAdapter;
        }
        #endregion

        #region privatemethod
        private static ServiceLogger logsr = new ServiceLogger();

        /// <summary>
        /// Per-instance logger used for the timing and exception entries of every query.
        /// </summary>
        private ILogger dbLog = new DBLogger();
        private string GetParamValues(ParameterList sqlParameters)
        {
            StringBuilder ret = new StringBuilder();
            ret.Append("  ");
            // Any exception, for example from a null list or a null entry, stops the loop
            // silently. The text built up to that point is returned, down to just the two spaces,
            // so logging never makes a query fail.
            try
            {
                for (int i = 0; i < sqlParameters.ParametersCount; i++)
                {
                    if (i > 0)
                    {
                        ret.Append(",");
                    }
                    ret.Append(sqlParameters.getParameter(i).ParameterName + "='" + sqlParameters.getParameter(i).Value + "'");
                }
            }
            catch
            {

            }
            return ret.ToString();
        }
        #endregion
    }
}
