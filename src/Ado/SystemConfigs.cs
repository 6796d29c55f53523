/*
 * Reads the configuration row of a database. The parameterless overload uses the main connection
 * string from SysConfig; the other overload takes any connection string. A failed query or
 * connection and an empty table both return null, so a caller cannot tell them apart. Otherwise
 * both columns go through CNullToInt, so a NULL or non-numeric value becomes 0.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>
    /// 数据库配置 System_Configs
    /// </summary>
    public class SystemConfigsEntity
    {
        public int IsMainDB;
        public int DBPartitionID;
    }

    public class SystemConfigs
    {
        /// <summary>
        /// 主数据库的配置
        /// </summary>
        public SystemConfigsEntity GetSystemConfigsByDB()
        {
            return GetSystemConfigsByDB(SysConfig.ConnectionString);
        }

        /// <summary>
        /// 指定数据库的配置，无记录或读取失败（如连接不上）时为 null
        /// </summary>
        public SystemConfigsEntity GetSystemConfigsByDB(string connStr)
        {
            DataTable dt = new DataTable();
            try
            {
                // With no ORDER BY, TOP 1 gives whichever row the server returns first if the
                // table holds several.
                DataSource.Query(new SqlConnection(connStr), "SELECT TOP 1 IsMainDB,DBPartitionID FROM System_Configs", null, dt);
            }
            catch (Exception)
            {
                return null;
            }
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            SystemConfigsEntity entity = new SystemConfigsEntity();
            entity.IsMainDB = PublicFuction.CNullToInt(dt.Rows[0]["IsMainDB"]);
            entity.DBPartitionID = PublicFuction.CNullToInt(dt.Rows[0]["DBPartitionID"]);
            return entity;
        }
    }
}
