/*
 * Looks up one system parameter value by type id and value id, returning an empty string when no
 * row matches.
 */
using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>
    /// 系统参数值 System_ParamValue
    /// </summary>
    public class SystemParamValue
    {
        /// <summary>
        /// 取参数值，无此参数时为 ""
        /// </summary>
        public string getParamValue(string typeId, string valueId)
        {
            ParameterList pl = new ParameterList();
            // Both ids are converted with CNullToInt64, so non-numeric text such as "abc" is sent
            // as 0.
            pl.addParameter("@ParamTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(typeId));
            pl.addParameter("@ParamValueID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(valueId));
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ParamValue FROM System_ParamValue WHERE ParamTypeID=@ParamTypeID AND ParamValueID=@ParamValueID", pl, dt);
            // Only the first row is read, and a NULL ParamValue also comes back as "".
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : string.Empty;
        }
    }
}
