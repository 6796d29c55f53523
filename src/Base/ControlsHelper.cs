/*
 * Builds the XML option lists for the charge-item combo boxes. Both public methods go through
 * GetComboItem, which picks the ordinary or the prepaid item query and wraps each ID and name in
 * an option element inside a complete root.
 */
using System.Linq;
using System.Text;
using System.Data;

namespace BelleRia.Base
{
    public sealed class ControlsHelper
    {
        /// <summary>
        /// 取得所有收费项目的XML
        /// </summary>
        /// <returns></returns>
        public string GetComboChargeItem()
        {
            return GetComboItem(0);
        }

        /// <summary>
        /// 取得所有预收费项目的XML
        /// </summary>
        /// <returns></returns>
        public string GetComboPreChargeItem()
        {
            return GetComboItem(1);
        }

        /// <summary>
        /// 根据类型产成XML Combo串
        /// </summary>
        /// <param name="type">0:普通收费项目， 1：预收费项目</param>
        /// <returns></returns>
        private string GetComboItem(int type)
        {
            DataTable dt = null;
            // Any type other than 0 is treated as prepaid.
            if (type == 0)
            {
                dt = GetChargeItem();
            }
            else
            {
                dt = GetPreChargeItem();
            }
            
            StringBuilder strBuilder = new StringBuilder("<?xml version=\"1.0\" ?>", 128);

            strBuilder.Append("<complete>");

            // With no rows, the result is only the XML declaration and an empty complete element,
            // without the select-all option.
            if (dt != null && dt.Rows.Count > 0)
            {
                strBuilder.AppendFormat("<option value=\"-1\">全选</option>");

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // SecurityElement.Escape replaces XML special characters, so names containing
                    // < or & keep the document well-formed.
                    strBuilder.AppendFormat("<option value=\"{0}\">{1}</option>", System.Security.SecurityElement.Escape(dt.Rows[i]["ID"].ToString()),
                                        System.Security.SecurityElement.Escape(dt.Rows[i]["ChargeItemName"].ToString()));
                }
            }

            strBuilder.Append("</complete>");

            return strBuilder.ToString();
        }

        /// <summary>
        /// 取得所有收费项目
        /// </summary>
        /// <returns>DataTable对象</returns>
        private DataTable GetChargeItem()
        {
            string sql = @"select ID,ChargeItemName from Wygl_Charge_ChargeItem";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 取得所有预收费项目
        /// </summary>
        /// <returns>DataTable对象</returns>
        private DataTable GetPreChargeItem()
        {
            // Adds a fixed entry with ID 0 to the real items; UNION also drops duplicate ID and
            // name pairs and leaves the row order to the database.
            string sql = "SELECT 0 AS ID,'综合预收款' AS ChargeItemName\r\n                            UNION\r\n                            select ID,ChargeItemName from Wygl_Charge_ChargeItem";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }        
    }
}
