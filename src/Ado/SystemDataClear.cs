/*
 * Reads and edits records that came from data imports: payment bill details, pre-payment details,
 * and the house and deposit lists used to pick them. Each public method takes an optional
 * SqlConnection; when it is null the DataSource overload without a connection is used, otherwise
 * the statement runs on the caller's connection. Filters and edited values arrive as one string of
 * '§'-separated 'key∝value' pairs that ConditionToDict turns into a dictionary. Paged readers
 * return the page as a table and set total from a second result set. Modify and delete calls
 * return the procedure's ReturnCode, with Summary taken from the returned table when Code is
 * negative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>
    /// 系统数据清理模块
    /// </summary>
    public class SystemDataClear
    {
        /// <summary>
        /// 检索导入数据
        /// </summary>
        /// <param name="chargeType">费项类型：1付款，2预存</param>
        /// <param name="condition">查询条件</param>
        /// <param name="pageSize">每页行数：0解除分页限制</param>
        /// <param name="curPage">当前页号</param>
        /// <param name="total">总行数</param>
        /// <param name="conn">数据库连接</param>
        public DataTable GetImportData(int chargeType, string condition, int pageSize, int curPage, out int total, SqlConnection conn)
        {
            // total stays 0 unless the procedure returns both the page and the count table.
            total = 0;
            // ConditionToDict returns null for an empty condition, and each key below is read by
            // indexer, so the condition must contain DataFlag, BatchName, HouseID, HouseName and
            // OperUserID.
            Dictionary<string, string> dicCondition = this.ConditionToDict(condition);
            int dataFlag = PublicFuction.CNullToInt(dicCondition["DataFlag"]);

            ParameterList paras = new ParameterList();
            paras.addParameter("@ChargeType", SqlDbType.Int, 4, chargeType);
            paras.addParameter("@BatchName", SqlDbType.VarChar, 500, PublicFuction.CNullToStr(dicCondition["BatchName"]).Trim());
            paras.addParameter("@DataFlag", SqlDbType.Int, 4, dataFlag);
            paras.addParameter("@HouseID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(dicCondition["HouseID"]));
            paras.addParameter("@HouseName", SqlDbType.VarChar, 400, PublicFuction.CNullToStr(dicCondition["HouseName"]));
            paras.addParameter("@OperUserID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(dicCondition["OperUserID"]));
            // The current user's id is sent so the procedure can act on it; it comes from
            // SystemUsers, not from the caller.
            paras.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            // pageSize and curPage are passed through unchanged; the procedure alone decides how a
            // page is cut.
            paras.addParameter("@PageSize", SqlDbType.Int, 4, pageSize);
            paras.addParameter("@CurPage", SqlDbType.Int, 4, curPage);

            DataSet result = new DataSet();
            DataTable dt = new DataTable();

            ReturnCode returnCode;
            if (conn == null)
            {
                returnCode = DataSource.RunProc("System_DataClear_GetImportData", paras, result);
            }
            else
            {
                returnCode = DataSource.RunProc(conn, "System_DataClear_GetImportData", paras, result);
            }
            // The procedure is expected to return exactly two result sets, the page first and then
            // a single-row count. Any other shape leaves dt empty and total 0, and returnCode is
            // not consulted.
            if (result != null && result.Tables.Count == 2)
            {
                dt = result.Tables[0];
                total = PublicFuction.CNullToInt(result.Tables[1].Rows[0][0]);
            }
            return dt;
        }

        /// <summary>
        /// 获取费用记录信息
        /// </summary>
        /// <param name="chargeDetailId">费用记录ID</param>
        /// <param name="conn">数据库连接</param>
        public DataTable GetChargeInfo(long chargeDetailId, SqlConnection conn)
        {
            // The INNER JOIN keeps only details linked to an import batch, and a.IsCanceled = 0
            // drops those whose batch was canceled, so an unknown id or a canceled batch gives an
            // empty table. The LEFT JOINs keep the row when a house, customer, item or standard is
            // missing, with null names. CONVERT style 120 truncated to 10 characters yields
            // yyyy-mm-dd dates.
            string sqlText = @"SELECT a.ID,b.ID as ChargeDetailID,a.BatchName,b.HouseID,h1.HouseName,b.CustomerID,c1.CustomerName,
                            b.ChargeItemID,c.ChargeItemName,b.ChargeID,d.ChargeName,
                            b.ChargeSum,b.Discount,b.PaidChargeSum,
                            CONVERT(VARCHAR(10),b.CalcStartDate,120) AS CalcStartDate,
                            CONVERT(VARCHAR(10),b.CalcEndDate,120) AS CalcEndDate,
                            CONVERT(VARCHAR(10),b.PaidDate,120) AS PaidDate
                            FROM System_DataImportBatch a
                            INNER JOIN Wygl_Charge_CustomerChargeDetail b ON a.ID = b.ImportBatchID
                            LEFT JOIN dbo.CRM_HouseInfo h1 ON h1.ID = b.HouseID
                            LEFT JOIN dbo.Wygl_Tenement_CustomerInfo c1 ON c1.ID = b.CustomerID
                            LEFT JOIN dbo.Wygl_Charge_ChargeItem c ON c.ID = b.ChargeItemID
                            LEFT JOIN dbo.Wygl_Charge_ChargeStandard d ON d.ID = b.ChargeID
                            WHERE a.IsCanceled = 0
                            AND b.ID = @ChargeDetailId";
            ParameterList paras = new ParameterList();
            paras.addParameter("@ChargeDetailId", SqlDbType.BigInt, 8, chargeDetailId);
            DataTable chargeTable = new DataTable();
            if (conn == null)
            {
                DataSource.Query(sqlText, paras, chargeTable);
            }
            else
            {
                DataSource.Query(conn, sqlText, paras, chargeTable);
            }
            return chargeTable;
        }

        /// <summary>
        /// 获取预存记录信息
        /// </summary>
        /// <param name="preChargeDetailId">预存记录ID</param>
        /// <param name="conn">数据库连接</param>
        public DataTable GetPreChargeInfo(long preChargeDetailId, SqlConnection conn)
        {
            // It has the same batch and cancel rules as GetChargeInfo, but reads
            // Wygl_Charge_PrePaymentDetail. The subject is matched on SubjectCode rather than an
            // id, and OperatorDate is cut to yyyy-mm-dd.
            string sqlText = @"SELECT a.ID,b.ID as PreChargeDetailID,a.BatchName,b.HouseID,h1.HouseName,b.CustomerID,c1.CustomerName,
                            b.ChargeItemID,c.ChargeItemName,b.BeforeBalance, b.OccurBalance,b.AfterBalance,b.BillNum,
                            CONVERT(VARCHAR(10),b.OperatorDate,120) AS OperatorDate,
                            d.SubjectName
                            FROM System_DataImportBatch a
                            INNER JOIN Wygl_Charge_PrePaymentDetail b ON a.ID = b.ImportBatchID
                            LEFT JOIN dbo.CRM_HouseInfo h1 ON h1.ID = b.HouseID
                            LEFT JOIN dbo.Wygl_Tenement_CustomerInfo c1 ON c1.ID = b.CustomerID
                            LEFT JOIN dbo.Wygl_Charge_ChargeItem c ON c.ID = b.ChargeItemID
                            LEFT JOIN Wygl_Charge_SysSubject d ON d.SubjectCode = b.SubjectCode
                            WHERE a.IsCanceled = 0
                            AND b.ID = @PreChargeDetailId";
            ParameterList paras = new ParameterList();
            paras.addParameter("@PreChargeDetailId", SqlDbType.BigInt, 8, preChargeDetailId);
            DataTable chargeTable = new DataTable();
            if (conn == null)
            {
                DataSource.Query(sqlText, paras, chargeTable);
            }
            else
            {
                DataSource.Query(conn, sqlText, paras, chargeTable);
            }
            return chargeTable;
        }

        /// <summary>
        /// 修改账单信息
        /// </summary>
        /// <param name="chargeDetailId">账单ID</param>
        /// <param name="items">账单信息</param>
        /// <param name="conn">数据库连接</param>
        public ReturnCode ModifyChargeInfo(long chargeDetailId, string items, SqlConnection conn)
        {
            // items must hold ChargeSum, Discount and PaidChargeSum; each is converted with
            // CNullToDec before being sent as a decimal parameter.
            Dictionary<string, string> dicCondition = this.ConditionToDict(items);
            ParameterList paras = new ParameterList();
            paras.addParameter("@ChargeDetailId", SqlDbType.BigInt, 8, chargeDetailId);
            paras.addParameter("@ChargeSum", SqlDbType.Decimal, 20, PublicFuction.CNullToDec(dicCondition["ChargeSum"]));
            paras.addParameter("@Discount", SqlDbType.Decimal, 20, PublicFuction.CNullToDec(dicCondition["Discount"]));
            paras.addParameter("@PaidChargeSum", SqlDbType.Decimal, 20, PublicFuction.CNullToDec(dicCondition["PaidChargeSum"]));
            paras.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            DataTable result = new DataTable();
            
            // This instance is only a default; either branch below replaces it with the ReturnCode
            // from RunProc.
            ReturnCode returnCode = new ReturnCode();
            if (conn == null)
            {
                returnCode = DataSource.RunProc("System_DataClear_ModifyCharge", paras, result);
            }
            else
            {
                returnCode = DataSource.RunProc(conn, "System_DataClear_ModifyCharge", paras, result);
            }
            // On failure the procedure's message is expected in the first cell of its first row.
            // For example, Code -1 with a row whose first column holds a text turns that text into
            // Summary. A failure with no rows keeps whatever Summary RunProc set.
            if (returnCode.Code < 0)
            {
                if (result != null && result.Rows.Count > 0)
                {
                    returnCode.Summary = PublicFuction.CNullToStr(result.Rows[0][0]);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// 修改预存信息
        /// </summary>
        /// <param name="preChargeDetailId">预存ID</param>
        /// <param name="items">预存信息</param>
        /// <param name="conn">数据库连接</param>
        public ReturnCode ModifyPreChargeInfo(long preChargeDetailId, string items, SqlConnection conn)
        {
            // items must hold OccurBalance and OperatorDate. Only the amount and the date are
            // sent; the before and after balances are left to the procedure.
            Dictionary<string, string> dicCondition = this.ConditionToDict(items);
            ParameterList paras = new ParameterList();
            paras.addParameter("@PreChargeDetailId", SqlDbType.BigInt, 8, preChargeDetailId);
            paras.addParameter("@OccurBalance", SqlDbType.Decimal, 20, PublicFuction.CNullToDec(dicCondition["OccurBalance"]));
            // The date is passed as text of at most 10 characters, so it should already be in the
            // yyyy-mm-dd form that GetPreChargeInfo returns.
            paras.addParameter("@OperatorDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(dicCondition["OperatorDate"]));
            paras.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            DataTable result = new DataTable();
            
            ReturnCode returnCode = new ReturnCode();
            if (conn == null)
            {
                returnCode = DataSource.RunProc("System_DataClear_ModifyPreCharge", paras, result);
            }
            else
            {
                returnCode = DataSource.RunProc(conn, "System_DataClear_ModifyPreCharge", paras, result);
            }
            if (returnCode.Code < 0)
            {
                if (result != null && result.Rows.Count > 0)
                {
                    returnCode.Summary = PublicFuction.CNullToStr(result.Rows[0][0]);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// 删除账单
        /// </summary>
        /// <param name="chargeDetailId">账单ID</param>
        /// <param name="conn">数据操作连接</param>
        public ReturnCode DeleteCharge(long chargeDetailId, SqlConnection conn)
        {
            // A single id is turned into its decimal text, e.g. 123 becomes "123", so one bill and
            // a comma-separated list go through the same procedure.
            return DeleteCharge(chargeDetailId.ToString(), conn);
        }

        /// <summary>
        /// 删除账单
        /// </summary>
        /// <param name="chargeDetailIds">账单ID，多个账单用“,”分隔</param>
        /// <param name="conn">数据操作连接</param>
        public ReturnCode DeleteCharge(string chargeDetailIds, SqlConnection conn)
        {
            ParameterList paras = new ParameterList();
            // All ids travel as one comma-separated string, and splitting it is left to
            // System_DataClear_DeleteCharge.
            paras.addParameter("@ChargeDetailIds", SqlDbType.VarChar, 0, chargeDetailIds);
            paras.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            DataTable result = new DataTable();
            ReturnCode returnCode = new ReturnCode();
            if (conn == null)
            {
                returnCode = DataSource.RunProc("System_DataClear_DeleteCharge", paras, result);
            }
            else
            {
                returnCode = DataSource.RunProc(conn, "System_DataClear_DeleteCharge", paras, result);
            }
            // The error handling is the same as in ModifyChargeInfo: a negative Code takes Summary
            // from the first cell of the returned table, if any.
            if (returnCode.Code < 0)
            {
                if (result != null && result.Rows.Count > 0)
                {
                    returnCode.Summary = PublicFuction.CNullToStr(result.Rows[0][0]);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// 删除预存记录
        /// </summary>
        /// <param name="preChargeDetailIds">预存记录ID</param>
        /// <param name="conn">数据操作连接</param>
        public ReturnCode DeletePreCharge(string preChargeDetailIds, SqlConnection conn)
        {
            ParameterList paras = new ParameterList();
            // preChargeDetailIds is passed as one string, in the same way as DeleteCharge, to
            // System_DataClear_DeletePreCharge together with the current user id.
            paras.addParameter("@PreChargeDetailIds", SqlDbType.VarChar, 0, preChargeDetailIds);
            paras.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            DataTable result = new DataTable();
            ReturnCode returnCode = new ReturnCode();
            if (conn == null)
            {
                returnCode = DataSource.RunProc("System_DataClear_DeletePreCharge", paras, result);
            }
            else
            {
                returnCode = DataSource.RunProc(conn, "System_DataClear_DeletePreCharge", paras, result);
            }
            if (returnCode.Code < 0)
            {
                if (result != null && result.Rows.Count > 0)
                {
                    returnCode.Summary = PublicFuction.CNullToStr(result.Rows[0][0]);
                }
            }
            return returnCode;
        }

        #region Protected Method
        /// <summary>
        /// Parses "key∝value§key∝value" into a dictionary. For null or empty input it returns null
        /// instead of an empty dictionary, so callers that index the result need a non-empty
        /// string.
        /// </summary>
        protected Dictionary<string, string> ConditionToDict(string condition)
        {
            Dictionary<string, string> dicCondition = null;
            if (!string.IsNullOrEmpty(condition))
            {
                dicCondition = new Dictionary<string, string>();
                // Empty segments, as from a trailing '§' in "A∝1§B∝2§", are skipped by the check
                // below.
                string[] items = condition.Split('§');
                string[] item;
                for (int i = 0; i < items.Length; i++)
                {
                    if (!string.IsNullOrEmpty(items[i]))
                    {
                        // Every non-empty segment must contain '∝', or item[1] is out of range.
                        // Text after a second '∝' is dropped, and a repeated key keeps its last
                        // value.
                        item = items[i].Split('∝');
                        dicCondition[item[0]] = item[1];
                    }
                }
            }
            return dicCondition;
        }
        #endregion



        /// <summary>
        /// 检索房屋信息
        /// </summary>
        /// <param name="pageSize">每页行数：0解除分页限制</param>
        /// <param name="curPage">当前页号</param>
        /// <param name="total">总行数</param>
        /// <param name="conn">数据库连接</param>
        public DataTable GetHouseInfo(string condition, int pageSize, int curPage,out int total, SqlConnection conn)
        {
            total = 0;
            // HouseID and HouseName must both be present; a HouseID of 0 means no house was
            // chosen, and then the name filter is used instead.
            Dictionary<string, string> dicCondition = this.ConditionToDict(condition);
            long houseID = PublicFuction.CNullToInt64(dicCondition["HouseID"]);
            string houseName = PublicFuction.CNullToStr(dicCondition["HouseName"]);

            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            strSql.AppendLine("");
            // Row numbers follow OrderStr and then id, so houses with equal OrderStr still get a
            // stable, unique rowindex for paging.
            strSql.AppendLine(" select ROW_NUMBER() over(order by a.OrderStr,a.id) as rowindex,a.ID,a.HouseName,c.ID CustomerID,c.CustomerName,e.ID RentCustomerID,e.CustomerName RentCustomerName,a.OrderStr ");
            strSql.AppendLine(" into #tempHouse ");
            strSql.AppendLine(" from CRM_HouseInfo a ");
            strSql.AppendLine(" left join Wygl_Tenement_Sales b on a.ID=b.HouseID and b.TenementStatus=1 ");
            strSql.AppendLine(" left join Wygl_Tenement_CustomerInfo c on b.CustomerID = c.ID ");
            strSql.AppendLine(" left join Wygl_Tenement_RentMaster d on a.ID=d.HouseID and d.IsCeased=1 ");
            strSql.AppendLine(" left join Wygl_Tenement_CustomerInfo e on d.RentCustomerID = e.ID ");
            // A house joins the current operator's rows when the operator's house path contains
            // this house, or when this house's path plus its own id contains the operator's house.
            // This gives houses above or below an assigned house, and only houses some operator
            // row reaches survive the WHERE below.
            strSql.AppendLine(" left join crm_operatorhouse x on x.AncestorID like '%|'+convert(varchar(20),a.ID)+'|%'\tor a.AncestorID + convert(varchar(20),a.ID) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' ");
            // The user id is written into the text; the @UserID parameter added later is not
            // referenced by this SQL.
            strSql.AppendLine(" where x.operatorcode = " + SystemUsers.UserID);
            strSql.AppendLine(" and a.ResKind not in(1,2,3,4,10,11) ");




            if (houseID != 0)
            {
                // This keeps the chosen house and everything under it. With AncestorID "|1|5|" and
                // ID 9, the path becomes "|1|5|9|", which matches houseID 5 and houseID 9.
                strSql.AppendLine(" and a.AncestorID + convert(varchar(10),a.ID) + '|' like '%|' + CONVERT(VARCHAR(10),"+houseID+") + '|%' ");
            }
            else
            {
                if (houseName != "")
                {
                    // Single quotes are doubled so the name stays inside the string literal; the
                    // name is matched anywhere in HouseName.
                    strSql.AppendLine(" and a.HouseName like '%"+houseName.Replace("'", "''")+"%'");
                }
            }

            // SQL Server does not let this ORDER BY decide the ROW_NUMBER values stored in
            // #tempHouse, so rowindex itself follows OrderStr and the page is read in its order.
            strSql.AppendLine(" order by a.OrderStr ");

            // Pages are zero-based: with pageSize 20 and curPage 2 this keeps rows 41 to 60. A
            // pageSize of 0 keeps every row.
            strSql.AppendLine(" select * from #tempHouse where rowindex between " + (pageSize * curPage + 1) + " and " + (pageSize == 0 ? int.MaxValue : pageSize * (curPage + 1)) + " order by rowindex");

            // SELECT INTO returns no rows to the client, so the two SELECTs give Tables[0] as the
            // page and Tables[1] as the count. The count covers every matching row, not just the
            // page.
            strSql.AppendLine(" select COUNT(*) cnt from #tempHouse ");

            // The temporary table is dropped in the same batch, so repeated calls on one
            // connection do not collide on #tempHouse.
            strSql.AppendLine(" drop table #tempHouse ");

            DataSet result = new DataSet();

            DataTable dt = new DataTable();

            ParameterList paras = new ParameterList();
            paras.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID); 
            ReturnCode returnCode;
            if (conn == null)
            {
                returnCode = DataSource.Query(strSql.ToString(), result);
            }
            else
            {
                returnCode = DataSource.Query(conn, strSql.ToString(), paras, result);
            }
            // The total is read even when the current page is empty; a failed query leaves total 0.
            if (result != null && result.Tables.Count > 1)
            {
                total = PublicFuction.CNullToInt(result.Tables[1].Rows[0][0]); 
                dt=result.Tables[0] ;
            }
            return dt;
        }


        /// <summary>
        /// 检索导入的押金记录
        /// </summary>
        /// <param name="condition">查询条件</param>
        /// <param name="pageSize">每页行数</param>
        /// <param name="curPage">当前页号</param>
        /// <param name="total">总行数</param>
        /// <param name="conn">数据库连接</param>
        public DataTable GetDepositInfo(string condition,int pageSize, int curPage,out int total,SqlConnection conn)
        {
            total = 0;

            Dictionary<string, string> dicCondition = this.ConditionToDict(condition);
            long houseID = PublicFuction.CNullToInt64(dicCondition["HouseID"]);
            string houseName = PublicFuction.CNullToStr(dicCondition["HouseName"]);
            string datetime = PublicFuction.CNullToStr(dicCondition["OperateDate"]);

            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            strSql.AppendLine("");
            // The rows are deposit details, one per ChargeDepositDetail row, numbered by detail id
            // rather than by house order.
            strSql.AppendLine(" select ROW_NUMBER() over(order by f.id) as rowindex,f.ID,f.OccurBalance,f.RealDoDate,a.HouseName,e.ID CustomerID,e.CustomerName CustomerName,a.OrderStr");
            strSql.AppendLine(" into #tempHouse ");
            strSql.AppendLine(" from CRM_HouseInfo a ");
            strSql.AppendLine(" left join Wygl_Charge_ChargeDepositDetail f on f.HouseID=a.ID");
            strSql.AppendLine(" left join Wygl_Tenement_CustomerInfo e on f.CustomerID = e.ID ");
            strSql.AppendLine(" left join crm_operatorhouse x on x.AncestorID like '%|'+convert(varchar(20),a.ID)+'|%'"+
                "\tor a.AncestorID + convert(varchar(20),a.ID) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' ");
            strSql.AppendLine(" where x.operatorcode = " + SystemUsers.UserID);
            // Requiring IsImportData = 1 here discards the rows the LEFT JOIN added for houses
            // with no deposit detail, so only imported deposits remain. The ResKind list excludes
            // one value fewer than GetHouseInfo.
            strSql.AppendLine(" and a.ResKind not in(2,3,4,10,11) and isnull(f.IsImportData,0)=1");

            if (!string.IsNullOrEmpty(datetime))
            {
                // OperateDate must be in yyyy-mm-dd form, because RealDoDate is converted with
                // style 120 and compared as text.
                strSql.AppendLine(" and convert(varchar(10),f.RealDoDate,120)='"+datetime.Replace("'", "''")+"'");
            }
            if (houseID != 0)
            {
                strSql.AppendLine(" and a.AncestorID + convert(varchar(10),a.ID) + '|' like '%|' + CONVERT(VARCHAR(10)," + houseID + ") + '|%' ");
            }
            else
            {
                if (houseName != "")
                {
                    strSql.AppendLine(" and a.HouseName like '%" +houseName.Replace("'", "''")+ "%'");
                }
            }

            strSql.AppendLine(" order by a.OrderStr ");

            // Pages are zero-based, as in GetHouseInfo: pageSize 10 and curPage 0 give rowindex 1
            // to 10. Unlike GetHouseInfo, there is no special case for pageSize 0.
            strSql.AppendLine(" select * from #tempHouse where rowindex between " + (pageSize * curPage + 1) + " and " + pageSize * (curPage + 1));

            strSql.AppendLine(" select COUNT(*) cnt from #tempHouse ");

            strSql.AppendLine(" drop table #tempHouse ");

            DataSet result = new DataSet();

            DataTable dt = new DataTable();
            
            ParameterList paras = new ParameterList();
            paras.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            ReturnCode returnCode;
            if (conn == null)
            {
                returnCode = DataSource.Query(strSql.ToString(), result);
            }
            else
            {
                returnCode = DataSource.Query(conn, strSql.ToString(),paras, result);
            }
            // This has the same shape as GetHouseInfo: total is read even when the page is empty.
            if (result != null && result.Tables.Count > 1)
            {
                total = PublicFuction.CNullToInt(result.Tables[1].Rows[0][0]);
                dt = result.Tables[0];
            }
            return dt;
        }
    }
}
