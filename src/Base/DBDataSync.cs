/*
 * Copies data between a main database and the branch databases that GetDBAccessAll lists with
 * encrypted connection strings. Outbound runs stage main-side rows into "<table>_Temp" tables on a
 * branch through InsertDataToTemp, then run a branch stored procedure that reads them. Inbound
 * runs stage one precinct's rows or customers from a branch into the main database's _Temp tables,
 * then run a main-side procedure. A DataSyncState column in System_Configs, switched between
 * 'Running' and 'Stoped', keeps two runs off the same database, so every path that sets it must
 * reset it. Results come back as ReturnCode, whose Code meaning differs by method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data.SqlClient;
using System.Data;
using BelleRia.Ado;
using BelleRia.Base; 

namespace BelleRia.Base
{
    /// <summary>
    /// Keeps no fields: every call builds its own connections from SysConfig.ConnectionString or
    /// from a branch string, so an instance can be created per call. State shared between calls
    /// lives only in the databases, namely System_Configs' DataSyncState, DataSyncBeginTime and
    /// last-sync timestamps, plus the _Temp tables the procedures read.
    /// </summary>
    public class DBDataSync
    { 
        #region 系统参数同步服务

        /// <summary>
        /// 数据同步所有服务器
        /// </summary>
        /// <returns></returns>
        public int DataSyncAllServer(long userID)
        {
            // Each DBAccess row carries an encrypted connection string. The decrypted text is
            // compared with this application's own string so the current database isn't pushed to
            // itself. The comparison is textual, so a differently written string for the same
            // database still reaches DataSyncOneServer, which then matches on server and database
            // name instead.
            DBAccess[] dbAccess = new DBAccessPageUrl().GetDBAccessAll();
            string constr = string.Empty;
            int returnValue = 0;
            foreach (DBAccess dba in dbAccess)
            {
                constr = PublicFuction.Decrypt(dba.ConnStr);
                if (constr != SysConfig.ConnectionString)
                {
                    // Table list "0" selects every table MainDataBak knows except tax and area
                    // data. DataSyncOneServer answers 1 on its failure and busy paths and 0 on
                    // success or when the target is the main database, so this sum counts branches
                    // that did not finish; three branches with one unreachable give 1.
                    ReturnCode rc = DataSyncOneServer(constr,"0",userID);
                    if (rc.Code > 0)
                    {
                        returnValue += rc.Code;
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// 从所有分数据库同步所有分数据库（尽量少用这个，除非是想同步所有数据，项目同步用DateSyncFromAllSubServer）
        /// </summary>
        /// <returns></returns>
        public int DateSyncFromAllSubServerByDBID(long userID)
        {
            string constr = string.Empty;
            int returnValue = 0;

            //获取从库同步配置
            SystemConfigs systemConfigsBLL = new SystemConfigs();
            SystemConfigsEntity systemConfigs = systemConfigsBLL.GetSystemConfigsByDB();

            // Runs only on a branch: a missing configuration row or IsMainDB of 1 returns 0 at
            // once. The configuration read sits before try, so an exception from it reaches the
            // caller.
            if (systemConfigs == null || systemConfigs.IsMainDB == 1)
            {
                return returnValue;
            }
            try
            {
                StringBuilder errInfo = new StringBuilder();

                //同步付费接口配置
                ReturnCode retCode = PrecinctDataSyncFromSubServerByDBID(systemConfigs.DBPartitionID, userID);
                // PrecinctDataSyncFromSubServerByDBID sends this branch's precinct configuration
                // to the main database named in a system parameter and answers 1 on success or 0
                // on failure, so this method returns 1 or 0.
                if (retCode.Code > 0)
                {
                    returnValue += retCode.Code;
                }
                else
                {
                    errInfo.Append(DateTime.Now.ToLongTimeString() + ":同步分数据库的支付配置信息时发生错误,数据库编号:" + systemConfigs.DBPartitionID);
                    errInfo.AppendLine(",错误信息:" + retCode.Summary);
                }

                // Errors are gathered and written once, as a single exception, to DataSyncOK.txt;
                // the completion line below is written in both cases.
                if (errInfo.Length > 0)
                {
                    DBAccessPageUrl.WriteLog("DataSyncOK.txt", "", "", new Exception(errInfo.ToString()));
                }

                DBAccessPageUrl.WriteLog("", "", "同步数据库完成");
            }
            catch (Exception err)
            {
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", "", "", new Exception("从分数据库[" + systemConfigs.DBPartitionID + "]同步分数据库的支付配置信息时发生错误,异常信息:" + err.Message + err.StackTrace));
            }

            return returnValue;
        }

        /// <summary>
        /// Pulls every active top-level precinct and its customers from each branch into the main
        /// database, then runs the call-center step per branch. It holds the main DataSyncState
        /// flag for the whole pass and releases it in finally. The result counts successful steps:
        /// a branch with 3 precincts where everything succeeds adds 3 precinct syncs, 3 customer
        /// syncs and 1 call-center step, 7 in all.
        /// </summary>
        public int DateSyncFromAllSubServer(long userID)
        {
            string constr = string.Empty;
            string constrAct = string.Empty;
            int returnValue = 0;

            //获取从库同步配置
            SystemConfigs systemConfigsBLL = new SystemConfigs();
            SystemConfigsEntity systemConfigs = systemConfigsBLL.GetSystemConfigsByDB();

            // Only the main database (IsMainDB 1) drives this pull; on a branch or without a
            // configuration row nothing happens and 0 comes back.
            if (systemConfigs == null || systemConfigs.IsMainDB != 1)
            {
                return returnValue;
            }

            // StartPrecinctDataSyncFromAllSub flips the main flag to 'Running' in one batch and
            // answers false while another pass holds it. This return comes before try, so the
            // finally that resets the flag doesn't run and the other pass keeps its flag.
            if (!StartPrecinctDataSyncFromAllSub())
            {
                //遍历所有从数据库，有没有正在进行数据同步操作的，如果有就直接返回
                return returnValue;
            }

            try
            {
                ReturnCode retCode = new ReturnCode();
                retCode.Code = 100;

                //从参数获取允许从分数据库获取数据的时间间隔
                int intervalDay = PublicFuction.CNullToInt(new SystemParamValue().getParamValue("90100585005", "1"));

                DBAccess[] dbAccess = new DBAccessPageUrl().GetDBAccessAll();

                // The count logged includes every DBAccess entry, the main database too if listed;
                // the loop skips it after reading that database's own configuration.
                DBAccessPageUrl.WriteLog("", "", "开始同步数据库,分区共" + dbAccess.Length + "个");

                StringBuilder errInfo = new StringBuilder();

                foreach (DBAccess dba in dbAccess)
                {
                    constr = PublicFuction.Decrypt(dba.ConnStr);
                    // constr is the decrypted string used for connections; constrAct keeps the
                    // stored encrypted form, which is what the log lines and the catch message
                    // show.
                    constrAct = dba.ConnStr;

                    DBAccessPageUrl.WriteLog("", "", "开始同步分数据库:" + constrAct);

                    //获取从库同步配置
                    systemConfigs = systemConfigsBLL.GetSystemConfigsByDB(constr);

                    // The main flag is read again from the branch itself, so an entry whose
                    // configuration says IsMainDB 1, or whose configuration can't be read, is
                    // skipped with a log line instead of being pulled into itself.
                    if (systemConfigs == null || systemConfigs.IsMainDB == 1)
                    {
                        DBAccessPageUrl.WriteLog("DataSyncOK.txt", "", "被同步的服务器为主服务器或获取分数据库配置信息失败,跳过." + constrAct);
                        DBAccessPageUrl.WriteLog("", "", "同步分数据库完成:" + constrAct);
                        continue;
                    }
                    int dbID = systemConfigs.DBPartitionID;
                    // IsAllowSyncFromSub compares the branch's own last-sync dates with
                    // intervalDay, a system parameter raised to at least 1 there. A dbID of 0 or
                    // less, or a branch synced too recently, skips the whole branch, call-center
                    // step included. With intervalDay 2 and a branch last synced yesterday, the
                    // day difference is 1 and the branch waits.
                    bool isAllow = IsAllowSyncFromSub(constr, intervalDay);

                    if (dbID <= 0 || !isAllow)
                    {
                        DBAccessPageUrl.WriteLog("", "", "", new Exception("分数据库[" + constrAct + "]的数据库编号有误,编号=" + dbID));
                        DBAccessPageUrl.WriteLog("", "", "同步分数据库完成:" + constrAct);
                        continue;
                    }

                    //先获取分库的所有房产ID
                    DataTable dt = GetPrecinctID(constr);

                    // dt is never null because GetPrecinctID returns the table it created, so an
                    // empty result skips the loop but still reaches the branch timestamp update,
                    // which runs whatever the individual precinct steps returned.
                    if (dt != null)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // IDs come from CRM_HouseInfo rows with ResKind 1 that are neither
                            // deleted nor stopped, one pass per precinct.
                            long precinctID = PublicFuction.CNullToInt64(dt.Rows[i]["ID"]);

                            //同步一个房产及相关客户
                            retCode = PrecinctDataSyncFromSubServer(constr, dbID, userID, precinctID);
                            // Precinct rows and customers are synced as two separate steps; a
                            // failed precinct step doesn't stop the customer step for the same
                            // precinct. Each success adds 1 to the total, and failures are only
                            // appended to errInfo.
                            if (retCode.Code > 0)
                            {
                                returnValue += retCode.Code;
                            }
                            else
                            {
                                errInfo.Append(DateTime.Now.ToLongTimeString() + ":同步分数据库的房产信息时发生错误,数据库编号:" + dbID);
                                errInfo.AppendLine(",错误信息:" + retCode.Summary);
                            }

                            //同步一个房产客户
                            retCode = CustomerDataSyncFromSubServer(constr, dbID, userID, precinctID);
                            if (retCode.Code > 0)
                            {
                                returnValue += retCode.Code;
                            }
                            else
                            {
                                errInfo.Append(DateTime.Now.ToLongTimeString() + ":同步分数据库的客户信息时发生错误,数据库编号:" + dbID);
                                errInfo.AppendLine(",错误信息:" + retCode.Summary);
                            }

                            // Pauses one second between precincts, so a branch with 50 precincts
                            // takes at least 50 seconds beyond the copy time.
                            Thread.Sleep(1000);
                        }

                        //修改分库同步时间
                        UpdatePrecinctAndCustomerSyncDateTimeBySub(constr);
                    }

                    //给呼叫中心的所有房产权限
                    retCode = CallCenterDataSyncFromSubServer(constr, dbID, userID);

                    // The call-center step runs once per branch whether or not the precinct loop
                    // had errors, and a success adds 1.
                    if (retCode.Code > 0)
                    {
                        returnValue += retCode.Code;
                    }
                    else
                    {
                        errInfo.Append(DateTime.Now.ToLongTimeString() + ":给呼叫中心的人添加分数据库的房产权限时发生错误,数据库编号:" + dbID);
                        errInfo.AppendLine(",错误信息:" + retCode.Summary);
                    }

                    DBAccessPageUrl.WriteLog("", "", "同步分数据库完成:" + constrAct);
                }

                // errInfo spans all branches: one failure anywhere keeps the main database's
                // PrecinctLastSyncDateTime and CustomerLastSyncDateTime unchanged, so the
                // day-difference check in StartPrecinctDataSyncFromAllSub keeps seeing the older
                // dates.
                if (errInfo.Length > 0)
                {
                    DBAccessPageUrl.WriteLog("DataSyncOK.txt", "", "", new Exception(errInfo.ToString()));
                }
                else
                {
                    UpdatePrecinctAndCustomerSyncDateTime();
                }

                DBAccessPageUrl.WriteLog("", "", "同步数据库完成");

            }
            catch (Exception err)
            {
                // constrAct names the branch being processed when the exception came, or is empty
                // when it came before the loop.
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", "", "", new Exception("从分数据库[" + constrAct + "]同步项目客户信息时发生未知错误,异常信息:" + err.Message + err.StackTrace));
            }
            finally
            {
                // Resets DataSyncState to 'Stoped' on every path that got past the flag check,
                // exceptions included, so the next scheduled run can take it.
                StopPrecinctDataSyncFromAllSub();
            }

            return returnValue;

        }

        /// <summary>
        /// 获取分数据库的数据库编号
        /// </summary>
        /// <param name="constr">分数据库连接串</param>
        /// <returns></returns>
        public int GetSubServerID(string constr)
        {
            // Reads the first System_Configs row of the given database and returns its
            // DBPartitionID; no row gives 0.
            SqlConnection _conn = new SqlConnection(constr);
            string strSql = "select * from System_Configs";
            DataTable dt = new DataTable();
            DataSource.Query(_conn, strSql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dt.Rows[0]["DBPartitionID"]);
            }
            return 0;
        }

        /// <summary>
        /// Stamps both last-sync times with the server clock on every System_Configs row of the
        /// database behind DataSource's default connection; DateSyncFromAllSubServer calls it only
        /// after a pass with no errors.
        /// </summary>
        public ReturnCode UpdatePrecinctAndCustomerSyncDateTime()
        {
            string strSql = @"Update System_Configs set PrecinctLastSyncDateTime = getdate(),CustomerLastSyncDateTime = getdate()";
            return DataSource.Execute(strSql, null);
        }

        /// <summary>
        /// 按照从分库同步项目数据
        /// </summary>
        /// <param name="connectStr">分数据库连接串</param>
        /// <param name="dbID">分数据库编号,主数据库以此字段值为主进行分数据库同步操作</param>
        /// <param name="userID">操作用户编号</param>
        /// <param name="precinctID">房产ID</param>
        /// <returns></returns>
        public ReturnCode PrecinctDataSyncFromSubServer(string connectStr, int dbID, long userID, long precinctID)
        {
            // Pulls one precinct from a branch into the main database: PrecinctDataSync stages the
            // branch's room, house, precinct and precinct-configuration rows into the main
            // database's _Temp tables, then System_PrecinctDataSyncFromSubServerByWeb runs on the
            // main database with the branch number and precinct. Code is 1 on success and 0 on any
            // failure.
            ReturnCode returnCode = new ReturnCode();
            SqlConnection conn = null;
            Exception err;

            try
            {
                // conn points at this application's database, not the branch; the branch string is
                // used only to read source rows and for log text. Creating a SqlConnection doesn't
                // open it, so this catch only covers a string the constructor rejects.
                conn = new SqlConnection(SysConfig.ConnectionString);
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接分区数据库服务器失败！", err);
                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }

            try
            {
                // Progress goes to System_OperationLog through conn at the start, the end and in
                // finally; setOperateLog swallows its own errors, so logging can't end the sync.
                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->Start exec System_PrecinctDataSyncFromSubServerByWeb");

                //同步一个房产
                returnCode = PrecinctDataSync(connectStr, SysConfig.ConnectionString, 0, precinctID);
                // A staging failure returns here, but because it's inside try the finally block
                // still logs and closes conn.
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }

                SqlCommand cmd = new SqlCommand("System_PrecinctDataSyncFromSubServerByWeb", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // dbID travels as an NVarChar(max) parameter, so the procedure receives its text
                // form.
                cmd.Parameters.Add("@DBID", SqlDbType.NVarChar, -1).Value = dbID;
                cmd.Parameters.Add("@PrecinctID", SqlDbType.BigInt, 0).Value = precinctID;
                cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
                // 1800 seconds (30 minutes) are allowed for the merge, far above the 30-second
                // default of SqlCommand.
                cmd.CommandTimeout = 1800;

                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();
                returnCode.Code = 1;

                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->End exec System_PrecinctDataSyncFromSubServerByWeb");

                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "PrecinctID:" + precinctID + "->exec System_PrecinctDataSyncFromSubServerByWeb");

                return returnCode;


            }
            catch (Exception e)
            {
                err = e;

                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->exec System_PrecinctDataSyncFromSubServerByWeb:" + new PublicFrame().GetReplacedMessage(err.Message));
                // Failures go both to the operation log, with the message passed through
                // GetReplacedMessage, and to DataSyncError.txt with the full exception.
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "PrecinctID:" + precinctID + "->exec System_PrecinctDataSyncFromSubServerByWeb", err);

                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->Finally exec System_PrecinctDataSyncFromSubServerByWeb");

                // This line is written to DataSyncError.txt on success as well, marking the end of
                // every attempt.
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "PrecinctID:" + precinctID + "->Finally exec System_PrecinctDataSyncFromSubServerByWeb");

                // Close and Dispose run only when the connection is still open.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// 服务器间需要同步所有房产数据
        /// </summary>
        /// <param name="dbID"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public ReturnCode PrecinctDataSyncFromSubServerByDBID(int dbID, long userID)
        {
            // Runs on a branch and pushes its precinct configuration to the main database. The
            // main connection string comes encrypted from a system parameter; PrecinctDataSync
            // with IsWappay 1 stages only Wygl_System_SubPrecinctConfig rows into the main
            // database's temp table, and the main procedure then runs with @IsWappay 1.
            ReturnCode returnCode = new ReturnCode();
            SqlConnection conn = null;

            //从参数服务器获取付费接口所在主数据库
            string connectStr = new SystemParamValue().getParamValue("90100585", "1");
            connectStr = PublicFuction.Decrypt(connectStr);

            Exception err;
            try
            {
                conn = new SqlConnection(connectStr);
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接主数据库服务器失败！", err);
                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }

            // Source and target are the reverse of PrecinctDataSyncFromSubServer: this database is
            // the source and the main database the target.
            returnCode = PrecinctDataSync(SysConfig.ConnectionString, connectStr, 1, 0);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            SqlCommand cmd = new SqlCommand("System_PrecinctDataSyncFromSubServerByWeb", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@DBID", SqlDbType.NVarChar, -1).Value = dbID;
            cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
            // @IsWappay is 1 and no @PrecinctID is sent, matching the IsWappay path of
            // PrecinctDataSync that staged only configuration rows.
            cmd.Parameters.Add("@IsWappay", SqlDbType.BigInt, 8).Value = 1;
            cmd.CommandTimeout = 1800;

            try
            {

                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();
                returnCode.Code = 1;
                return returnCode;
            }
            catch (Exception e)
            {
                err = e;
                // GetParametersExecStr renders the three parameters as name='value' pairs so the
                // log shows what the procedure received.
                DBAccessPageUrl.WriteLog("DataSyncError.txt", "DBID:" + dbID, "exec System_PrecinctDataSyncFromSubServerByWeb" + GetParametersExecStr(cmd.Parameters), err);

                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                DBAccessPageUrl.WriteLog("DataSyncError.txt", "DBID:" + dbID, "Finally exec System_PrecinctDataSyncFromSubServerByWeb");
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// 按照从分库同步客户数据
        /// </summary>
        /// <param name="connectStr">分数据库连接串</param>
        /// <param name="dbID">分数据库编号,主数据库以此字段值为主进行分数据库同步操作</param>
        /// <param name="userID">操作用户编号</param>
        /// <param name="precinctID">房产ID</param>
        /// <returns></returns>
        public ReturnCode CustomerDataSyncFromSubServer(string connectStr, int dbID, long userID, long precinctID)
        {
            // Pulls one precinct's customers from a branch: CustomerDataSync stages six customer
            // and tenancy tables from the branch into the main database's _Temp tables, limited to
            // that precinct's houses and customers, then System_CustomerDataSyncFromSubServerByWeb
            // runs on the main database. Code 1 means success and 0 failure, with the same logging
            // and cleanup pattern as the precinct step.
            ReturnCode returnCode = new ReturnCode();
            SqlConnection conn = null;
            Exception err;

            try
            {
                conn = new SqlConnection(SysConfig.ConnectionString);
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接分区数据库服务器失败！", err);
                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }

            try
            {
                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->Start exec System_CustomerDataSyncFromSubServerByWeb cmd.ExecuteNonQuery()");

                returnCode = CustomerDataSync(connectStr, SysConfig.ConnectionString, dbID, precinctID);
                // Tables staged before a failing one stay in the main database until the next
                // run's DropTempTable calls remove them.
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }

                SqlCommand cmd = new SqlCommand("System_CustomerDataSyncFromSubServerByWeb", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@DBID", SqlDbType.NVarChar, -1).Value = dbID;
                cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
                cmd.Parameters.Add("@PrecinctID", SqlDbType.BigInt, 8).Value = precinctID;
                cmd.CommandTimeout = 1800;

                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();

                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->End exec System_CustomerDataSyncFromSubServerByWeb");

                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "PrecinctID:" + precinctID + "->exec System_CustomerDataSyncFromSubServerByWeb");

                returnCode.Code = 1;
                return returnCode;

            }
            catch (Exception e)
            {
                err = e;
                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->exec System_CustomerDataSyncFromSubServerByWeb:" + new PublicFrame().GetReplacedMessage(err.Message));
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "PrecinctID:" + precinctID + "->exec System_CustomerDataSyncFromSubServerByWeb", err);

                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                setOperateLog(conn, userID, dbID, "PrecinctID:" + precinctID + "->Finally exec System_CustomerDataSyncFromSubServerByWeb");

                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "PrecinctID:" + precinctID + "->Finally exec System_CustomerDataSyncFromSubServerByWeb");

                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// 按照从分库给呼叫中心的人添加这个呼叫中心权限所有的房产权限
        /// </summary>
        /// <param name="connectStr">分数据库连接串</param>
        /// <returns></returns>
        public ReturnCode CallCenterDataSyncFromSubServer(string connectStr, int dbID, long userID)
        {
            // Grants call-center users rights on this branch's precincts in two steps: the
            // same-named procedure runs first on the branch through DataSource.RunProc and then on
            // the main database. Only a -101 answer from the branch run, which this class treats
            // as an unreachable database, stops the method; any other branch result continues to
            // the main step.
            ReturnCode returnCode = new ReturnCode();
            SqlConnection conn = null;
            SqlConnection connAct = null;
            Exception err;

            try
            {
                conn = new SqlConnection(SysConfig.ConnectionString);
                // Here connAct is the branch, the reverse of DataSyncOneServer, where connAct is
                // the main database.
                connAct = new SqlConnection(connectStr);
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接分区数据库服务器失败！", err);
                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }


            SqlCommand cmd = new SqlCommand("System_CallCenterDataSyncFromSubServerByWeb", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@DBID", SqlDbType.NVarChar, -1).Value = dbID;
            cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
            // 6000 seconds, longer than the 1800 used for the precinct and customer merges.
            cmd.CommandTimeout = 6000;

            #region 分数据库执行
            ParameterList Parameters = new ParameterList();
            Parameters.addParameter("@DBID", SqlDbType.NVarChar, 0, 0);
            Parameters.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            DataTable dt_dataSync = new DataTable();
            if (DataSource.RunProc(connAct, "System_CallCenterDataSyncFromSubServerByWeb", Parameters, dt_dataSync).Code == -101)
            {
                returnCode.Code = 0;
                returnCode.Summary = "连接分区数据库服务器失败！";
                return returnCode;
            }
            #endregion

            try
            {
                // The main-side procedure runs only after the branch run has finished; its failure
                // is logged with all parameters and returns Code 0.
                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "exec System_CallCenterDataSyncFromSubServerByWeb " + GetParametersExecStr(cmd.Parameters));
                returnCode.Code = 1;
                return returnCode;
            }
            catch (Exception e)
            {
                err = e;
                setOperateLog(conn, userID, dbID, "exec System_CallCenterDataSyncFromSubServerByWeb " + new PublicFrame().GetReplacedMessage(err.Message));
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "exec System_CallCenterDataSyncFromSubServerByWeb " + GetParametersExecStr(cmd.Parameters), err);

                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "Finally exec System_CallCenterDataSyncFromSubServerByWeb");
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        #endregion

        #region 私有函数 从分数据库同步数据

        /// <summary>
        /// Check-and-set on this database's DataSyncState in one batch. Only the literal 'Stoped'
        /// is taken, so a NULL state counts as busy here, unlike the ISNULL form in the other start
        /// methods. Returns true only when the batch selected 1.
        /// </summary>
        private bool StartDataSyncFromAllSub()
        {
            bool returnValue = false;
            string sql = @"if exists (select 1 from  System_Configs where DataSyncState='Stoped') 
            begin 
                update System_Configs set DataSyncState='Running'
                select 1
            end
            else 
            begin 
                select 0
            end ";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                if (PublicFuction.CNullToInt(dt.Rows[0][0]) == 1)
                {
                    returnValue = true;
                    DBAccessPageUrl.WriteLog("", "", "修改同步状态");
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Resets DataSyncState on every System_Configs row; true when DataSource reports a
        /// positive code.
        /// </summary>
        private bool StopDataSyncFromAllSub()
        {
            string sql = @"update System_Configs set DataSyncState='Stoped'";
            ReturnCode rc = DataSource.Execute(sql, null);
            return rc.Code > 0;
        }

        /// <summary>
        /// 是否允许同步项目信息（项目数据每天从分库获取一次）
        /// </summary>
        /// <returns></returns>
        private bool StartPrecinctDataSyncFromAllSub()
        {
            // Takes the main flag for the precinct pull. The batch first clears a stuck 'Running'
            // state when either last-sync date is more than one calendar day old: a date two days
            // back gives DATEDIFF 2 and the state is reset, yesterday gives 1 and it isn't. A NULL
            // date is replaced with the current time, so it never triggers the reset. Then a NULL
            // or 'Stoped' state becomes 'Running' and 1 is selected.
            bool returnValue = false;

            #region sql
            StringBuilder strSqlBud = new StringBuilder();
            strSqlBud.AppendLine("DECLARE @PrecinctLastSyncDateTime DATETIME,@CustomerLastSyncDateTime DATETIME,@DiffPrecinctDay INT,@DiffCustomerDay INT ");
            strSqlBud.AppendLine("SELECT @PrecinctLastSyncDateTime=PrecinctLastSyncDateTime,@CustomerLastSyncDateTime=CustomerLastSyncDateTime FROM dbo.System_Configs");
            strSqlBud.AppendLine("SELECT @PrecinctLastSyncDateTime=ISNULL(@PrecinctLastSyncDateTime,GETDATE()),@CustomerLastSyncDateTime=ISNULL(@CustomerLastSyncDateTime,GETDATE())");
            strSqlBud.AppendLine("SELECT @DiffPrecinctDay=DATEDIFF(DAY,@PrecinctLastSyncDateTime,GETDATE()),@DiffCustomerDay=DATEDIFF(DAY,@CustomerLastSyncDateTime,GETDATE())");
            strSqlBud.AppendLine("IF(@DiffPrecinctDay > 1 OR @DiffCustomerDay > 1)");
            strSqlBud.AppendLine("BEGIN");
            strSqlBud.AppendLine("     UPDATE System_Configs set DataSyncState='Stoped'");
            strSqlBud.AppendLine("END");
            strSqlBud.AppendLine("if exists (select 1 from System_Configs where isnull(DataSyncState,'Stoped')='Stoped') ");
            strSqlBud.AppendLine("BEGIN");
            strSqlBud.AppendLine("     update System_Configs set DataSyncState='Running' ");
            strSqlBud.AppendLine("     select 1");
            strSqlBud.AppendLine("END");
            strSqlBud.AppendLine("else");
            strSqlBud.AppendLine("BEGIN");
            strSqlBud.AppendLine("     select 0");
            strSqlBud.AppendLine("END");
            #endregion


            DataTable dt = new DataTable();
            // The one-cell result decides: an empty table or any value other than 1 leaves the
            // flag untaken and returns false.
            DataSource.Query(strSqlBud.ToString(), null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                if (PublicFuction.CNullToInt(dt.Rows[0][0]) == 1)
                {
                    returnValue = true;
                    DBAccessPageUrl.WriteLog("", "", "修改同步状态");
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Same reset as StopDataSyncFromAllSub, on the database behind DataSource's default
        /// connection; DateSyncFromAllSubServer calls it in finally.
        /// </summary>
        private bool StopPrecinctDataSyncFromAllSub()
        {
            string strSql = @"update System_Configs set DataSyncState='Stoped'";
            ReturnCode returnCode = DataSource.Execute(strSql, null);
            return returnCode.Code > 0;
        }

        /// <summary>
        /// 检测从进行房产客户数据同步
        /// </summary>
        /// <param name="strSubConn"></param>
        /// <param name="diffDay"></param>
        /// <returns></returns>
        private bool IsAllowSyncFromSub(string strSubConn, int diffDay)
        {
            // Returns true when the branch's precinct or customer data was last synced at least
            // diffDay days ago, or never. diffDay is clamped to 1 or more, so 0 or a negative parameter
            // still means once per calendar day.
            bool isAllowPrecinctSync = false;

            if (diffDay < 1) { diffDay = 1; }

            // DATEDIFF(DAY) counts calendar-day boundaries, not 24-hour spans: a last sync at
            // 23:00 checked at 01:00 the next day gives 1 and passes with diffDay 1.
            string strSql = @"DECLARE @PrecinctLastSyncDateTime DATETIME,@CustomerLastSyncDateTime DATETIME,@DiffPrecinctDay INT,@DiffCustomerDay INT
                            SELECT @PrecinctLastSyncDateTime=PrecinctLastSyncDateTime,@CustomerLastSyncDateTime=CustomerLastSyncDateTime FROM dbo.System_Configs WITH(NOLOCK)
                            SELECT @PrecinctLastSyncDateTime=ISNULL(@PrecinctLastSyncDateTime,'1900-01-01'),@CustomerLastSyncDateTime=ISNULL(@CustomerLastSyncDateTime,'1900-01-01')
                            SELECT @DiffPrecinctDay=DATEDIFF(DAY,@PrecinctLastSyncDateTime,GETDATE()),@DiffCustomerDay=DATEDIFF(DAY,@CustomerLastSyncDateTime,GETDATE())
                            SELECT @DiffDay=ISNULL(@DiffDay,1)
                            IF(@DiffPrecinctDay >= @DiffDay OR @DiffCustomerDay >= @DiffDay)
                            BEGIN
	                            SELECT 1
                            END
                            ELSE
                            BEGIN
	                            SELECT 0
                            END
                            ";

            ParameterList Parameters = new ParameterList();
            Parameters.addParameter("@DiffDay", SqlDbType.Int, 0, diffDay);

            SqlConnection _conn = new SqlConnection(strSubConn);

            DataTable dt = new DataTable();
            // The query runs on the branch, since the dates checked are the ones
            // UpdatePrecinctAndCustomerSyncDateTimeBySub writes there after each branch pass.
            DataSource.Query(_conn, strSql, Parameters, dt);
            
            if (dt != null && dt.Rows.Count > 0)
            {
                if (PublicFuction.CNullToInt(dt.Rows[0][0]) == 1)
                {
                    isAllowPrecinctSync = true;
                }
            }

            return isAllowPrecinctSync;
        }

        /// <summary>
        /// 更新从库同步项目&客户信息时间
        /// </summary>
        /// <param name="strSubConn"></param>
        /// <returns></returns>
        public ReturnCode UpdatePrecinctAndCustomerSyncDateTimeBySub(string strSubConn)
        {
            // Stamps both dates on the branch with the branch server's clock;
            // DateSyncFromAllSubServer calls it after each branch's precinct loop whatever the
            // precinct steps returned, and IsAllowSyncFromSub reads these values later.
            SqlConnection _conn = new SqlConnection(strSubConn);
            string strSql = @"Update System_Configs set PrecinctLastSyncDateTime = getdate(),CustomerLastSyncDateTime = getdate()";
            return DataSource.Execute(_conn, strSql,null);
        }

        /// <summary>
        /// 修改从库同步状态为运行中
        /// </summary>
        /// <param name="strSubConn">从库连接字符串</param>
        /// <returns></returns>
        private ReturnCode StartDataSyncFromSub(string strSubConn)
        {
            // Takes a branch's flag for the tax and city pushes. A NULL or 'Stoped' state becomes
            // 'Running'; a held flag gives Code -1 and an exception -100. On success Code is
            // whatever DataSource.Query returned, so a negative query code such as -101 also makes
            // callers stop. Unlike StartDataSyncWithJudge there is no day-based takeover, so a
            // flag left 'Running' blocks these pushes until something resets it.
            SqlConnection _conn = new SqlConnection(strSubConn);
            ReturnCode returnCode = new ReturnCode();
            string strSql = @"if exists (select 1 from System_Configs where isnull(DataSyncState,'Stoped')='Stoped')
            begin 
                update System_Configs set DataSyncState='Running' 
                select 1
            end
            else 
            begin 
                select 0
            end ";
            try
            {
                DataTable dt = new DataTable();
                returnCode = DataSource.Query(_conn, strSql, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (PublicFuction.CNullToInt(dt.Rows[0][0]) == 1)
                    {
                        DBAccessPageUrl.WriteLog("", "", "修改同步状态");
                    }
                    else
                    {
                        DBAccessPageUrl.WriteLog("DataSyncOK.txt", strSubConn, "分区数据库服务器正在同步中，不能重复执行！");
                        returnCode.Code = -1;
                        returnCode.Summary = "分区数据库服务器正在同步中，不能重复执行";
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode.Code = -100;
                returnCode.Summary = "数据库脚本运行失败,原因请查看具体日志";
                DBAccessPageUrl.WriteLog("", "", "修改同步状态失败:" + ex.Message);
            }
            return returnCode;
        }

        /// <summary>
        /// 修改从库同步状态为已停止
        /// </summary>
        /// <param name="strSubConn">从库连接字符串</param>
        /// <returns></returns>
        private bool StopDataSyncFromSub(string strSubConn)
        {
            // Resets the branch flag; DataSyncOneServer, the tax push and the city push call it on
            // each exit after taking the flag.
            SqlConnection _conn = new SqlConnection(strSubConn);
            string strSql = @"update System_Configs set DataSyncState='Stoped' ";
            ReturnCode returnCode = DataSource.Execute(_conn, strSql, null);
            return returnCode.Code > 0;
        }

        #endregion

        #region 按资料表挂接 同步某个从站的数据

        /// <summary>
        /// 数据同步:从一个库中获得需要同步的数据，临时备份在目标数据库的临时表中， 执行存储过程对临时表中的数据整理后正式写入主库中
        /// connectStr 为主-从库数据服务器链接参数
        /// </summary>
        public ReturnCode DataSyncOneServer(string connectStr, string tableIDs,long userID)
        {
            // Pushes main-database tables to one branch: checks the branch login by opening it,
            // refuses when the branch is the main database, takes the branch flag, stages the
            // chosen tables into the branch's _Temp tables and runs
            // System_DataSyncFromMainServerByWeb there. Unlike the other sync methods, which use 1
            // for success, this one returns 0 for success or nothing to do and 1 for every failure
            // or busy case, with Summary holding the reason.
            ReturnCode returnCode = new ReturnCode();
            SqlConnection conn = null;
            SqlConnection connAct = null;
            Exception err;

            try
            {
                conn = new SqlConnection(connectStr);
                // connAct is never opened; SqlConnection exposes DataSource and Database parsed
                // from its string, which is all the check below needs.
                connAct = new SqlConnection(SysConfig.ConnectionString);
                conn.Open();//链接数据库，这里主要是验证数据库服务器IP、用户名、密码是否正确
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接分区数据库服务器失败！", err);
                // GetDbName adds only the server and database parts of the string to the
                // operation-log text.
                ErrorLog(userID, "数据同步：连接分区数据库服务器失败" + GetDbName(connectStr));

                returnCode.Code = 1;
                returnCode.Summary = err.Message;
                return returnCode;
            }

            // Same server and database name means the target is the main database itself. This
            // check comes before StartDataSyncWithJudge, so a push never sets the flag here on the
            // main database.
            if (conn.DataSource == connAct.DataSource && conn.Database == connAct.Database)
            {
                conn.Close();
                returnCode.Code = 0;
                returnCode.Summary = "被同步数据库为主服务器，则不需要同步";
                return returnCode;
            }

            // StartDataSyncWithJudge also takes over a flag left 'Running' since an earlier
            // calendar day, so a run that ended without resetting it blocks pushes to this branch
            // only until the day changes.
            if (!StartDataSyncWithJudge(connectStr))
            {
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "分区数据库服务器正在同步中，不能重复执行！");

                ErrorLog(userID, "数据同步：分区数据库服务器正在同步中" + GetDbName(connectStr));

                conn.Close();
                returnCode.Code = 1;
                returnCode.Summary = "分区数据库服务器正在同步中，不能重复执行！";
                return returnCode;
            }

            //远程同步数据备份到临时表中
            returnCode = MainDataBak(SysConfig.ConnectionString, connectStr, tableIDs);
            // MainDataBak copies from the main database into the branch's _Temp tables. On failure
            // the flag is released here because this return comes before the try whose finally
            // would do it; Code is forced to 1 and MainDataBak's Summary, which names the failing
            // table, is kept.
            if (returnCode.Code != 1)
            {
                StopDataSyncFromSub(connectStr);
                conn.Close();
                returnCode.Code = 1;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, returnCode.Summary, new Exception("从源数据库获取数据并备份到目标数据库的临时表出错"));
                ErrorLog(userID, "数据同步：从源数据库获取数据并备份到目标数据库的临时表出错，" + returnCode.Summary + GetDbName(connectStr));
                
                return returnCode;
            }


            // Cleared before the merge so the success path returns 0 with an empty Summary.
            returnCode.Code = 0;
            returnCode.Summary = "";

            SqlCommand cmd = new SqlCommand("System_DataSyncFromMainServerByWeb", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@TableIDs", SqlDbType.NVarChar, -1).Value = tableIDs;
            cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
            // 12000 seconds, the longest command timeout in this class, shared with the tax and
            // city merges.
            cmd.CommandTimeout = 12000;

            try
            {
                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "exec System_DataSyncFromMainServerByWeb" + GetParametersExecStr(cmd.Parameters));
                // Success is also written through ErrorLog, so System_OperationLog records
                // successful pushes as well as failures.
                ErrorLog(userID, "数据同步：同步成功" + GetDbName(connectStr));

                returnCode.Code = 0;
                returnCode.Summary = "";
                return returnCode;
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "exec System_DataSyncFromMainServerByWeb" + GetParametersExecStr(cmd.Parameters), err);

                ErrorLog(userID, "数据同步：执行存储过程失败，" + err.Message + GetDbName(connectStr));

                returnCode.Code = 1;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                // Releases the branch flag on success and failure alike.
                StopDataSyncFromSub(connectStr);

                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// 从库同步主库(当内容发生变化,即调用该方法)
        /// </summary>
        /// <param name="connectStr"></param>
        /// <param name="procName"></param>
        /// <param name="lstParam"></param>
        /// <returns></returns>
        public ReturnCode DataSyncServer(string connectStr, string procName, List<SqlParameter> lstParam, long userID)
        {
            // Runs a named procedure on a branch, giving it the main database's address, database
            // name and login together with the caller's extra parameters. The main connection is
            // never opened: its DataSource and Database come from the parsed string. A branch that
            // is the main database returns Code 1 without running anything, and a procedure
            // failure returns 0.
            ReturnCode returnCode = new ReturnCode();
            SqlConnection conn = null;
            SqlConnection connAct = null;
            Exception err;
            try
            {
                conn = new SqlConnection(connectStr);
                connAct = new SqlConnection(SysConfig.ConnectionString);
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接分区数据库服务器失败！", err);
                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }

            if (conn.DataSource == connAct.DataSource && conn.Database == connAct.Database)
            {
                returnCode.Code = 1;
                return returnCode;
            }

            // The user id and password parsed from the main connection string. They are empty
            // when the string uses integrated security or a different key name.
            string[] uidPwd = GetUIDPWD(connAct.ConnectionString);
            // A main database named Db1 gives "MainServer_Db1".
            string ServerName = "MainServer_" + connAct.Database;

            SqlCommand cmd = new SqlCommand(procName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@ServerName", SqlDbType.VarChar, 2000).Value = ServerName;
            cmd.Parameters.Add("@DataSource", SqlDbType.NVarChar, 4000).Value = connAct.DataSource;
            cmd.Parameters.Add("@DataBase", SqlDbType.NVarChar, 200).Value = connAct.Database;
            cmd.Parameters.Add("@UserName", SqlDbType.VarChar, 200).Value = uidPwd[0];
            cmd.Parameters.Add("@Password", SqlDbType.VarChar, 200).Value = uidPwd[1];
            cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
            // Extra parameters are appended after the six fixed ones. A SqlParameter can belong to
            // only one SqlParameterCollection, so the same list can't be passed to a second call
            // while the first command still holds its parameters.
            if (lstParam != null)
            {
                foreach (SqlParameter param in lstParam)
                {
                    cmd.Parameters.Add(param);
                }
            }
            cmd.CommandTimeout = 6000;

            try
            {
                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();
                // GetParametersExecStr masks @Password in this log line; @UserName is written as
                // is.
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "exec " + procName + GetParametersExecStr(cmd.Parameters));

                returnCode.Code = 1;
                return returnCode;
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "exec " + procName + GetParametersExecStr(cmd.Parameters), err);

                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// 从站--数据巡检预警
        /// </summary>
        /// <returns></returns>
        public int DataSync_InspectDoWarn(long userID)
        {
            // Runs System_DataSync_InspectDoWarn on every listed branch through DataSyncServer
            // with no extra parameters. The total counts branches where the call returned Code 1,
            // including entries whose text differs from this application's string but name the
            // same database.
            int returnValue = 0;
            DBAccess[] dbAccess = new DBAccessPageUrl().GetDBAccessAll();
            string constr = string.Empty;
            foreach (DBAccess dba in dbAccess)
            {
                constr = PublicFuction.Decrypt(dba.ConnStr);
                if (constr != SysConfig.ConnectionString)
                {

                    ReturnCode rc = DataSyncServer(constr, "System_DataSync_InspectDoWarn", null, userID);//ret=1存储过程调用成功
                    if (rc.Code > 0)
                    {
                        returnValue += rc.Code;
                    }
                }
            }
            return returnValue;
        }

        #region 私有函数

        /// <summary>
        /// Pulls the user id and password out of a connection string with two regular expressions
        /// and returns them as [user, password], each empty when not found. The lookbehind needs a
        /// ';' before the key and the lookahead a ';' after the value, so a key at the very start
        /// or a final value without a trailing ';' isn't matched; a one-character value isn't
        /// either. "Server=s;User Id=sa;Password=pw;" gives ["sa", "pw"].
        /// </summary>
        private string[] GetUIDPWD(string ConnectionString)
        {
            #region   正则表达式说明
            //(?<=;\s*(UId|User Id)\s*\=\s*'?)[^'\s].+?(?='?\s*;\s*)

            //(?<=         ：逆序环视，用于判断前面的内容是否符合? 
            //;          ：前面为连接符“;” 
            //\s*          ：可选的任意空白字符 
            //(UId|User Id)：表示不区分大小写的，满足UId或者User Id的部分，可以根据需要来增加其他选择，如“UserName”、“UserID”等 
            //\s*          ：可选的任意空白字符 
            //\=           ：赋值符“=” 
            //\s*          ：可选的任意空白字符 
            //'?           ：可能出现的引号，用以做格式限定，注意正则表达式中'是不需要反斜线的 
            //)            ：逆序环视结束）
            //[^'\s].+?    ：提取的核心规则，表示非空白字符开头，且之后可以跟随多个任意字符，但由于后面使用了“?”修饰符，所以确保在第一个匹配位置停止匹配 
            //(?='?\s*;)   ：顺序环视，用于判断后面的内容是否符合 
            //'?           ：可能出现的引号 
            //\s*          ：可选的任意空白字符 
            //; 
            //)            ：顺序环视结束） 
            //[^'\s]       ：非空白字符 
            #endregion

            string[] returnValue = new string[2] 
                           { 
                                //匹配数据库帐号
                                Regex.Match(ConnectionString, @"(?<=;\s*(UId|User Id)\s*\=\s*'?)[^'\s].+?(?='?\s*;\s*)", RegexOptions.IgnoreCase).Value,  
                                //匹配数据库密码
                                Regex.Match(ConnectionString, @"(?<=;\s*(Pwd|Password)\s*\=\s*'?)[^'\s].+?(?='?\s*;\s*)", RegexOptions.IgnoreCase).Value 
                           };
            return returnValue;
        }

        private string GetParametersExecStr(SqlParameterCollection ps)
        {
            string returnValue = "";
            for (int i = 0; i < ps.Count; i++)
            {
                if (ps[i].ParameterName.ToLower() == "@password")
                {
                    returnValue += ps[i].ParameterName + "='***',";
                }
                else
                {
                    returnValue += ps[i].ParameterName + "='" + ps[i].Value + "',";
                }
            }
            return returnValue.TrimEnd(',');
        }

        /// <summary>
        /// 参数录入表资料主从同步
        /// </summary>
        /// <param name="connFrom"></param>
        /// <param name="connTo"></param>
        /// <returns></returns>
        private ReturnCode PrecinctDataSync(string connFrom, string connTo, int IsWappay, long precinctID)
        {
            // Stages precinct data from connFrom into connTo's _Temp tables. All four temp tables
            // are dropped first, so a table not refilled in this call holds no rows from an
            // earlier precinct. IsWappay 0 copies room, house and precinct rows and then the
            // configuration; any other value copies only the configuration. The first failing
            // copy's ReturnCode is returned, otherwise the last one, whose Code is 1.
            ReturnCode returnCode = new ReturnCode();

            DropTempTable(connTo, "CRM_RoomInfo");
            DropTempTable(connTo, "CRM_HouseInfo");
            DropTempTable(connTo, "Wygl_Res_Precinct");
            DropTempTable(connTo, "Wygl_System_SubPrecinctConfig");

            if (IsWappay == 0)
            {
                // Room rows go first, then houses, then the precinct row; a failure skips the
                // rest, the configuration copy included.
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "CRM_RoomInfo", precinctID);
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "CRM_HouseInfo", precinctID);
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_Res_Precinct", precinctID);
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            // The config of the precinct being synced (precinctID 0 when IsWappay is not 0).
            returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_System_SubPrecinctConfig", precinctID);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            return returnCode;
        }

        /// <summary>
        /// 客户录入相关参数资料主从同步
        /// </summary>
        /// <param name="connFrom"></param>
        /// <param name="connTo"></param>
        /// <returns></returns>
        private ReturnCode CustomerDataSync(string connFrom, string connTo, int dbid, long precinctID)
        {
            // Stages six customer and tenancy tables for one precinct from connFrom into connTo in
            // a fixed order, stopping at the first copy whose Code isn't 1. The drops clear
            // earlier _Temp copies, so tables after a failing one hold nothing from an earlier
            // precinct.
            ReturnCode returnCode = new ReturnCode();
            DropTempTable(connTo, "Wygl_Tenement_IndividualInfo");
            DropTempTable(connTo, "Wygl_Tenement_GroupInfo");
            DropTempTable(connTo, "CRM_CustomerBusiness");
            DropTempTable(connTo, "Wygl_Tenement_CustomerInfo");
            DropTempTable(connTo, "Wygl_Tenement_Sales");
            DropTempTable(connTo, "Wygl_Tenement_RentMaster");
            DropTempTable(connTo, "Wygl_Res_Precinct");

            returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_Tenement_IndividualInfo", precinctID);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_Tenement_GroupInfo", precinctID);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            returnCode = InsertDataToTempIdentity(connFrom, connTo, "CRM_CustomerBusiness", precinctID);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_Tenement_CustomerInfo", precinctID);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_Tenement_Sales", precinctID);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_Tenement_RentMaster", precinctID);
            if (returnCode.Code != 1)
            {
                return returnCode;
            }

            return returnCode;
        }


        /// <summary>
        /// Drops "&lt;tableName&gt;_Temp" in connTo when it exists as a user table. Any exception
        /// and the result code are ignored, so the following InsertDataToTemp is what reports a
        /// failure.
        /// </summary>
        public void DropTempTable(string connTo, string tableName)
        {
            string newTableName = tableName + "_Temp";
            try
            {
                SqlConnection conn = new SqlConnection(connTo);
                string CmdTxt = @"if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + newTableName + @"]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                begin
                                    drop table [dbo].[" + newTableName + @"]
                                end
                            ";
                DataSource.Execute(conn, CmdTxt, null);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stages main-side tables chosen by tableIDs into connTo's _Temp tables in the fixed order
        /// below. tableIDs is a comma list: "0" selects every coded table from 1010 to 9040, while
        /// tax (-9999) and area (-10000) data are copied only when listed. The first copy whose
        /// Code isn't 1 ends the method with that ReturnCode.
        /// </summary>
        private ReturnCode MainDataBak(string connFrom, string connTo, string tableIDs)
        {
            ReturnCode returnCode = new ReturnCode();
            // Surrounding commas let each code be found as ",code,": "1010,2020" becomes
            // ",1010,2020," and matches 1010 and 2020 but not 10 or 202. An empty or null list
            // becomes ",," and selects nothing.
            tableIDs = "," + tableIDs + ",";
            //1部门信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",1010,", 0) >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_Department");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //2基本用户信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",1020,") >= 0)
            {
                // System_Users alone is copied incrementally: the target's
                // SystemDataLastSyncDateTime, read as text, limits the source rows to those
                // changed since then, and an empty date falls back to the whole table.
                string lastSyncDate = getLastSyncDate(connTo);
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_Users", lastSyncDate);
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //3用户的部门信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",1030,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_UserDepartment");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //4用户特殊定义的权限
            if (tableIDs == ",0," || tableIDs.IndexOf(",1040,") >= 0)
            {
                // InsertDataToTempNoIdentity skips IDENTITY_INSERT; it's used for
                // System_UserPermission, System_RoleUser and System_RoleRight.
                returnCode = InsertDataToTempNoIdentity(connFrom, connTo, "System_UserPermission");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //5菜单设置
            if (tableIDs == ",0," || tableIDs.IndexOf(",1050,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_Menu");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //6基本角色信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",2010,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_Roles");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //7角色的用户信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",2020,") >= 0)
            {
                returnCode = InsertDataToTempNoIdentity(connFrom, connTo, "System_RoleUser");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //8角色权限
            if (tableIDs == ",0," || tableIDs.IndexOf(",2030,") >= 0)
            {
                returnCode = InsertDataToTempNoIdentity(connFrom, connTo, "System_RoleRight");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //9角色界面过滤
            if (tableIDs == ",0," || tableIDs.IndexOf(",2040,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_RoleDesk");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //10角色界面特殊类型
            if (tableIDs == ",0," || tableIDs.IndexOf(",2050,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_RoleSpecialTypeName");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //11角色界面特殊值
            if (tableIDs == ",0," || tableIDs.IndexOf(",2060,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_RoleSpecialValue");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //12角色收费项目过滤
            if (tableIDs == ",0," || tableIDs.IndexOf(",2070,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_RoleChargeItem");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //13角色特殊权限信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",2080,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_UserRoleRight");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //16界面信息数据
            if (tableIDs == ",0," || tableIDs.IndexOf(",3010,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "UI_Page");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //17界面的控件信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",3020,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "UI_Controls");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //18控件的特性
            if (tableIDs == ",0," || tableIDs.IndexOf(",3030,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "UI_ControlProperty");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //19角色控件权限信息
            if (tableIDs == ",0," || tableIDs.IndexOf(",3040,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "UI_ControlRoleRights");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //20房产收费项目录入
            if (tableIDs == ",0," || tableIDs.IndexOf(",9010,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_Charge_ChargeItem");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //21资料录入业务类型
            if (tableIDs == ",0," || tableIDs.IndexOf(",9030,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "SR_ServiceType");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }
            //22收费投诉类型
            if (tableIDs == ",0," || tableIDs.IndexOf(",9040,") >= 0)
            {
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "SH_MaterialClass");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //23同步税费
            if (tableIDs.IndexOf(",-9999,") >= 0)
            {
                // Reached only when -9999 is in the list, as DataSyncOneServerTax passes it; "0"
                // does not include it.
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "Wygl_System_TaxSetting");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            //24国家城市信息
            if (tableIDs.IndexOf(",-10000,") >= 0)
            {
                // Reached only when -10000 is in the list, as DataSyncOneServerNationalCity passes
                // it.
                returnCode = InsertDataToTempIdentity(connFrom, connTo, "System_Area");
                if (returnCode.Code != 1)
                {
                    return returnCode;
                }
            }

            // Code is set to 1 here so a selection where no copy ran still counts as success.
            returnCode.Code = 1;
            return returnCode;
        }

        /// <summary>
        /// Reads all rows to copy from connFrom into memory. With lastSyncDate empty the SQL comes
        /// from GetSyncSql; otherwise only rows whose LastUpdateDateTime is later than two hours
        /// before that date are read, so some rows are read again. For a last sync at 10:00:00,
        /// rows changed after 08:00:00 are read.
        /// </summary>
        private DataTable GetDataFromSourceDB(string connFrom, string tableName, string lastSyncDate, long precinctID)
        {
            DataTable sourceTable = new DataTable();
            SqlConnection conn = new SqlConnection(connFrom);
            string sql = "";
            if (lastSyncDate.Equals(""))
            {
                sql = GetSyncSql(tableName, precinctID);
            }
            else
            {
                sql = " select * from " + tableName + " WITH(NOLOCK) where LastUpdateDateTime > DATEADD(HOUR,-2,convert(datetime,'" + lastSyncDate + "')) ";
            }

            // A source that can't be opened answers -101; the copy then fails instead of sending an empty table.
            if (DataSource.Query(conn, sql, null, sourceTable).Code == -101)
            {
                throw new Exception("连接分区数据库服务器失败！");
            }
            return sourceTable;
        }

        private string GetSyncSql(string tableName, long precinctID)
        {
            string sql = "";
            #region sql
            StringBuilder strSqlBud = new StringBuilder();
            strSqlBud.AppendLine("DECLARE @TempHouseID TABLE(HouseID BIGINT)");
            // The recursive CTE runs under SQL Server's default limit of 100 recursion levels, so
            // a house tree deeper than that makes the batch fail.
            strSqlBud.AppendLine(";WITH cte AS (");
            strSqlBud.AppendLine(@"     SELECT ID FROM dbo.CRM_HouseInfo WITH(NOLOCK) WHERE ID=" + precinctID);
            strSqlBud.AppendLine("     UNION ALL");
            strSqlBud.AppendLine("     SELECT a.ID FROM dbo.CRM_HouseInfo a WITH(NOLOCK) ");
            strSqlBud.AppendLine("     INNER JOIN cte b ON a.ParentID=b.ID");
            strSqlBud.AppendLine(")");
            strSqlBud.AppendLine("INSERT INTO @TempHouseID(HouseID)");
            strSqlBud.AppendLine("SELECT ID FROM cte");

            strSqlBud.AppendLine("DECLARE @tempCustomerID TABLE(CustomerID BIGINT)");
            strSqlBud.AppendLine("INSERT INTO @tempCustomerID(CustomerID)");
            // UNION removes duplicates between sales (TenementStatus 1, non-zero customer) and
            // rentals; the later INSERTs may add repeated IDs, which the IN lookups below ignore.
            strSqlBud.AppendLine("SELECT CustomerID FROM Wygl_Tenement_Sales WITH(NOLOCK) WHERE HouseID in(select HouseID from @TempHouseID) AND CustomerID <> 0 AND TenementStatus=1");
            strSqlBud.AppendLine("UNION");
            strSqlBud.AppendLine("SELECT RentCustomerID FROM Wygl_Tenement_RentMaster WITH(NOLOCK) WHERE HouseID in(select HouseID from @TempHouseID) AND RentCustomerID <> 0");
            strSqlBud.AppendLine("INSERT INTO @tempCustomerID(CustomerID)");
            // Only charge detail rows with IsCheck 1, prepayments not canceled (NULL counts as not
            // canceled) and every deposit row of the precinct add customers.
            strSqlBud.AppendLine(@"SELECT DISTINCT CustomerID FROM Wygl_Charge_CustomerChargeDetail WITH(NOLOCK) WHERE IsCheck=1 AND PrecinctID=" + precinctID);
            strSqlBud.AppendLine("INSERT INTO @tempCustomerID(CustomerID)");
            strSqlBud.AppendLine(@"SELECT DISTINCT CustomerID FROM Wygl_Charge_PrePaymentDetail WITH(NOLOCK) WHERE ISNULL(IsCanceled,0)=0 AND PrecinctID=" + precinctID);
            strSqlBud.AppendLine("INSERT INTO @tempCustomerID(CustomerID)");
            strSqlBud.AppendLine(@"SELECT DISTINCT CustomerID FROM Wygl_Charge_ChargeDepositDetail WITH(NOLOCK) WHERE PrecinctID=" + precinctID);
            strSqlBud.AppendLine("INSERT INTO @tempCustomerID(CustomerID)");
            // Customers attached to any charge standard on the precinct's houses are added last.
            strSqlBud.AppendLine("SELECT DISTINCT a.CustomerID FROM Wygl_Charge_HouseChargeStandardCustomer a WITH(NOLOCK)");
            strSqlBud.AppendLine("INNER JOIN dbo.Wygl_Charge_HouseChargeStandard b WITH(NOLOCK) ON a.HouseChargeID=b.ID");
            strSqlBud.AppendLine("WHERE b.HouseID IN(SELECT HouseID FROM @TempHouseID)");


            if (tableName == "CRM_RoomInfo")
            {
                sql = " select * from CRM_RoomInfo WITH(NOLOCK) WHERE PrecinctID= " + precinctID;
            }
            else if (tableName == "CRM_HouseInfo")
            {
                // Matches houses whose AncestorID path contains |0|<precinctID>|, plus the
                // precinct row itself; for precinctID 12 the pattern is '%|0|12|%'.
                sql = " select * from CRM_HouseInfo WITH(NOLOCK) WHERE AncestorID LIKE '%|0|" + precinctID + "|%' OR ID= " + precinctID;
            }
            else if (tableName == "Wygl_Res_Precinct")
            {
                sql = " select * from Wygl_Res_Precinct WITH(NOLOCK) WHERE HouseID= " + precinctID;
            }
            else if (tableName == "Wygl_Tenement_CustomerInfo")
            {
                strSqlBud.AppendLine("SELECT * FROM dbo.Wygl_Tenement_CustomerInfo WITH(NOLOCK) WHERE ID IN(SELECT CustomerID FROM @tempCustomerID)");
                sql = strSqlBud.ToString();
            }
            else if (tableName == "Wygl_Tenement_IndividualInfo")
            {
                strSqlBud.AppendLine("SELECT * FROM dbo.Wygl_Tenement_IndividualInfo WITH(NOLOCK) WHERE CustomerID IN(SELECT CustomerID FROM @tempCustomerID)");
                sql = strSqlBud.ToString();
            }
            else if (tableName == "Wygl_Tenement_GroupInfo")
            {
                strSqlBud.AppendLine("SELECT * FROM dbo.Wygl_Tenement_GroupInfo WITH(NOLOCK) WHERE CustomerID IN(SELECT CustomerID FROM @tempCustomerID)");
                sql = strSqlBud.ToString();
            }
            else if (tableName == "CRM_CustomerBusiness")
            {
                strSqlBud.AppendLine("SELECT DISTINCT a.* FROM dbo.CRM_CustomerBusiness a WITH(NOLOCK) ");
                // The join matches on CustomerID while the filter uses CustomerInfo's ID, and
                // DISTINCT removes the business rows the join repeats.
                strSqlBud.AppendLine("INNER JOIN Wygl_Tenement_CustomerInfo b WITH(NOLOCK) ON a.CustomerID=b.CustomerID ");
                strSqlBud.AppendLine("WHERE b.ID IN(SELECT CustomerID FROM @tempCustomerID)");
                sql = strSqlBud.ToString();
            }
            else if (tableName == "Wygl_Tenement_Sales")
            {
                strSqlBud.AppendLine("SELECT * FROM Wygl_Tenement_Sales WITH(NOLOCK) WHERE HouseID in(select HouseID from @TempHouseID)");
                sql = strSqlBud.ToString();
            }
            else if (tableName == "Wygl_Tenement_RentMaster")
            {
                strSqlBud.AppendLine("SELECT * FROM Wygl_Tenement_RentMaster WITH(NOLOCK) WHERE HouseID in(select HouseID from @TempHouseID)");
                sql = strSqlBud.ToString();
            }
            else if (tableName == "Wygl_System_SubPrecinctConfig")
            {
                sql = " select * from Wygl_System_SubPrecinctConfig WITH(NOLOCK) where PrecinctID=" + precinctID;
            }
            else
            {
                // Fallback for every table MainDataBak stages: the whole table, read without
                // locks.
                sql = " select * from " + tableName + " WITH(NOLOCK)";
            }
            #endregion
            return sql;
        }

        /// <summary>
        /// 从FROM数据服务器获取表中自最后一次同步时间的数据
        /// 到TO服务器上的相应的临时备份表中
        /// </summary>
        private ReturnCode InsertDataToTempIdentity(string connFrom, string connTo, string tableName, string lastSyncDate)
        {
            return InsertDataToTemp(connFrom, connTo, tableName, true, lastSyncDate);
        }

        /// <summary>
        /// The overloads differ only in what they forward to InsertDataToTemp: identity true or
        /// false, an optional last-sync date for incremental reads and an optional precinctID for
        /// the filtered queries; absent values become "" and 0.
        /// </summary>
        private ReturnCode InsertDataToTempIdentity(string connFrom, string connTo, string tableName)
        {
            return InsertDataToTemp(connFrom, connTo, tableName, true, "");
        }

        private ReturnCode InsertDataToTempIdentity(string connFrom, string connTo, string tableName, long precinctID)
        {
            return InsertDataToTemp(connFrom, connTo, tableName, true, "", precinctID);
        }

        private ReturnCode InsertDataToTempNoIdentity(string connFrom, string connTo, string tableName)
        {
            return InsertDataToTemp(connFrom, connTo, tableName, false, "");
        }

        private ReturnCode InsertDataToTemp(string connFrom, string connTo, string tableName, bool identity, string lastSyncDate)
        {
            return InsertDataToTemp(connFrom, connTo, tableName, identity, lastSyncDate, 0);
        }

        /// <summary>
        /// Copies source rows into "&lt;tableName&gt;_Temp" on connTo inside one transaction: the
        /// temp table is dropped, recreated empty from connTo's own tableName with SELECT INTO ...
        /// WHERE 1=0, filled with SqlBulkCopy and committed. A failure returns Code 0 with the
        /// table name in Summary; success returns 1. The source is read before connTo is opened, so
        /// the whole table is held in memory during the copy.
        /// </summary>
        private ReturnCode InsertDataToTemp(string connFrom, string connTo, string tableName, bool identity, string lastSyncDate, long precinctID)
        {
            ReturnCode returnCode = new ReturnCode();
            SqlConnection conn = new SqlConnection(connTo);
            SqlTransaction transaction = null;
            //临时表的表名:源表名_Temp
            string newTableName = tableName + "_Temp";
            try
            {
                DBAccessPageUrl.WriteLog("", "", "开始创建临时表:" + tableName);
                //获得要备份记录的源数据库表的数据集
                DataTable sourceTable = GetDataFromSourceDB(connFrom, tableName, lastSyncDate, precinctID);
                //获得需要同步的字段的集合
                Hashtable myTable = getColumnName(connFrom, tableName);

                // The column list comes from the source database while the temp table's columns
                // come from the target's table, so a column present only in the source makes
                // WriteToServer fail and the step returns Code 0.
                if (conn.State == ConnectionState.Closed) conn.Open();
                using (transaction = conn.BeginTransaction())
                {
                    //创建临时表
                    string cmdTxt = "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + newTableName + @"]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)drop table [dbo].[" + newTableName + "] \nselect * into " + newTableName + " from " + tableName + " WITH(NOLOCK) where 1=0 \n";
                    //由于表有自动增长属性字段，导入数据时，保留Id字段值，否则引用到该表的外键表数据将丢失，出现错误。
                    if (identity)
                    {
                        cmdTxt += " set IDENTITY_INSERT " + newTableName + " on \n";
                    }
                    SqlCommand cmdCreateTemp = new SqlCommand(cmdTxt, conn, transaction);
                    cmdCreateTemp.ExecuteNonQuery();

                    // KeepIdentity is always passed, so source identity values are written
                    // unchanged; the identity flag only decides the IDENTITY_INSERT statements
                    // around the copy.
                    SqlBulkCopy sbc = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity, transaction);
                    using (sbc)
                    {
                        //如果不传两个表之间的字段，就认为是一致的表结构
                        //只映射源表含有的字段
                        if (myTable != null)
                        {
                            foreach (string key in myTable.Keys)
                            {
                                sbc.ColumnMappings.Add((string)myTable[key], (string)myTable[key]);
                            }
                        }
                        // Rows go in batches of 3000 inside the one transaction, so 7000 rows are
                        // sent as 3000, 3000 and 1000 and committed together; the write may take
                        // up to 6000 seconds.
                        sbc.BatchSize = 3000;
                        sbc.BulkCopyTimeout = 6000;
                        sbc.DestinationTableName = newTableName;

                        // An empty sourceTable still succeeds and leaves an empty _Temp table.
                        sbc.WriteToServer(sourceTable);
                    }

                    if (identity)
                    {
                        SqlCommand cmdSetFalse = new SqlCommand("set IDENTITY_INSERT " + newTableName + " off ", conn, transaction);
                        cmdSetFalse.ExecuteNonQuery();
                    }

                    // Until commit, a failure undoes the drop as well, leaving any earlier _Temp
                    // table in place.
                    transaction.Commit();
                }

                returnCode.Code = 1;
                DBAccessPageUrl.WriteLog("", "", "完成创建临时表:" + tableName);

                return returnCode;
            }
            catch (Exception err)
            {
                //判断事务是否存在
                if (null != transaction && null != transaction.Connection)
                {
                    // The transaction is null if the failure came before BeginTransaction, for
                    // example while reading the source or opening the connection, and has no
                    // connection once the using block has rolled it back, so rollback is skipped
                    // then.
                    transaction.Rollback();
                }
                returnCode.Code = 0;
                returnCode.Summary = "数据表[" + tableName + "]:" + err.Message;

                DBAccessPageUrl.WriteLog("", "", "创建临时表失败:" + returnCode.Summary);

                return returnCode;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the source table's column names from syscolumns into a Hashtable keyed and valued
        /// by name. No columns found gives an empty Hashtable and an exception gives null; either
        /// way InsertDataToTemp adds no mappings and SqlBulkCopy matches columns by position.
        /// </summary>
        private Hashtable getColumnName(string connFrom, string tableName)
        {
            try
            {
                Hashtable htColumn = new Hashtable();
                DataTable dt = new DataTable();
                SqlConnection conn = new SqlConnection(connFrom);
                string sql = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                DataSource.Query(conn, sql, null, dt);

                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string name = dt.Rows[i]["name"].ToString();
                        htColumn.Add(name, name);
                    }
                }
                return htColumn;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one System_OperationLog row through the given connection, prefixing the message
        /// with the database number. Values travel as parameters, and every error is swallowed so
        /// logging never changes a sync result.
        /// </summary>
        private void setOperateLog(SqlConnection conn, long userID, int dbID, string message)
        {
            try
            {
                string str = "数据库编号" + dbID + ":" + message;
                StringBuilder strSqlBud = new StringBuilder();
                strSqlBud.AppendLine(" insert into System_OperationLog(UserID,Summary,OperatorDate,BusinessID,IP) ");
                strSqlBud.AppendLine(" select @LogUserID,@LogSummary,GETDATE(),0,'' ");
                ParameterList Parameters = new ParameterList();
                Parameters.addParameter("@LogUserID", SqlDbType.BigInt, 0, userID);
                Parameters.addParameter("@LogSummary", SqlDbType.NVarChar, 0, str);
                DataSource.Execute(conn, strSqlBud.ToString(), Parameters);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads SystemDataLastSyncDateTime from connStr's System_Configs as text in style 120,
        /// 'yyyy-mm-dd hh:mi:ss', which GetDataFromSourceDB converts back with convert(datetime,
        /// ...). With no row the result stays empty and MainDataBak copies System_Users in full.
        /// </summary>
        private string getLastSyncDate(string connStr)
        {
            SqlConnection conn = new SqlConnection(connStr);
            string lastSyncDate = string.Empty;
            string sql = " select convert(varchar(20),SystemDataLastSyncDateTime,120) from dbo.System_Configs ";
            DataTable ds = new DataTable();
            DataSource.Query(conn, sql, null, ds);
            if (ds != null)
            {
                if (ds.Rows.Count > 0)
                {
                    lastSyncDate = PublicFuction.CNullToStr(ds.Rows[0][0]);
                }
            }
            return lastSyncDate;
        }

        #endregion
        #endregion

        #region 税费计算

        /// <summary>
        /// Pushes tax settings to every listed branch other than this application's own string,
        /// passing the DBAccessID as the branch number. The total counts branches that returned
        /// Code 1, including the same-database case where nothing is copied.
        /// </summary>
        public int DataSyncTaxSetting(long userID)
        {
            DBAccess[] dbAccess = new DBAccessPageUrl().GetDBAccessAll();
            string constr = string.Empty;
            int returnValue = 0;
            foreach (DBAccess dba in dbAccess)
            {
                constr = PublicFuction.Decrypt(dba.ConnStr);
                if (constr != SysConfig.ConnectionString)
                {

                    ReturnCode rc = DataSyncOneServerTax(constr, userID, dba.DBAccessID);
                    if (rc.Code > 0)
                    {
                        returnValue += rc.Code;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Copies tax settings to one branch. The branch flag is taken first; Code below 0 means
        /// busy or error, and then the method returns without touching the branch. Every exit
        /// after the flag is taken releases it.
        /// </summary>
        public ReturnCode DataSyncOneServerTax(string connectStr, long userID, long dbID)
        {
            ReturnCode returnCode = StartDataSyncFromSub(connectStr);
            if (returnCode.Code < 0)
            {
                return returnCode;
            }

            //链接主服务器和分库服务器
            SqlConnection conn = null;
            SqlConnection connAct = null;
            Exception err;

            try
            {
                conn = new SqlConnection(connectStr);
                connAct = new SqlConnection(SysConfig.ConnectionString);
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接分区数据库服务器失败！", err);
                StopDataSyncFromSub(connectStr);
                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }

            //判断两个服务器是否为同一个服务器
            if (conn.DataSource == connAct.DataSource && conn.Database == connAct.Database)
            {
                // Reached when a branch entry's string differs from this application's but names
                // the same server and database; the flag taken above on that database is reset and
                // Code 1 returned without copying.
                StopDataSyncFromSub(connectStr);
                returnCode.Code = 1;
                return returnCode;
            }

            // -9999 makes MainDataBak stage only Wygl_System_TaxSetting into the branch's temp
            // table.
            returnCode = MainDataBak(SysConfig.ConnectionString, connectStr, "-9999");
            if (returnCode.Code != 1)
            {
                StopDataSyncFromSub(connectStr);
                return returnCode;
            }

            SqlCommand cmd = new SqlCommand("System_TaxSetting_DataSyncFromMainServerByWeb", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            // dbID is the DBAccessID of the branch entry, sent as BigInt, unlike the NVarChar
            // @DBID of the pull procedures.
            cmd.Parameters.Add("@DBID", SqlDbType.BigInt, -1).Value = dbID;
            cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
            cmd.CommandTimeout = 12000;

            try
            {
                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "exec System_TaxSetting_DataSyncFromMainServerByWeb" + GetParametersExecStr(cmd.Parameters));
                returnCode.Code = 1;
                return returnCode;
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "exec System_TaxSetting_DataSyncFromMainServerByWeb" + GetParametersExecStr(cmd.Parameters), err);

                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                StopDataSyncFromSub(connectStr);
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        #endregion

        #region 城市管理
        /// <summary>
        /// 同步国家城市到所有分数据库
        /// </summary>
        /// <returns></returns>
        public int DataSyncNationalCity(long userID)
        {
            // Same pattern as DataSyncTaxSetting for national and city data: each branch other
            // than this application's own string goes through DataSyncOneServerNationalCity, and
            // the count is of branches with Code 1.
            DBAccess[] dbAccess = new DBAccessPageUrl().GetDBAccessAll();
            string constr = string.Empty;
            int returnValue = 0;
            foreach (DBAccess dba in dbAccess)
            {
                constr = PublicFuction.Decrypt(dba.ConnStr);
                if (constr != SysConfig.ConnectionString)
                {

                    ReturnCode rc = DataSyncOneServerNationalCity(constr, userID, dba.DBAccessID);
                    if (rc.Code > 0)
                    {
                        returnValue += rc.Code;
                    }
                }
            }

            return returnValue;
        }
        /// <summary>
        /// 服务器间到同步国家城市
        /// </summary>
        /// <param name="connectStr"></param>
        /// <param name="dbID"></param>
        /// <returns></returns>
        public ReturnCode DataSyncOneServerNationalCity(string connectStr, long userID, long dbID)
        {
            // Takes the branch flag first; a Code below 0 (busy, script error or a negative query
            // code) returns without touching the branch, and each later exit resets the flag.
            ReturnCode returnCode = StartDataSyncFromSub(connectStr);
            if (returnCode.Code < 0)
            {
                return returnCode;
            }

            //链接主服务器和分库服务器
            SqlConnection conn = null;
            SqlConnection connAct = null;
            Exception err;

            try
            {
                conn = new SqlConnection(connectStr);
                connAct = new SqlConnection(SysConfig.ConnectionString);
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "连接分区数据库服务器失败！", err);
                StopDataSyncFromSub(connectStr);
                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }

            //判断两个服务器是否为同一个服务器
            if (conn.DataSource == connAct.DataSource && conn.Database == connAct.Database)
            {
                StopDataSyncFromSub(connectStr);
                returnCode.Code = 1;
                return returnCode;
            }

            // -10000 stages only System_Area; the merge procedure runs only if that copy returned
            // Code 1.
            returnCode = MainDataBak(SysConfig.ConnectionString, connectStr, "-10000");
            if (returnCode.Code != 1)
            {
                StopDataSyncFromSub(connectStr);
                return returnCode;
            }
            SqlCommand cmd = new SqlCommand("System_NationalCity_DataSyncFromMainServerByWeb", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@DBID", SqlDbType.BigInt, -1).Value = dbID;
            cmd.Parameters.Add("@UserID", SqlDbType.BigInt, 8).Value = userID;
            cmd.CommandTimeout = 12000;

            try
            {
                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.ExecuteNonQuery();
                DBAccessPageUrl.WriteLog("DataSyncOK.txt", connectStr, "exec System_NationalCity_DataSyncFromMainServerByWeb" + GetParametersExecStr(cmd.Parameters));
                returnCode.Code = 1;
                return returnCode;
            }
            catch (Exception e)
            {
                err = e;
                DBAccessPageUrl.WriteLog("DataSyncError.txt", connectStr, "exec System_NationalCity_DataSyncFromMainServerByWeb" + GetParametersExecStr(cmd.Parameters), err);

                returnCode.Code = 0;
                returnCode.Summary = err.Message;
                return returnCode;
            }
            finally
            {
                StopDataSyncFromSub(connectStr);
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }
        #endregion
        #region 自定义方法

        /// <summary>
        /// Lists IDs of CRM_HouseInfo rows with ResKind 1 that aren't deleted or stopped, NULL
        /// counting as 0 for both flags. The table is created here and returned as is, so callers
        /// get an empty table, never null, when nothing qualifies.
        /// </summary>
        private DataTable GetPrecinctID(string connStr)
        {
            SqlConnection _conn = new SqlConnection(connStr);

            string strSql = "SELECT ID FROM dbo.CRM_HouseInfo WITH(NOLOCK) WHERE ResKind=1 AND ISNULL(IsDelete,0) = 0 AND ISNULL(IsStop,0)=0";

            //获取所有一期房产
            DataTable dt = new DataTable();
            DataSource.Query(_conn, strSql, null, dt);

            return dt;
        }

        /// <summary>
        /// 修改从库同步状态(从主库获取分库数据前)
        /// </summary>
        /// <param name="conStr">从库连接字符串</param>
        /// <returns></returns>
        private bool StartDataSyncWithJudge(string conStr)
        {
            // Takes a branch's flag before a push. The flag is free when DataSyncState is NULL or
            // 'Stoped', or 'Running' with a DataSyncBeginTime on an earlier calendar day: a run
            // begun at 23:50 is taken over at 00:10. Taking it also stamps DataSyncBeginTime. Any
            // exception is logged and gives false, which DataSyncOneServer reports as busy.
            bool returnValue = false;

            try
            {
                SqlConnection _conn = new SqlConnection(conStr);
                string strSql = @"IF EXISTS (SELECT 1 FROM System_Configs 
					                    WHERE ISNULL(DataSyncState,'Stoped')='Stoped' 
					                    OR (ISNULL(DataSyncState,'Stoped')='Running' AND DATEDIFF(DAY,DataSyncBeginTime,GETDATE())>0)
                            )
                            BEGIN 
                                UPDATE System_Configs SET DataSyncState='Running',DataSyncBeginTime=GETDATE()
                                SELECT 1
                            END
                            ELSE 
                            BEGIN 
                                SELECT 0
                            END";

                DataTable dt = new DataTable();
                DataSource.Query(_conn, strSql, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (PublicFuction.CNullToInt(dt.Rows[0][0]) == 1)
                    {
                        returnValue = true;
                        DBAccessPageUrl.WriteLog("", "", "修改同步状态");
                    }
                }
            }
            catch (Exception ex)
            {
                DBAccessPageUrl.WriteLog("DataSyncError.txt", conStr, "修改同步状态失败！", ex);
            }

            return returnValue;
        }

        /// <summary>
        /// 错误信息记录
        /// </summary>
        /// <param name="UserID">操作人</param>
        /// <param name="ErrMsg">错误信息</param>
        private void ErrorLog(long UserID, string ErrMsg)
        {
            // Inserts one System_OperationLog row into this application's own database on a fresh
            // connection, whatever connection the sync was using, and swallows every error. The
            // NVarChar parameter has Size 4000, so a longer message is cut to 4000 characters.
            try
            {
                string strErrLog = "INSERT INTO dbo.System_OperationLog(UserID,Summary,OperatorDate,IP) VALUES (@SyncUserID,@SyncErrMsg,GETDATE(),'')";

                using (SqlConnection sqlConn = new SqlConnection(SysConfig.ConnectionString))
                {
                    sqlConn.Open();

                    using (SqlCommand sqlCmd = sqlConn.CreateCommand())
                    {
                        sqlCmd.CommandText = strErrLog;
                        sqlCmd.CommandType = CommandType.Text;

                        sqlCmd.Parameters.Add(new SqlParameter()
                        {
                            ParameterName = "@SyncUserID",
                            SqlDbType = SqlDbType.BigInt,
                            Size = 0,
                            Value = UserID.ToString(),
                        });

                        sqlCmd.Parameters.Add(new SqlParameter()
                        {
                            ParameterName = "@SyncErrMsg",
                            SqlDbType = SqlDbType.NVarChar,
                            Size = 4000,
                            Value = ErrMsg,
                        });

                        sqlCmd.ExecuteNonQuery();
                    }

                    sqlConn.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取连接对象库名
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <returns></returns>
        private string GetDbName(string connectionString)
        {
            // Lower-cases the string, splits it on ';' and keeps, in order, the parts containing
            // "server=" or "database=", each followed by ';'. "Server=srv;Database=Db1;User
            // Id=sa;Password=pw" gives "server=srv;database=db1;". Keys written as "Data Source"
            // or "Initial Catalog" aren't picked up and give an empty result.
            string[] strSplitArray = connectionString.ToLower().Split(';');
            string strDbName = string.Empty;

            foreach (string strItem in strSplitArray)
            {
                if (strItem.IndexOf("server=") >= 0)
                {
                    strDbName += strItem + ";";
                }

                if (strItem.IndexOf("database=") >= 0)
                {
                    strDbName += strItem + ";";
                }
            }

            return strDbName;
        }

        #endregion
    }
}
