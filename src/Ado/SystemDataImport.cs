/*
 * Keeps a database record of spreadsheet import batches: AddFileInfo registers a batch,
 * AddCheckInfo stores its validation result, SetImportBatch marks it imported, ClearImportBatch
 * removes batches, and the read methods report status or list batches. Most batch operations come
 * in two forms. One runs on the default DataSource connection. The other takes a database access
 * ID and, when that ID converts to a number above 1, runs the same SQL or stored procedure on a
 * connection built by DBConnection. The read queries join System_DataImportBatch to
 * System_DataImportCheck on batch ID and filter on the IsCanceled and IsImport flags that
 * SetImportBatch writes. The class keeps no fields; the operator ID comes from SystemUsers.UserID
 * at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelleRia.Base;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Web;

namespace BelleRia.Ado
{
    /// <summary>
    /// 系统批量导入临时表访问类
    /// </summary>
    public class SystemDataImport
    {
        /// <summary>
        /// 新增导入批次信息
        /// </summary>
        /// <param name="batchName"></param>
        /// <param name="fileName"></param>
        /// <param name="importType"></param>
        /// <returns></returns>
        public ReturnCode AddFileInfo(string batchName, string fileName, int fileSize, string fileMD5, int importType)
        {
            ParameterList parms = new ParameterList();
            // Trim is called on the batch name before any database work, so a null batch name
            // throws here; the other strings are bound as given.
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            parms.addParameter("@ExcelName", SqlDbType.VarChar, 500, fileName);
            parms.addParameter("@FileSize", SqlDbType.Int, 0, fileSize);
            parms.addParameter("@FileMD5", SqlDbType.VarChar, 50, fileMD5);
            parms.addParameter("@ImportType", SqlDbType.Int, 0, importType);
            // The operator is not a parameter of this method; whatever SystemUsers.UserID holds
            // when the call runs is sent to the stored procedure.
            parms.addParameter("@OperUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // The ReturnCode from the stored procedure is passed back unchanged, so the caller
            // reads success, failure and any output from it.
            return DataSource.RunProc("System_DataImport_AddInfo", parms);
        }

        /// <summary>
        /// 新增导入批次信息  热力公司内使用
        /// </summary>
        /// <param name="DBAccessID"></param>
        /// <param name="batchName"></param>
        /// <param name="fileName"></param>
        /// <param name="fileSize"></param>
        /// <param name="importType"></param>
        /// <returns></returns>
        public ReturnCode AddFileInfo(string batchName, string fileName, int fileSize, string fileMD5, int importType,string DBAccessID)
        {
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            parms.addParameter("@ExcelName", SqlDbType.VarChar, 500, fileName);
            parms.addParameter("@FileSize", SqlDbType.Int, 0, fileSize);
            parms.addParameter("@FileMD5", SqlDbType.VarChar, 50, fileMD5);
            parms.addParameter("@ImportType", SqlDbType.Int, 0, importType);
            parms.addParameter("@OperUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // Routing rule shared by every overload that takes an access ID: "3" converts to 3 and
            // goes to the connection from DBConnection(3), while "1" or "0" use the default
            // DataSource connection.
            if (BelleRia.Base.PublicFuction.CNullToInt(DBAccessID) > 1)
            {
                // The connection-taking RunProc overload needs a result table; this one is never
                // read, and only the ReturnCode is returned.
                DataTable _dt=new DataTable();
                return DataSource.RunProc(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(DBAccessID)), "System_DataImport_AddInfo", parms,_dt);
            }
            else
            {
                return DataSource.RunProc("System_DataImport_AddInfo", parms);
            }
        }

        /// <summary>
        /// 新增数据验证信息
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="batchName"></param>
        /// <param name="excelName"></param>
        /// <param name="failCount"></param>
        /// <returns></returns>
        public ReturnCode AddCheckInfo(string batchId, string batchName, string excelName, int failCount)
        {
            ParameterList parms = new ParameterList();
            // The batch ID arrives as a string and is converted with CNullToInt64 before it is
            // bound as a BigInt.
            parms.addParameter("@BatchID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(batchId));
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            parms.addParameter("@ExcelName", SqlDbType.VarChar, 500, excelName);
            parms.addParameter("@FailCount", SqlDbType.Int, 0, failCount);            
            parms.addParameter("@OperUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // Binds the same user and file fields as AddFileInfo plus the batch ID and failure
            // count, but calls the update procedure rather than the insert one.
            return DataSource.RunProc("System_DataImport_UpdateInfo", parms);
        }

        /// <summary>
        /// 新增数据验证信息  热力公司内使用
        /// </summary>
        /// <param name="dBAccessID"></param>
        /// <param name="batchId"></param>
        /// <param name="batchName"></param>
        /// <param name="excelName"></param>
        /// <param name="failCount"></param>
        /// <returns></returns>
        public ReturnCode AddCheckInfo(string batchId, string batchName, string excelName, int failCount,string dBAccessID)
        {
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(batchId));
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            parms.addParameter("@ExcelName", SqlDbType.VarChar, 500, excelName);
            parms.addParameter("@FailCount", SqlDbType.Int, 0, failCount);
            parms.addParameter("@OperUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // Same routing as AddFileInfo: an ID above 1 selects a dedicated connection, and
            // anything else uses the default.
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataTable _dt = new DataTable();
                return DataSource.RunProc(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), "System_DataImport_UpdateInfo", parms, _dt);
            }
            else
            {
                return DataSource.RunProc("System_DataImport_UpdateInfo", parms);
            }
        }

        /// <summary>
        /// 验证成功
        /// </summary>
        /// <returns></returns>
        public bool IsSuccess(string batchName)
        {
            bool isTrue=false;
            // The subquery uses the single non-cancelled batch with this name. The outer filter
            // keeps only check rows where IsSuccess = 1, so any row that comes back already means
            // success.
            string strSql = @"SELECT IsSuccess FROM System_DataImportCheck WHERE BatchID = (
	                        SELECT ID FROM System_DataImportBatch WHERE BatchName = @BatchName AND IsCanceled = 0
                        ) AND IsSuccess = 1";
            DataTable dt = new DataTable();
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            DataSource.Query(strSql, parms, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Reads the first row's IsSuccess as text and compares it to "1"; given the WHERE
                // clause, this holds for any returned row.
                isTrue = (BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["IsSuccess"]).Equals("1")) ? true : false;
            }
            // No matching batch, no check row, or a check row without IsSuccess = 1 all give an
            // empty result and return false.
            return isTrue;
        }

        /// <summary>
        /// 验证成功  热力公司内使用
        /// </summary>
        /// <returns></returns>
        public bool IsSuccess(string batchName,string dBAccessID)
        {
            bool isTrue = false;
            string strSql = @"SELECT IsSuccess FROM System_DataImportCheck WHERE BatchID = (
	                        SELECT ID FROM System_DataImportBatch WHERE BatchName = @BatchName AND IsCanceled = 0
                        ) AND IsSuccess = 1";
            DataTable dt = new DataTable();
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            // The query text and parameter are the same as in the default overload; only the
            // connection changes with the access ID.
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, parms, dt);
            }
            else
            {
                DataSource.Query(strSql, parms, dt);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = (BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["IsSuccess"]).Equals("1")) ? true : false;
            }
            return isTrue;
        }

        /// <summary>
        /// 设置可以导入标志
        /// </summary>
        /// <param name="batchName"></param>
        /// <param name="batchId"></param>
        /// <returns></returns>
        public ReturnCode SetImportBatch(string batchName, string batchId)
        {
            // Two statements run in one batch. The first sets IsImport and stamps LastImportDate
            // on the batch's check rows. The second clears IsCanceled on the batch row only if it
            // was set. After this, the batch shows up in IsExistsBatch(name) and
            // GetBatchByPrecinctId.
            string strSql = @"UPDATE System_DataImportCheck SET IsImport = 1,LastImportDate = GETDATE() WHERE BatchID = @BatchID;
                           UPDATE System_DataImportBatch SET IsCanceled = 0 WHERE ID = @BatchID AND IsCanceled = 1";
            ParameterList parms = new ParameterList();
            // The batch name is bound, but only @BatchID appears in the SQL above.
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            // The batch ID string is bound to a BigInt parameter without converting it in this
            // method.
            parms.addParameter("@BatchID", SqlDbType.BigInt, 0, batchId);
            // Both updates go through one Execute call, and its ReturnCode is returned to the
            // caller.
            return DataSource.Execute(strSql, parms);
        }

        /// <summary>
        ///设置可以导入标志  热力公司内使用
        /// </summary>
        /// <param name="batchName"></param>
        /// <param name="batchId"></param>
        /// <returns></returns>
        public ReturnCode SetImportBatch(string batchName, string batchId,string dBAccessID)
        {
            string strSql = @"UPDATE System_DataImportCheck SET IsImport = 1,LastImportDate = GETDATE() WHERE BatchID = @BatchID;
                           UPDATE System_DataImportBatch SET IsCanceled = 0 WHERE ID = @BatchID AND IsCanceled = 1";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            parms.addParameter("@BatchID", SqlDbType.BigInt, 0, batchId);
            // An access ID above 1 sends both UPDATE statements to the dedicated connection;
            // otherwise they run on the default one.
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                return DataSource.Execute(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, parms);
            }
            else
            {
                return DataSource.Execute(strSql, parms);
            }
        }

        /// <summary>
        /// 获取批次ID
        /// </summary>
        /// <param name="batchName"></param>
        /// <returns></returns>
        public long GetBatchId(string batchName)
        {
            long batchId = 0;
            // Looks up a batch only by name, and only if it is not cancelled; cancelled batches
            // with the same name are ignored.
            string strSql = "SELECT ID FROM dbo.System_DataImportBatch WHERE BatchName = @BatchName AND IsCanceled = 0";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            DataTable dt = new DataTable();
            DataSource.Query(strSql, parms, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // If more than one non-cancelled batch has this name, the first row returned by
                // the server supplies the ID.
                batchId = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0]["ID"]);
            }
            // Returns 0 when no non-cancelled batch has this name, so callers can treat 0 as "not
            // found".
            return batchId;
        }


        /// <summary>
        /// 获取批次ID  热力公司内使用
        /// </summary>
        /// <param name="batchName"></param>
        /// <returns></returns>
        public long GetBatchId(string batchName, string dBAccessID)
        {
            long batchId = 0;
            string strSql = "SELECT ID FROM dbo.System_DataImportBatch WHERE BatchName = @BatchName AND IsCanceled = 0";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            DataTable dt = new DataTable();
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, parms, dt);
            }
            else
            {
                DataSource.Query(strSql, parms, dt);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                batchId = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0]["ID"]);
            }
            return batchId;
        }
        /// <summary>
        /// 是否存在导入批次
        /// </summary>
        /// <returns></returns>
        public bool IsExistsBatch(string batchName)
        {
            bool isTrue = false;
            // The condition b.IsImport = 1 in the WHERE clause removes any batch without a
            // matching check row, even though the join is a LEFT JOIN. Only batches that are named
            // this way, not cancelled and marked imported count.
            string strSql = @"SELECT 1 
                            FROM System_DataImportBatch a
                            LEFT JOIN System_DataImportCheck b ON a.ID = b.BatchID
                            WHERE a.IsCanceled = 0 AND b.IsImport = 1 AND a.BatchName = @BatchName";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            DataTable dt = new DataTable();
            DataSource.Query(strSql, parms, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Only the presence of a row matters; the selected constant is never read.
                isTrue = true;
            }
            return isTrue;
        }

        /// <summary>
        /// 是否存在导入批次 热力公司内使用
        /// </summary>
        /// <returns></returns>
        public bool IsExistsBatch(string batchName, string dBAccessID)
        {
            bool isTrue = false;
            string strSql = @"SELECT 1 
                            FROM System_DataImportBatch a
                            LEFT JOIN System_DataImportCheck b ON a.ID = b.BatchID
                            WHERE a.IsCanceled = 0 AND b.IsImport = 1 AND a.BatchName = @BatchName";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            DataTable dt = new DataTable();
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, parms, dt);
            }
            else
            {
                DataSource.Query(strSql, parms, dt);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = true;
            }
            return isTrue;
        }

        /// <summary>
        /// 是否存在批次
        /// </summary>
        /// <param name="batchId"></param>
        /// <returns></returns>
        public bool IsExistsBatch(long batchId)
        {
            bool isTrue = false;
            // Checks by ID and skips cancelled batches, with no condition on the check table,
            // unlike the name-based overload.
            string strSql = "SELECT 1 FROM dbo.System_DataImportBatch WHERE ID = @BatchId AND IsCanceled = 0";
            ParameterList parms = new ParameterList();
            // BigInt parameter with size 8, which is the byte width of a 64-bit integer.
            parms.addParameter("@BatchId", SqlDbType.BigInt, 8, batchId);
            DataTable dt = new DataTable();
            DataSource.Query(strSql, parms, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = true;
            }
            return isTrue;
        }

        /// <summary>
        /// 是否存在批次 热力公司内使用
        /// </summary>
        /// <param name="batchId"></param>
        /// <returns></returns>
        public bool IsExistsBatch(long batchId, string dBAccessID)
        {
            bool isTrue = false;
            string strSql = "SELECT 1 FROM dbo.System_DataImportBatch WHERE ID = @BatchId AND IsCanceled = 0";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchId", SqlDbType.BigInt, 8, batchId);
            DataTable dt = new DataTable();
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, parms, dt);
            }
            else
            {
                DataSource.Query(strSql, parms, dt);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = true;
            }
            return isTrue;
        }

        /// <summary>
        /// 是否存在批次数据
        /// </summary>
        /// <param name="batchId"></param>
        /// <returns></returns>
        public bool IsExistsBatchData(long batchId)
        {
            bool isTrue = false;
            // Looks in the customer charge detail table, not in the batch tables, for any row
            // stamped with this import batch ID. True means the batch already produced charge
            // data.
            string strSql = "SELECT 1 FROM dbo.Wygl_Charge_CustomerChargeDetail WHERE ImportBatchID = @BatchId ";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchId", SqlDbType.BigInt, 8, batchId);
            DataTable dt = new DataTable();
            DataSource.Query(strSql, parms, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = true;
            }
            return isTrue;
        }

        /// <summary>
        ///  是否存在批次数据 热力公司内使用
        /// </summary>
        /// <param name="batchId"></param>
        /// <returns></returns>
        public bool IsExistsBatchData(long batchId,string dBAccessID)
        {
            bool isTrue = false;
            string strSql = "SELECT 1 FROM dbo.Wygl_Charge_CustomerChargeDetail WHERE ImportBatchID = @BatchId ";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchId", SqlDbType.BigInt, 8, batchId);
            DataTable dt = new DataTable();
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, parms, dt);
            }
            else
            {
                DataSource.Query(strSql, parms, dt);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = true;
            }
            return isTrue;
        }

        /// <summary>
        /// 是否已经导入相同批次
        /// </summary>
        /// <returns></returns>
        public int IsSameBatch(string batchName, string excelName)
        {
            int returnFlag = 0;
            // Uses IN, so every non-cancelled batch with this name is checked. A check row with
            // the same Excel name under any of them counts as a match.
            string strSql = @"SELECT 1 FROM System_DataImportCheck WHERE BatchID IN(
	                            SELECT ID FROM System_DataImportBatch WHERE BatchName = @BatchName AND IsCanceled = 0
                            ) AND ExcelName = @ExcelName";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            // Both the batch name and the Excel name are trimmed before matching.
            parms.addParameter("@ExcelName", SqlDbType.VarChar, 500, excelName.Trim());
            DataTable dt = new DataTable();
            DataSource.Query(strSql, parms, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Returns an int flag instead of a bool: 1 when a matching check row exists,
                // otherwise 0.
                returnFlag = 1;
            }
            return returnFlag;
        }

        /// <summary>
        /// 是否已经导入相同批次  热力公司内使用
        /// </summary>
        /// <returns></returns>
        public int IsSameBatch(string batchName, string excelName,string dBAccessID)
        {
            int returnFlag = 0;
            string strSql = @"SELECT 1 FROM System_DataImportCheck WHERE BatchID IN(
	                            SELECT ID FROM System_DataImportBatch WHERE BatchName = @BatchName AND IsCanceled = 0
                            ) AND ExcelName = @ExcelName";
            ParameterList parms = new ParameterList();
            parms.addParameter("@BatchName", SqlDbType.VarChar, 500, batchName.Trim());
            parms.addParameter("@ExcelName", SqlDbType.VarChar, 500, excelName.Trim());
            DataTable dt = new DataTable();
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, parms, dt);
            }
            else
            {
                DataSource.Query(strSql, parms, dt);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                returnFlag = 1;
            }
            return returnFlag;
        }

        /// <summary>
        /// 清除批次数据
        /// </summary>
        /// <param name="batchIds"></param>
        /// <returns></returns>
        public ReturnCode ClearImportBatch(string batchIds)
        {
            ParameterList list = new ParameterList();
            // The batch ID list is passed to the procedure as one unparsed string.
            list.addParameter("@BatchIDS", SqlDbType.VarChar, 0, batchIds);
            // The import type is fixed at 3 for every clear request, whatever type the batches
            // were created with.
            list.addParameter("@ImportType", SqlDbType.Int, 0, 3);
            list.addParameter("@OperUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dt = new DataTable();
            // The procedure fills dt as well as returning a code; on failure, the first cell of dt
            // is used as the error text.
            ReturnCode code = DataSource.RunProc("System_DataImport_ClearBatch", list, dt);
            string message = string.Empty;
            // A negative code counts as failure. The summary is replaced by the procedure's first
            // returned cell, or by the fixed fallback message when no row came back.
            if (code.Code < 0)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    message = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
                }
                else
                {
                    message = "系统错误，请联系管理员！";
                }
                code.Summary = message;
            }
            else
            {
                // Any code of zero or above is reported with the fixed success summary, which
                // overwrites whatever summary the procedure set.
                code.Summary = "清除批次成功！";
            }

            return code;
        }

        /// <summary>
        /// 清除批次数据 热力公司内使用
        /// </summary>
        /// <param name="batchIds"></param>
        /// <returns></returns>
        public ReturnCode ClearImportBatch(string batchIds, string dBAccessID)
        {
            ParameterList list = new ParameterList();
            list.addParameter("@BatchIDS", SqlDbType.VarChar, 0, batchIds);
            list.addParameter("@ImportType", SqlDbType.Int, 0, 3);
            list.addParameter("@OperUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dt = new DataTable();
            // This placeholder is always replaced by one of the two RunProc calls below; it only
            // gives code a value before the branch.
            ReturnCode code = new ReturnCode();
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                code = DataSource.RunProc(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), "System_DataImport_ClearBatch", list, dt);
            }
            else
            {
                code = DataSource.RunProc("System_DataImport_ClearBatch", list, dt);
            }

            string message = string.Empty;
            if (code.Code < 0)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    message = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
                }
                else
                {
                    message = "系统错误，请联系管理员！";
                }
                code.Summary = message;
            }
            else
            {
                code.Summary = "清除批次成功！";
            }

            return code;
        }

        /// <summary>
        /// 物业项目获取相应的导入数据
        /// </summary>
        /// <param name="precinctIds"></param>
        /// <returns></returns>
        public DataTable GetBatchByPrecinctId(string precinctIds)
        {
            // The precinct IDs are put directly into the SQL text, so they first pass through
            // SafeIdList and only numbers and commas reach the IN list. The IsImport filter on the
            // joined check table keeps only imported, non-cancelled batches.
            string strSql = @"SELECT a.* FROM System_DataImportBatch a
                            LEFT JOIN System_DataImportCheck b ON a.ID = b.BatchID
                            WHERE a.IsCanceled = 0 AND PrecinctID in (" + SafeIdList(precinctIds) + ") AND b.IsImport = 1";
            // Empty parameter list: all values are already in the SQL text.
            ParameterList list = new ParameterList();
            DataTable dt = new DataTable();
            DataSource.Query(strSql, list, dt);
            return dt;
        }

        /// <summary>
        /// 物业项目获取相应的导入数据 热力公司内使用
        /// </summary>
        /// <param name="precinctIds"></param>
        /// <returns></returns>
        public DataTable GetBatchByPrecinctId(string precinctIds,string DBAccessID)
        {
            string strSql = @"SELECT a.* FROM System_DataImportBatch a
                            LEFT JOIN System_DataImportCheck b ON a.ID = b.BatchID
                            WHERE a.IsCanceled = 0 AND PrecinctID in (" + SafeIdList(precinctIds) + ") AND b.IsImport = 1";
            ParameterList list = new ParameterList();
            DataTable dt = new DataTable();
            if (BelleRia.Base.PublicFuction.CNullToInt(DBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(DBAccessID)), strSql, list, dt);
            }
            else
            {
                DataSource.Query(strSql, list, dt);
            }
            return dt;
        }

        /// <summary>
        /// 只保留逗号分隔的数字ID，为空时返回0
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        private static string SafeIdList(string ids)
        {
            // Splits on commas, trims each piece, and keeps it only if it parses as a long. For
            // example, " 12, abc,007" becomes "12,7": "abc" is dropped, and "007" is rewritten as
            // 7 by the round trip through long.
            List<string> safeIds = new List<string>();
            foreach (string id in (ids ?? string.Empty).Split(','))
            {
                long value;
                // Pieces that are empty, non-numeric or outside the long range fail TryParse and
                // are skipped without error.
                if (long.TryParse(id.Trim(), out value)) safeIds.Add(value.ToString());
            }
            // If nothing survives, returns "0" so the SQL still reads IN (0) and stays valid
            // instead of IN ().
            return safeIds.Count > 0 ? string.Join(",", safeIds) : "0";
        }

        /// <summary>
        /// 查询批次数据
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable QueryBatch(string Condition)
        {
            // The condition string is a set of name=value pairs separated by '§', with URL-encoded
            // values; see StringToHashTable. A key that is missing reads back as null from the
            // Hashtable.
            Hashtable condition = this.StringToHashTable(Condition, '§', '=', true);


            ParameterList list = new ParameterList();
            // Batch and Excel names go through CNullToStr before Trim, so a missing key does not
            // throw here. The other fields are bound exactly as they were decoded.
            list.addParameter("@BatchName", SqlDbType.VarChar, 500,BelleRia.Base.PublicFuction.CNullToStr(condition["BatchName"]).Trim());
            list.addParameter("@ExcelName", SqlDbType.VarChar, 500, BelleRia.Base.PublicFuction.CNullToStr(condition["ExcelName"]).Trim());
            list.addParameter("@PreinctIds", SqlDbType.VarChar, 500, condition["PreinctIds"]);
            list.addParameter("@IsCheck", SqlDbType.VarChar, 20, condition["IsCheck"]);
            list.addParameter("@IsSuccess", SqlDbType.VarChar, 20, condition["IsSuccess"]);
            list.addParameter("@IsImport", SqlDbType.VarChar, 20, condition["IsImport"]);
            // DataFlag is stored as a string in the Hashtable and is bound to an Int parameter
            // without conversion in this method.
            list.addParameter("@DataFlag", SqlDbType.Int, 0, condition["DataFlag"]);
            list.addParameter("@BeginOperDate", SqlDbType.VarChar, 10, condition["BeginOperDate"]);
            list.addParameter("@EndOperDate", SqlDbType.VarChar, 10, condition["EndOperDate"]);
            list.addParameter("@BeginImportDate", SqlDbType.VarChar, 10, condition["BeginImportDate"]);
            list.addParameter("@EndImportDate", SqlDbType.VarChar, 10, condition["EndImportDate"]);
            list.addParameter("@OperUserID",SqlDbType.BigInt,0,SystemUsers.UserID);
            DataTable dt = new DataTable();
            // The access ID is read from the condition string itself, as the DBAccessID key,
            // rather than from a separate argument.
            if (BelleRia.Base.PublicFuction.CNullToInt(condition["DBAccessID"]) > 1)
            {
                DataSource.RunProc(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(condition["DBAccessID"])), "System_DataImport_QueryBatch", list, dt);
            }
            else
            {
                // The procedure's ReturnCode is discarded; callers only get the filled table,
                // which is empty if the procedure returned nothing.
                DataSource.RunProc("System_DataImport_QueryBatch", list, dt);
            }
            return dt;
        }

        #region
        /// <summary>
        /// Parses a string like "BatchName=a%20b§IsCheck=1" with '§' and '=' into {BatchName: "a
        /// b", IsCheck: "1"}. Each group is split on the pair separator. Only the first two parts
        /// are used, so "k=x=y" stores "x". A null input string throws on Split.
        /// </summary>
        public Hashtable StringToHashTable(string condition_string, char groupSeparator, char pairSeparator, bool need_decode)
        {
            //以groupSeparator为分隔符把查询条件分割存储在字符串数组条件中
            char[] c1 = new char[] { groupSeparator };
            char[] c2 = new char[] { pairSeparator };
            Hashtable condition = new Hashtable();
            String[] condition_group = condition_string.Split(c1);

            for (int i = 0; i < condition_group.Length; i++)
            {
                String[] pair = condition_group[i].Split(c2);
                // Groups without a separator, such as empty pieces from a trailing '§', are
                // skipped.
                if (pair.Length < 2) continue;
                String name = pair[0];
                String value = pair[1];
                // UrlDecode turns "%20" and "+" into spaces. Only values are decoded, never names.
                if (need_decode) value = HttpUtility.UrlDecode(value);
                // Pairs with an empty name, such as "=5", are skipped, even though their value has
                // already been decoded.
                if (name.Length == 0) continue;
                // Hashtable.Add throws on a repeated key, so a name that appears twice in the
                // string makes the whole parse fail.
                condition.Add(name, value);
            }
            return condition;
        }

        #endregion



        /// <summary>
        /// 是否存在重复人事数据
        /// </summary>
        /// <returns></returns>
        public bool IsRepeatUsers()
        {
            bool isTrue = false;
            // Joins the staging table to System_Users on the trimmed name column equal to UserName
            // and the trimmed ID-number column equal to PostTitle. ISNULL turns a null column into
            // an empty string before the comparison. Any joined row means true.
            string strSql = @"SELECT A.* FROM 人事数据样表 A
                            INNER JOIN dbo.System_Users B ON ISNULL(LTRIM(RTRIM(A.姓名)),'') = B.UserName 
                            AND ISNULL(LTRIM(RTRIM(A.身份证号码)),'') = B.PostTitle ";
            DataTable dt = new DataTable();
            // The query has no parameters, so null is passed in place of a parameter list.
            DataSource.Query(strSql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = true;
            }
            return isTrue;
        }

        /// <summary>
        /// 是否存在重复人事数据  热力公司内使用
        /// </summary>
        /// <param name="dBAccessID"></param>
        /// <returns></returns>
        public bool IsRepeatUsers(string dBAccessID)
        {
            bool isTrue = false;
            string strSql = @"SELECT A.* FROM 人事数据样表 A
                            INNER JOIN dbo.System_Users B ON ISNULL(LTRIM(RTRIM(A.姓名)),'') = B.UserName 
                            AND ISNULL(LTRIM(RTRIM(A.身份证号码)),'') = B.PostTitle ";
            DataTable dt = new DataTable();
            if (BelleRia.Base.PublicFuction.CNullToInt(dBAccessID) > 1)
            {
                DataSource.Query(this.DBConnection(BelleRia.Base.PublicFuction.CNullToInt(dBAccessID)), strSql, null, dt);
            }
            else
            {
                DataSource.Query(strSql, null, dt);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                isTrue = true;
            }
            return isTrue;
        }
        /// <summary>
        /// 得到连接数据库的连接
        /// </summary>
        /// <param name="dBAccessID"></param>
        /// <returns></returns>
        public SqlConnection DBConnection(int dBAccessID)
        {
            // Looks up the server connection string stored for this access ID and decrypts it with
            // PublicFuction.Decrypt.
            DBAccessPageUrl dbPageUrl = new DBAccessPageUrl();
            string serverText = dbPageUrl.GetServerConnStringByDBID(dBAccessID);
            // Returns a new SqlConnection that has not been opened. The caller gets the connection
            // object and passes it on to DataSource.
            SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(serverText));
            return conn;
        }
    }
}
