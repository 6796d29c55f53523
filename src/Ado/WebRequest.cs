/*
 * Records a customer request in the WEB_Request table, which the constructor binds through the
 * base class. add puts the eight values into the shared Parameters list as @Name through
 * @CreateIP, then submits them as an add operation with add logging and returns submit's result.
 */
using BelleRia.Base;
using System.Data.SqlClient;


namespace BelleRia.Ado
{
    /// <summary>
    /// 客戶請求的摘要描述。
    /// </summary>
    public class WebRequest : BusinessBase
    {
        /// <summary>
        /// 建構函數
        /// </summary>
        public WebRequest()
            : base("WEB_Request")
        {

        }
    


    	/// <summary>
        /// 新增方法 
		/// </summary>
        public int add(string Name, string Company, string Department, string Phone, string Email, string Remark, string Product, string CreateIP)
        {
            this.Parameters.addParameter("@Name", Name);
            this.Parameters.addParameter("@Company", Company);
            this.Parameters.addParameter("@Department", Department);
            this.Parameters.addParameter("@Phone", Phone);
            this.Parameters.addParameter("@Email", Email);
            this.Parameters.addParameter("@Remark", Remark);
            this.Parameters.addParameter("@Product", Product);
            this.Parameters.addParameter("@CreateIP", CreateIP);
            return this.submit(OperatorType.Add, LoggerType.Add);
        }

       
    }
}
