/*
 * Stores and queries decision matrices in SQL Server. Each matrix has a row in System_MatrixInfo,
 * condition and result dimensions in System_MatrixConditionInfo and System_MatrixResultInfo, and
 * cell values in System_MatrixFinalInfo keyed by matrix, dimension, RowNum and ColumnNum. Editors
 * load a whole matrix as JSON through GetMatrix and save it through OpMatrix, which dispatches to
 * the name, dimension, data and delete methods; cell data moves to and from Excel through
 * GetMatrixTable and ImportFormExcel. GetFromMatrix answers lookups by finding rows whose cells
 * satisfy every condition and returning the cells of the requested result column. Dimensions are
 * always ordered conditions first, then results, each by OrderBy, and that order maps a dimension
 * to a table column on export and import.
 */
using Aspose.Cells;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace BelleRia.Matrix
{
    /// <summary>
    /// Has no fields, so every call is independent and carries no state between calls. Each
    /// database method opens its own connection, so a multi-step operation is a series of separate
    /// commits unless a method uses its own transaction.
    /// </summary>
    public class MatrixHandle
    {
        #region 从矩阵中查询数据
        /// <summary>
        /// Deserializes the request, in which M is the matrix name, C is a sequence of condition
        /// objects and R is the name of one result dimension. It runs one query per condition
        /// object and merges all results into one list. Returns an empty list, not null, when the
        /// matrix or its dimensions are not found, and also when R names no dimension, because
        /// every loop body is then skipped.
        /// </summary>
        public static List<MatrixFinalModule> GetFromMatrix(string MatrixSelectInfo)
        {
            List<MatrixFinalModule> mfL = new List<MatrixFinalModule>();
            List<DataTable> dtList = new List<DataTable>();
            MatrixModule m = new MatrixModule();
            MatrixSelectModule msM = JsonConvert.DeserializeObject<MatrixSelectModule>(MatrixSelectInfo);

            SqlDataAdapter sda = null;
            string sql = "";
            DataTable dt = new DataTable();

            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();

                #region 查询矩阵名称编号
                m.MName = msM.M;
                sql = "SELECT * FROM System_MatrixInfo WHERE MatrixName=@MatrixName";
                dt = new DataTable();
                sda = new SqlDataAdapter(sql, con);
                sda.SelectCommand.Parameters.AddWithValue("@MatrixName", m.MName ?? "");
                sda.Fill(dt);
                if (dt.Rows.Count == 0)
                {
                    return mfL;
                }

                // If several matrices share the name, the first row's MID is used.
                m.MID = dt.Rows[0]["MID"].ToString();
                #endregion

                #region 查询矩阵维度信息
                // Condition rows get Type 0 and result rows Type 1, so TitleInfo lists conditions
                // before results. Its Name column lets both condition names and the result name be
                // turned into DIDs below.
                sql = @"SELECT * FROM( -- ROW_NUMBER() OVER(ORDER BY A.[Type] ASC,A.OrderBy ASC) AS ColumnNum
		                    SELECT MID,CID AS DID,ConditionName AS [Name],OrderBy,0 AS [Type] FROM System_MatrixConditionInfo 
			                    WHERE MID=@MID
		                    UNION ALL
		                    SELECT MID,RID AS DID,ResultName AS [Name],OrderBy,1 AS [Type] FROM System_MatrixResultInfo 
			                    WHERE MID=@MID
	                    ) AS A
	                    ORDER BY A.[Type] ASC,A.OrderBy ASC";
                dt = new DataTable();
                sda = new SqlDataAdapter(sql, con);
                sda.SelectCommand.Parameters.AddWithValue("@MID", m.MID ?? "");
                sda.Fill(dt);
                // A matrix without dimensions cannot match anything, so the empty list is returned
                // early.
                if (dt.Rows.Count == 0)
                {
                    return mfL;
                }

                m.TitleInfo = dt;
                #endregion

                #region 查询矩阵所有行的条件查询 L
                // Each element of C is one independent lookup, for example a set of conditions
                // such as Dept:#12,Level:3. Rows matched by different elements are gathered into
                // separate tables and merged at the end.
                foreach (var cObj in msM.C)
                {
                    // DataTable.Select takes a filter expression, so single quotes in the result
                    // name are doubled to keep the literal intact; condition names are escaped the
                    // same way in GetSqlToFindRowNum.
                    if (m.TitleInfo.Select("Name='" + msM.R?.Replace("'", "''") + "'").Length > 0)
                    {
                        // A fresh adapter per condition object gives each lookup its own parameter
                        // collection, so the @DID0, @Value0 names created by GetSqlToFindRowNum
                        // never collide across iterations.
                        sda = new SqlDataAdapter("", con);
                        sda.SelectCommand.Parameters.AddWithValue("@MID", m.MID ?? "");
                        sda.SelectCommand.Parameters.AddWithValue("@ResultDID", m.TitleInfo.Select("Name='" + msM.R?.Replace("'", "''") + "'")[0]["DID"].ToString());
                        // The subquery from GetSqlToFindRowNum selects the matching rows and adds
                        // its parameters to this same command. The outer filter then keeps only
                        // the cell in the result dimension, giving one result cell per matching
                        // row.
                        sql = @"SELECT * FROM System_MatrixFinalInfo
                            WHERE MID=@MID
                            AND RowNum IN (" + GetSqlToFindRowNum(cObj, m.MID, m.TitleInfo, sda.SelectCommand.Parameters) + @") 
                            AND DID=@ResultDID"

                        ;

                        dt = new DataTable();
                        sda.SelectCommand.CommandText = sql;
                        sda.Fill(dt);

                        dtList.Add(dt.Copy());
                    }
                    
                }
                #endregion

                con.Close();
            }

            // SetDtInList appends each table's cells to the running list, so results from earlier
            // condition objects come first.
            foreach (var item in dtList)
            {
                mfL = SetDtInList(item, mfL);
            }
            return mfL;
        }
        #endregion

        #region 获取矩阵列表

        /// <summary>
        /// Returns a JSON array of MID and matrix name pairs in OrderBy order, with TitleInfo
        /// always null. A null or empty MatrixName lists every matrix; otherwise the name is a
        /// substring match through LIKE, e.g. 'pay' matches 'payroll'.
        /// </summary>
        public string GetMatrixList(string MatrixName)
        {
            List<MatrixModule> mL = new List<MatrixModule>();
            string sql = "";
            string whereStr = "";
            DataTable dt = new DataTable();
            SqlDataAdapter sda = null;

            if (!string.IsNullOrEmpty(MatrixName))
            {
                whereStr = "WHERE MatrixName LIKE '%' + @MatrixName + '%'";
            }

            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();
                sql = "SELECT * FROM System_MatrixInfo " + whereStr + " ORDER BY OrderBy ASC";

                dt = new DataTable();
                sda = new SqlDataAdapter(sql, con);
                // The parameter is added even when there is no WHERE clause; an unused parameter
                // does not stop the query from running.
                sda.SelectCommand.Parameters.AddWithValue("@MatrixName", MatrixName ?? "");
                sda.Fill(dt);
                con.Close();
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                mL.Add(new MatrixModule
                {
                    MID = dt.Rows[i]["MID"].ToString(),
                    MName = dt.Rows[i]["MatrixName"].ToString(),
                    TitleInfo = null
                });
            }

           return JsonConvert.SerializeObject(mL);
        }
        #endregion

        #region 获取具体矩阵及其数据
        /// <summary>
        /// 获取具体矩阵及其数据
        /// </summary>
        /// <param name="MID">矩阵ID，为空时返回空白数据</param>
        /// <returns></returns>
        public string GetMatrix(string MID)
        {
            //读取矩阵所有数据
            MatrixShowModule msM = new MatrixShowModule();

            #region 查询矩阵名称、 条件、结果
            string sql = "";
            DataTable dt = new DataTable();
            SqlDataAdapter sda = null;
            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();

                #region 查询矩阵名称 条件 结果
                // An empty MID prepares a blank matrix for creation, filling only OrderBy with the
                // next sort position. For example, a largest OrderBy of 7 gives 8, and an empty
                // table gives 1 through ISNULL.
                if (string.IsNullOrEmpty(MID))
                {
                    sql = "SELECT ISNULL(MAX(OrderBy),0)+1 AS MaxOrderBy FROM System_MatrixInfo";
                    dt = new DataTable();
                    sda = new SqlDataAdapter(sql, con);
                    sda.Fill(dt);

                    msM.MID = "";
                    msM.MatrixName = "";
                    msM.OrderBy = Convert.ToInt32(dt.Rows[0]["MaxOrderBy"].ToString());
                }
                else
                {
                    sql = @"SELECT * FROM System_MatrixInfo WHERE MID=@MID";
                    dt = new DataTable();
                    sda = new SqlDataAdapter(sql, con);
                    sda.SelectCommand.Parameters.AddWithValue("@MID", MID);
                    sda.Fill(dt);

                    // When the MID matches no single row, the fields keep the values
                    // MatrixShowModule starts with, and the dimension and data queries below run
                    // only if MID is then non-empty.
                    if (dt.Rows.Count == 1)
                    {
                        msM.MID = dt.Rows[0]["MID"].ToString();
                        msM.MatrixName = dt.Rows[0]["MatrixName"].ToString();
                        msM.OrderBy = Convert.ToInt32(dt.Rows[0]["OrderBy"].ToString());
                    }
                }
                

                if (!string.IsNullOrEmpty(msM.MID))
                {
                    sql = @"SELECT * FROM(
		                    SELECT MID,CID AS DID,ConditionName AS [Name],OrderBy,0 AS [Type] FROM System_MatrixConditionInfo 
			                    WHERE MID=@MID
		                    UNION ALL
		                    SELECT MID,RID AS DID,ResultName AS [Name],OrderBy,1 AS [Type] FROM System_MatrixResultInfo 
			                    WHERE MID=@MID
	                    ) AS A
	                    ORDER BY A.[Type] ASC,A.OrderBy ASC";
                    dt = new DataTable();
                    sda = new SqlDataAdapter(sql, con);
                    sda.SelectCommand.Parameters.AddWithValue("@MID", msM.MID);
                    sda.Fill(dt);

                    // Type decides the list: 0 rows become conditions with CID, and other rows
                    // become results with RID. Both keep the query's OrderBy order. msM.C, msM.R
                    // and msM.F must already be created by MatrixShowModule, since items are added
                    // without a null check.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        if (dt.Rows[i]["Type"].ToString() == "0")//条件
                        {
                            msM.C.Add(new MatrixConditionModule
                            {
                                CID = dt.Rows[i]["DID"].ToString(),
                                ConditionName = dt.Rows[i]["Name"].ToString(),
                                OrderBy = Convert.ToInt32(dt.Rows[i]["OrderBy"])
                            });
                        }
                        else//结果
                        {
                            msM.R.Add(new MatrixResultModule
                            {
                                RID = dt.Rows[i]["DID"].ToString(),
                                ResultName = dt.Rows[i]["Name"].ToString(),
                                OrderBy = Convert.ToInt32(dt.Rows[i]["OrderBy"])
                            });
                        }
                    }
                }
                #endregion

                #region 查询矩阵中的数据
                if (!string.IsNullOrEmpty(msM.MID))
                {
                    // Cells are ordered by row, then column, so the client receives the grid in
                    // reading order.
                    sql = @"SELECT * FROM System_MatrixFinalInfo
                            WHERE MID=@MID
                            ORDER BY RowNum ASC,ColumnNum ASC";
                    dt = new DataTable();
                    sda = new SqlDataAdapter(sql, con);
                    sda.SelectCommand.Parameters.AddWithValue("@MID", msM.MID);
                    sda.Fill(dt);

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        msM.F.Add(new MatrixFinalModule
                        {
                            DID = dt.Rows[i]["DID"].ToString(),
                            RowNum = Convert.ToInt32(dt.Rows[i]["RowNum"]),
                            ColumnNum = Convert.ToInt32(dt.Rows[i]["ColumnNum"]),
                            LatticeValue = dt.Rows[i]["LatticeValue"].ToString(),
                            KeyID = dt.Rows[i]["KeyID"].ToString(),
                            Code = dt.Rows[i]["Code"].ToString(),
                            Name = dt.Rows[i]["Name"].ToString()
                        });
                    }
                }
                #endregion

                con.Close();
            }
            #endregion
            return JsonConvert.SerializeObject(msM); 
        }
        #endregion

        #region 矩阵编辑
        /// <summary>
        /// Entry point for every edit: opType is cast to OpType and selects one operation on the
        /// deserialized matrix. Only Msg is returned, so the caller learns the outcome from the
        /// message text. An int with no matching case leaves Msg empty.
        /// </summary>
        public string OpMatrix(string JsonData, int opType)

        {
            MatrixShowModule msM = JsonConvert.DeserializeObject<MatrixShowModule>(JsonData);
            OpType optype = (OpType)opType;
            string MID = msM.MID;
            string Msg = "";
            bool result = true;
            switch (optype)
            {
                case OpType.AddNameAndDimension:
                    // The name is saved first because a new matrix gets its MID here through the
                    // ref parameter, and the dimensions need that MID.
                    result = ModifyMatrixName(msM.MatrixName, msM.OrderBy, ref MID, out Msg);
                    msM.MID = MID;
                    string MsgSuccess = Msg;
                    if (result)//名称维度数据以不同的表临时存储，全部保存成功后弹出保存成功
                    {
                        // Dimensions are saved only after the name succeeded; if they fail, their
                        // own message replaces the name message.
                        result = ModifyMatrixDimension(msM.MID, msM.C, msM.R, out Msg);
                    }
                    if (result)
                    {
                        // After both steps succeed, the reported text is the name step's, such as
                        // 新增成功 or 编辑成功.
                        Msg = MsgSuccess;
                    }
                    break;
                case OpType.MatrixName:
                    // MID may be newly generated here too, but only the message reaches the
                    // caller.
                    result = ModifyMatrixName(msM.MatrixName,msM.OrderBy, ref MID, out Msg);
                    break;
                case OpType.MatrixDimension:
                    result = ModifyMatrixDimension(msM.MID, msM.C, msM.R, out Msg);
                    break;
                case OpType.MatrixDimensionName:
                    // Renames keep the existing CIDs and RIDs, so cell data tied to them survives;
                    // MatrixDimension instead recreates the dimensions.
                    result = ModifyMatrixDimensionName(msM.C, msM.R, out Msg);
                    break;
                case OpType.MatrixData:
                    result = ModifyMatrixData(msM.MID, msM.F, out Msg);
                    break;
                case OpType.DelMatrix:
                    // Deletion runs from dependents to owner: cells, then dimensions, then the
                    // matrix row. Each step runs only after the previous one succeeded.
                    result = DelData(msM.MID, out Msg);
                    if (result)
                    {
                        result = DelDimension(msM.MID, out Msg);
                    }
                    if (result)
                    {
                        result = DelMatrix(msM.MID, out Msg);
                    }
                    break;
                case OpType.DelDimension:
                    // Cells go first so that no cell is left pointing at a dimension ID that no
                    // longer exists.
                    result = DelData(msM.MID, out Msg);
                    if (result)
                    {
                        result = DelDimension(msM.MID, out Msg);
                    }
                    break;
                case OpType.DelData:
                    result = DelData(msM.MID, out Msg);
                    break;
            }
            return Msg;
        }

        #region 修改矩阵名称
        /// <summary>
        /// Inserts or renames the matrix row and reports the outcome in Msg, prefixed 新增 for insert
        /// or 编辑 for update. An empty MID means insert: a new GUID without dashes is written back
        /// through MID before any database work, so the caller sees it even when the save fails.
        /// </summary>
        public bool ModifyMatrixName(string MName,int OrderBy, ref string MID, out string Msg)
        {
            Msg = "";
            bool result;
            string sql = "";
            string sqlCheck = "";
            if (string.IsNullOrEmpty(MName))
            {
                Msg = "请填写矩阵名称";
                return false;
            }

            if (string.IsNullOrEmpty(MID))
            {
                Msg += "新增";
                MID = System.Guid.NewGuid().ToString("N");
                sql = "INSERT INTO System_MatrixInfo (MID,MatrixName,OrderBy) VALUES (@MID,@MatrixName,@OrderBy)";
                // For an insert, any row with the name conflicts; for an update, the matrix's own
                // row is excluded, so keeping the same name is allowed.
                sqlCheck = "SELECT * FROM System_MatrixInfo WHERE MatrixName=@MatrixName";
            }
            else
            {
                Msg += "编辑";
                sql = "UPDATE System_MatrixInfo SET MatrixName=@MatrixName,OrderBy=@OrderBy WHERE MID=@MID";
                sqlCheck = "SELECT * FROM System_MatrixInfo WHERE MatrixName=@MatrixName AND MID!=@MID";
            }

            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();

                DataTable dt = new DataTable();
                SqlDataAdapter sda = new SqlDataAdapter(sqlCheck, con);
                sda.SelectCommand.Parameters.AddWithValue("@MatrixName", MName);
                sda.SelectCommand.Parameters.AddWithValue("@MID", MID);
                sda.Fill(dt);
                // The save is refused when the check finds exactly one row with the name;
                // otherwise the insert or update runs.
                if (dt.Rows.Count == 1)
                {
                    Msg += "失败，已经存在该名称的矩阵";
                    result = false;
                }
                else
                {

                    using (SqlCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add(new SqlParameter()
                        {
                            ParameterName = "@MatrixName",
                            SqlDbType = SqlDbType.NVarChar,
                            Size = 350,
                            Value = MName
                        });
                        // VarChar(32) fits the N-format GUID, which is 32 hex digits with no
                        // dashes.
                        cmd.Parameters.Add(new SqlParameter()
                        {
                            ParameterName = "@MID",
                            SqlDbType = SqlDbType.VarChar,
                            Size = 32,
                            Value = MID
                        });
                        cmd.Parameters.Add(new SqlParameter()
                        {
                            ParameterName = "@OrderBy",
                            SqlDbType = SqlDbType.Int,
                            Size = 0,
                            Value = OrderBy
                        });

                        // Success means exactly one affected row; an update whose MID no longer
                        // exists affects none and is reported as failure.
                        int i = cmd.ExecuteNonQuery();
                        if (i == 1)
                        {
                            Msg += "成功";
                            result = true;
                        }
                        else
                        {
                            Msg += "失败";
                            result = false;
                        }
                    }
                }
                
                con.Close();
            }
            return result;
        }

        #endregion

        #region 修改矩阵维度

        /// <summary>
        /// Replaces all dimensions of a matrix: cells, results and conditions are deleted, then
        /// each item of C and R is inserted with a new ID from NEWID with dashes removed. Every
        /// save issues new CIDs and RIDs that old cells could not refer to, which is why the cells
        /// are deleted first. C and R must not be null, and database exceptions propagate to the
        /// caller.
        /// </summary>
        public bool ModifyMatrixDimension(string MID, List<MatrixConditionModule> C, List<MatrixResultModule> R, out string Msg)
        {
            Msg = "";
            if (string.IsNullOrEmpty(MID))
            {
                Msg = "条件维度和结果维度信息属于未知矩阵，无法保存";
                return false;
            }

            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@MID", MID);
                    cmd.CommandText = "DELETE System_MatrixFinalInfo WHERE MID=@MID";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE System_MatrixResultInfo WHERE MID=@MID";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE System_MatrixConditionInfo WHERE MID=@MID";
                    cmd.ExecuteNonQuery();

                    // @MID, @Name and @OrderBy stay on the command for every insert; only their
                    // values change per item, and SQL Server generates the CID or RID.
                    SqlParameter nameParam = cmd.Parameters.Add("@Name", SqlDbType.NVarChar);
                    SqlParameter orderParam = cmd.Parameters.Add("@OrderBy", SqlDbType.Int);

                    foreach (var cObj in C)
                    {
                        cmd.CommandText = @"INSERT INTO System_MatrixConditionInfo (MID,CID,ConditionName,OrderBy) 
                                                VALUES (@MID,REPLACE(NEWID(),'-',''),@Name,@OrderBy)";
                        nameParam.Value = cObj.ConditionName ?? "";
                        orderParam.Value = cObj.OrderBy;
                        cmd.ExecuteNonQuery();
                    }

                    foreach (var rObj in R)
                    {
                        cmd.CommandText = @"INSERT INTO System_MatrixResultInfo (MID,RID,ResultName,OrderBy) 
                                                VALUES (@MID,REPLACE(NEWID(),'-',''),@Name,@OrderBy)";
                        nameParam.Value = rObj.ResultName ?? "";
                        orderParam.Value = rObj.OrderBy;
                        cmd.ExecuteNonQuery();
                    }

                }
                con.Close();
            }
            Msg = "更新矩阵维度信息成功";
            return true;
        }
        #endregion

        #region 修改矩阵维度 名称
        /// <summary>
        /// Updates only the names of existing dimensions by CID or RID, without checking which
        /// matrix they belong to. An ID that matches no row changes nothing and raises no error,
        /// and the method reports success whenever no exception occurs.
        /// </summary>
        public bool ModifyMatrixDimensionName(List<MatrixConditionModule> C, List<MatrixResultModule> R, out string Msg)
        {
            Msg = "";
            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;

                    foreach (var cObj in C)
                    {
                        cmd.CommandText = "UPDATE System_MatrixConditionInfo SET ConditionName=@Name WHERE CID=@ID";
                        // Parameters are cleared on each pass because the same command is reused,
                        // and @Name and @ID would otherwise be declared twice.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@Name", cObj.ConditionName ?? "");
                        cmd.Parameters.AddWithValue("@ID", cObj.CID ?? "");
                        cmd.ExecuteNonQuery();
                    }

                    foreach (var rObj in R)
                    {
                        cmd.CommandText = "UPDATE System_MatrixResultInfo SET ResultName=@Name WHERE RID=@ID";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@Name", rObj.ResultName ?? "");
                        cmd.Parameters.AddWithValue("@ID", rObj.RID ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                con.Close();
            }
            Msg = "更新矩阵维度名称成功";
            return true;
        }
        #endregion

        #region 修改矩阵数据
        /// <summary>
        /// Replaces all cells of a matrix with F: every existing row for MID is deleted, then each
        /// item is inserted as sent, with null strings stored as empty. An empty list is refused
        /// before anything is deleted, so clearing the data is left to DelData.
        /// </summary>
        public bool ModifyMatrixData(string MID, List<MatrixFinalModule> F, out string Msg)
        {
            Msg = "";
            if (string.IsNullOrEmpty(MID))
            {
                Msg = "矩阵数据属于未知矩阵，无法保存";
                return false;
            }

            if (F==null || F.Count<1)
            {
                Msg = "没有要保存的矩阵数据";
                return false;
            }
            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@MID", MID);
                    cmd.CommandText = "DELETE System_MatrixFinalInfo WHERE MID=@MID";
                    cmd.ExecuteNonQuery();
                    foreach (var fObj in F)
                    {
                        cmd.CommandText = @"INSERT INTO System_MatrixFinalInfo (MID,DID,RowNum,ColumnNum,LatticeValue,KeyID,Code,Name) 
                                                VALUES (@MID,@DID,@RowNum,@ColumnNum,@LatticeValue
                                                ,@KeyID,@Code,@Name)";
                        // Clearing also drops @MID, so it is added again for each insert.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@MID", MID);
                        cmd.Parameters.AddWithValue("@DID", fObj.DID ?? "");
                        cmd.Parameters.AddWithValue("@RowNum", fObj.RowNum);
                        cmd.Parameters.AddWithValue("@ColumnNum", fObj.ColumnNum);
                        cmd.Parameters.AddWithValue("@LatticeValue", fObj.LatticeValue ?? "");
                        cmd.Parameters.AddWithValue("@KeyID", fObj.KeyID ?? "");
                        cmd.Parameters.AddWithValue("@Code", fObj.Code ?? "");
                        cmd.Parameters.AddWithValue("@Name", fObj.Name ?? "");
                        cmd.ExecuteNonQuery();
                    }

                }
                con.Close();
            }
            Msg = "更新矩阵数据成功";
            return true;
        }
        #endregion

        #region 删除矩阵
        /// <summary>
        /// Deletes the matrix row itself; zero affected rows, such as for an unknown or already
        /// deleted MID, is reported as failure.
        /// </summary>
        public bool DelMatrix(string MID,out string Msg)
        {
            bool result = true;
            Msg = "删除矩阵成功";
            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "DELETE System_MatrixInfo WHERE MID=@MID";
                    cmd.Parameters.AddWithValue("@MID", MID ?? "");
                    int i = cmd.ExecuteNonQuery();
                    if (i==0)
                    {
                        result = false;
                        Msg = "更新矩阵数据失败";
                    }
                }
                
                con.Close();
            }
            return result;
        }
        #endregion

        #region 删除矩阵维度信息
        /// <summary>
        /// Deletes conditions and results in one transaction, so either both tables lose the
        /// matrix's dimensions or neither does. Errors are returned in Msg instead of thrown.
        /// </summary>
        public bool DelDimension(string MID, out string Msg)
        {
            bool result = true;
            Msg = "删除矩阵维度信息成功";
            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();
                SqlTransaction tran = con.BeginTransaction();
                using (SqlCommand cmd = con.CreateCommand())
                {
                    try
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Transaction = tran;
                        cmd.Parameters.AddWithValue("@MID", MID ?? "");
                        cmd.CommandText = "DELETE System_MatrixConditionInfo WHERE MID=@MID";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DELETE System_MatrixResultInfo WHERE MID=@MID";
                        cmd.ExecuteNonQuery();
                        tran.Commit();
                    }
                    catch (Exception ee)
                    {
                        result = false;
                        Msg = "删除矩阵维度信息失败，错误原因：" + ee.Message;
                        tran.Rollback();
                    }
                }

                con.Close();
            }
            return result;
        }

        #endregion

        #region 删除矩阵数据
        /// <summary>
        /// Deletes every cell of the matrix; deleting zero rows still counts as success, and a
        /// database error is returned in Msg instead of thrown.
        /// </summary>
        public bool DelData(string MID, out string Msg)
        {
            bool result = true;
            Msg = "删除矩阵数据成功";
            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();
                using (SqlCommand cmd = con.CreateCommand())
                {
                    try
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = "DELETE System_MatrixFinalInfo WHERE MID=@MID";
                        cmd.Parameters.AddWithValue("@MID", MID ?? "");
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ee)
                    {
                        result = false;
                        Msg = "删除矩阵数据失败，错误原因：" + ee.Message;
                    }
                }

                con.Close();
            }
            return result;
        }
        #endregion

        #endregion

        #region 矩阵导入导出
        #region 通过矩阵ID查询对应的矩阵Table

        /// <summary>
        /// Builds the export grid: one DataTable row per matrix row and one column per cell, named
        /// 第1列, 第2列 and so on. Each cell holds LatticeValue, KeyID, Code and Name joined by §, the
        /// format ImportFormExcel reads back.
        /// </summary>
        public DataTable GetMatrixTable(string MID)
        {
            string sql = "";
            SqlDataAdapter sda = null;

            DataTable TableData = new DataTable();
            DataTable dt = new DataTable();
            using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
            {
                con.Open();

                // The outer query joins a row's cells in ColumnNum order with ^ and each cell's
                // four fields with §. FOR XML PATH('') with TYPE and .value concatenates the
                // strings, and STUFF removes the leading separator. For example, cells A, k1, c1,
                // n1 and B, k2, c2, n2 give A§k1§c1§n1^B§k2§c2§n2.
                sql = @"SELECT RowNum,VStr=(STUFF(( SELECT '^' + (LatticeValue+'§'+KeyID+'§'+Code+'§'+Name) FROM System_MatrixFinalInfo WHERE MID=@MID AND RowNum = A.RowNum ORDER BY ColumnNum FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 1, ''))
                        FROM(
	                        SELECT RowNum,ColumnNum,ValueStr = (STUFF(( SELECT ',' + (LatticeValue+'§'+KeyID+'§'+Code+'§'+Name) FROM System_MatrixFinalInfo WHERE MID=@MID AND RowNum = T.RowNum AND ColumnNum = T.ColumnNum FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)'), 1, 1, ''))
	                        FROM System_MatrixFinalInfo AS T
	                        WHERE MID=@MID
	                        GROUP BY RowNum,ColumnNum
                        ) AS A
                        GROUP BY RowNum";

                dt = new DataTable();
                sda = new SqlDataAdapter(sql, con);
                sda.SelectCommand.Parameters.AddWithValue("@MID", MID ?? "");
                sda.Fill(dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // The column count comes from the first row, so every row is expected to split
                    // into the same number of cells; DataTable.Rows.Add rejects an array longer
                    // than the column count.
                    string[] firstRowCells = dt.Rows[0]["VStr"].ToString().Split('^');

                    for (int i = 0; i < firstRowCells.Length; i++)
                    {
                        TableData.Columns.Add("第" + (i + 1) + "列", typeof(string));
                    }

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each split array fills one row by position; a matrix with no cells
                        // yields a table with no columns and no rows.
                        TableData.Rows.Add(dt.Rows[i]["VStr"].ToString().Split('^'));
                    }
                }
                con.Close();
            }
            return TableData;
        }
        #endregion

        #region 从Excel导入矩阵数据
        /// <summary>
        /// Replaces a matrix's cells with the first worksheet of an Excel stream. Sheet columns map
        /// to dimensions by position in the conditions-then-results order, sheet data row i becomes
        /// RowNum i+1, and each cell must hold value§KeyID§Code§Name as written by GetMatrixTable.
        /// Any exception, including one from a malformed cell, is caught and returned in Msg with a
        /// false result.
        /// </summary>
        public bool ImportFormExcel(Stream stream,string MID, out string Msg)
        {
            Msg = "";
            bool result = true;
            try
            {
                DataTable dtDimension = new DataTable();
                SqlDataAdapter sda = null;

                #region 查询矩阵维度信息
                using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
                {
                    con.Open();
                    string sql = @" SELECT DID FROM( -- ROW_NUMBER() OVER(ORDER BY A.[Type] ASC,A.OrderBy ASC) AS ColumnNum
                                            SELECT MID,CID AS DID,ConditionName AS [Name],OrderBy,0 AS [Type] FROM System_MatrixConditionInfo 
                                                WHERE MID=@MID
                                            UNION ALL
                                            SELECT MID,RID AS DID,ResultName AS [Name],OrderBy,1 AS [Type] FROM System_MatrixResultInfo 
                                                WHERE MID=@MID
                                        ) AS A
                                        ORDER BY A.[Type] ASC,A.OrderBy ASC";
                    dtDimension = new DataTable();
                    sda = new SqlDataAdapter(sql, con);
                    sda.SelectCommand.Parameters.AddWithValue("@MID", MID ?? "");
                    sda.Fill(dtDimension);
                    con.Close();
                }
                if (dtDimension.Rows.Count<1)
                {
                    Msg = "未找到矩阵维度信息";
                    return false;
                }
                #endregion

                #region 读取导入的excel
                DataTable dtLattice =  ReadExcel(stream);
                #endregion

                #region 构造sql
                List<string[]> latticeL = new List<string[]>();

                int rowCount = dtLattice.Rows.Count;
                int columnCount = dtLattice.Columns.Count;
                // The sheet must have exactly one column per dimension, e.g. 2 conditions and 1
                // result need 3 columns; otherwise nothing is changed.
                if (dtDimension.Rows.Count!= columnCount)
                {
                    Msg = "找到矩阵维度信息和导入的矩阵维度信息不符";
                    return false;
                }
                string LatticeValue = "";
                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < columnCount; j++)
                    {
                        // A cell with fewer than three § separators makes an index below go out of
                        // range. Because the list is built before the delete, such a failure
                        // leaves the stored cells untouched.
                        LatticeValue = dtLattice.Rows[i][j].ToString();
                        // Array layout: [0] DID, [1] RowNum, [2] ColumnNum, then the four cell
                        // fields; the insert loop reads them by these indexes.
                        latticeL.Add(new string[]
                        {
                            dtDimension.Rows[j][0].ToString(),
                            (i + 1).ToString(),
                            (j + 1).ToString(),
                            LatticeValue.Split('§')[0],
                            LatticeValue.Split('§')[1],
                            LatticeValue.Split('§')[2],
                            LatticeValue.Split('§')[3]
                        });
                    }
                }

                using (SqlConnection con = new SqlConnection(BPMDB.GetConnectionString()))
                {
                    con.Open();
                    using (SqlCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandType = CommandType.Text;

                        // Existing cells are deleted only after the whole sheet has parsed; every
                        // parsed cell is then inserted on the same command.
                        cmd.CommandText = "DELETE System_MatrixFinalInfo WHERE MID=@MID";
                        cmd.Parameters.AddWithValue("@MID", MID ?? "");
                        cmd.ExecuteNonQuery();

                        foreach (var lattice in latticeL)
                        {
                            cmd.CommandText = @"INSERT INTO System_MatrixFinalInfo (MID,DID,RowNum,ColumnNum,LatticeValue,KeyID,Code,Name) 
                                VALUES (@MID,@DID,@RowNum,@ColumnNum,@LatticeValue
                                ,@KeyID,@Code,@Name)";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@MID", MID ?? "");
                            cmd.Parameters.AddWithValue("@DID", lattice[0]);
                            cmd.Parameters.AddWithValue("@RowNum", lattice[1]);
                            cmd.Parameters.AddWithValue("@ColumnNum", lattice[2]);
                            cmd.Parameters.AddWithValue("@LatticeValue", lattice[3]);
                            cmd.Parameters.AddWithValue("@KeyID", lattice[4]);
                            cmd.Parameters.AddWithValue("@Code", lattice[5]);
                            cmd.Parameters.AddWithValue("@Name", lattice[6]);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    con.Close();
                }
                #endregion
                Msg = "导入数据成功";
            }
            catch (Exception ee)
            {
                result = false;
                Msg = "导入数据失败，错误原因："+ee.Message;
            }

            return result;
        }
        #endregion
        #endregion

        #region 工具方法
        /// <summary>
        /// Builds a subquery that returns the RowNum of every row satisfying all conditions in
        /// cObj, and adds its parameters to the caller's collection. Each name:value pair becomes a
        /// test on one cell; the tests are OR-ed, passing cells are counted per row, and only rows
        /// whose count equals the number of pairs are kept. For example, with Dept:#12,Level:3 a
        /// row qualifies only if its Dept cell has KeyID 12 and its Level cell has LatticeValue 3.
        /// </summary>
        private static string GetSqlToFindRowNum(object cObj, string MID, DataTable titleInfo, SqlParameterCollection parameters)
        {
            string whereSql = "";
            string whereDetail = "";
            string sql = "";

            whereDetail = " AND (";
            whereSql = GetConditionStrFromJson(cObj);
            // Pairs are split on commas and each pair on colons, with only the first two parts
            // used; a pair without a colon makes subCondition[1] go out of range.
            string[] condition = whereSql.Split(',');
            for (int i = 0; i < condition.Length; i++)
            {
                string[] subCondition = condition[i].Split(':');
                string subCondition_DID = "";
                // The dimension name is looked up in titleInfo with single quotes doubled for the
                // filter expression; only the first match's DID is used.
                if (titleInfo.Select("Name='" + subCondition[0].Replace("'", "''") + "'") != null
                        && titleInfo.Select("Name='" + subCondition[0].Replace("'", "''") + "'").Length > 0)
                {
                    subCondition_DID = titleInfo.Select("Name='" + subCondition[0].Replace("'", "''") + "'")[0]["DID"].ToString();
                }

                // Parameter names carry the pair index, e.g. @DID0 and @Value0 for the first pair,
                // so several pairs share one command without clashing.
                string didParam = "@DID" + i;
                string valueParam = "@Value" + i;
                parameters.AddWithValue(didParam, subCondition_DID);

                // A leading # compares KeyID, $ compares Code and @ compares Name, each with the
                // prefix removed; any other value compares LatticeValue as written. For example,
                // @Sales compares Name with Sales.
                if (subCondition[1].IndexOf("#") == 0)//如果以#开头，按KeyID匹配
                {
                    whereDetail += "(DID=" + didParam + " AND KeyID=" + valueParam + ")";
                    parameters.AddWithValue(valueParam, subCondition[1].Remove(0, 1));
                }
                else if (subCondition[1].IndexOf("$") == 0)//如果以$开头，按Code匹配
                {
                    whereDetail += "(DID=" + didParam + " AND Code=" + valueParam + ")";
                    parameters.AddWithValue(valueParam, subCondition[1].Remove(0, 1));
                }
                else if (subCondition[1].IndexOf("@") == 0)//如果以@开头，按Name匹配
                {
                    whereDetail += "(DID=" + didParam + " AND Name=" + valueParam + ")";
                    parameters.AddWithValue(valueParam, subCondition[1].Remove(0, 1));
                }
                else//直接匹配
                {
                    whereDetail += "(DID=" + didParam + " AND LatticeValue=" + valueParam + ")";
                    parameters.AddWithValue(valueParam, subCondition[1]);
                }

                if (i != (condition.Length - 1))//拼接多个查询条件
                {
                    whereDetail += " OR";
                }
            }


            whereDetail += ")";

            // A separate @RowMID keeps the subquery's matrix filter from clashing with the @MID
            // the caller adds to the same collection.
            parameters.AddWithValue("@RowMID", MID ?? "");
            // FCount counts passing cells per row; with two pairs, a row where only one cell
            // passes has FCount 1 and is dropped.
            sql = @"SELECT RowNum FROM(
                                SELECT COUNT(*) AS FCount,RowNum FROM System_MatrixFinalInfo 
                                WHERE MID=@RowMID
                                " + whereDetail + @"
                                GROUP BY RowNum
                            ) AS A WHERE A.FCount=" + condition.Length;

            return sql;
        }

        /// <summary>
        /// Turns a condition object into the name:value,name:value text parsed above by removing
        /// line breaks, double quotes, spaces and braces from its string form. For example, the
        /// text { "Dept": "#12" } becomes Dept:#12. Spaces inside names or values are removed as
        /// well, and a comma or colon inside them would split the pair.
        /// </summary>
        private static string GetConditionStrFromJson(object jsonObj)
        {
            return jsonObj.ToString().Replace("\r\n", "").Replace("\n", "").Replace("\"", "").Replace(" ", "").Replace("{", "").Replace("}", "");
        }

        /// <summary>
        /// Appends one MatrixFinalModule per row of dt to mL, creating the list when it is null and
        /// returning it unchanged for an empty table. Whether a row already in the list is skipped
        /// depends on how MatrixFinalModule defines equality for List.Contains.
        /// </summary>
        private static List<MatrixFinalModule> SetDtInList(DataTable dt, List<MatrixFinalModule> mL)
        {
            if (mL == null)
            {
                mL = new List<MatrixFinalModule>();
            }
            if (dt == null || dt.Rows.Count < 1)
            {
                return mL;
            }

            MatrixFinalModule m = null;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                m = new MatrixFinalModule
                {
                    DID = dt.Rows[i]["DID"].ToString(),
                    RowNum = Convert.ToInt32(dt.Rows[i]["RowNum"]),
                    ColumnNum = Convert.ToInt32(dt.Rows[i]["ColumnNum"]),
                    LatticeValue = dt.Rows[i]["LatticeValue"].ToString(),
                    KeyID = dt.Rows[i]["KeyID"].ToString(),
                    Code = dt.Rows[i]["Code"].ToString(),
                    Name = dt.Rows[i]["Name"].ToString()
                };
                if (!mL.Contains(m))
                {
                    mL.Add(m);
                }
            }

            return mL;
        }

        /// <summary>
        /// Loads the stream with Aspose.Cells and exports the whole used area of the first
        /// worksheet; the last argument makes the first row the column names, so it is not imported
        /// as data. MaxRow and MaxColumn are zero-based, so adding 1 turns them into counts: MaxRow
        /// 4 gives 5 rows, one header and four data rows.
        /// </summary>
        private DataTable ReadExcel(Stream stream)
        {
            Workbook wb = new Workbook();
            wb.Open(stream);
            Worksheet sheet = wb.Worksheets[0];
            return sheet.Cells.ExportDataTable(0, 0, sheet.Cells.MaxRow + 1, sheet.Cells.MaxColumn + 1, true);
        }
        #endregion
    }
}
