/*
 * Sends a statement either to the workflow database, opening a new SqlConnection from BPMDB's
 * connection string, or to DataSource.Execute's default connection. The ReturnCode is passed back
 * unchanged.
 */
using System.Data.SqlClient;
using BelleRia.Base;

namespace BelleRia.BPMWorkFlow
{
    /// <summary>
    /// 工作流数据访问
    /// </summary>
    public class BPMDataSource
    {
        /// <summary>
        /// isBPMDB 为 true 时在工作流库执行，否则在主库执行
        /// </summary>
        public static ReturnCode Execute(string commandText, ParameterList sqlParameters, bool isBPMDB)
        {
            if (isBPMDB)
            {
                return DataSource.Execute(new SqlConnection(BPMDB.GetConnectionString()), commandText, sqlParameters);
            }
            return DataSource.Execute(commandText, sqlParameters);
        }
    }
}
