/*
 * Does the same rights lookup as Authorization, but a user without read right is not sent away.
 * The flags are left false for the page to check, and a failure while reading the rows only shows
 * a warning message. The constructor still redirects when the session has no UserID. The public
 * GetRight(Condition) returns the raw MenuID and MenuRight rows of the user's roles, filtered by
 * SQL the caller supplies.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace BelleRia.Base
{
    /// <summary>
    /// AuthorizationNoMsg 的摘要描述。
    /// </summary>
    public class AuthorizationNoMsg
    {
        private HttpContext context;
        private bool blnRead = false;
        private bool blnModify = false;
        private bool blnAdd = false;
        private bool blnDelete = false;
        private bool blnPrint = false;
        string ProgramID = "";

        public AuthorizationNoMsg(string strProgramID)
        {
            ProgramID = strProgramID;
            context = HttpContext.Current;
            if (context.Session["UserID"] == null || context.Session["UserID"].ToString() == "")
            {
                if (!context.Request.ApplicationPath.Equals("/"))
                {
                    context.Response.Redirect(context.Request.ApplicationPath + "/timeout.aspx");
                }
                else
                {
                    // Here the root case uses an app-relative ~ path, which Response.Redirect
                    // resolves against the application root.
                    context.Response.Redirect("~/timeout.aspx");
                }
            }
            else
                GetRight();
        }

        /// <summary>
        /// 获取当前登录用户指定菜单功能下的权限列表
        /// </summary>
        /// <param name="Condition">获取指定菜单功能的SQL语句条件</param>
        /// <returns>当前登录用户指定菜单功能下的权限列表DataTable</returns>
        public DataTable GetRight(string Condition)
        {
            // The 1=1 lets Condition be appended as it is, so Condition must begin with And, for
            // example " And MenuID = 'A01'". The rows are returned per role, without merging.
            string sql = "SELECT MenuID,MenuRight FROM System_RoleRight \n Where  1=1 \n" + Condition;
            sql += " And RoleID IN( \n      Select RoleID From System_RoleUser Where UserID=@UserID \n) \n";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", context.Session["UserID"].ToString());
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        private void GetRight()
        {
            // The ProgramID list goes into the IN clause through PublicFuction.FormatStrIN, while
            // the user ID is passed as a parameter.
            string sql = "SELECT MenuRight FROM System_RoleRight \n Where  MenuID IN (" + PublicFuction.FormatStrIN(ProgramID) + ") \n And RoleID IN( \n      Select RoleID From System_RoleUser Where UserID=@UserID \n) \n";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", context.Session["UserID"].ToString());

            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);

            try
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string right = dt.Rows[i]["MenuRight"].ToString();
                    if (right != string.Empty)
                    {
                        // Flags are merged across roles the same way as in Authorization: each of
                        // the first five characters turns its flag on when it is 1 in any row.
                        blnRead = (!blnRead && right.Length > 0 && right.Substring(0, 1).Equals("1")) ? true : blnRead;
                        blnModify = (!blnModify && right.Length > 1 && right.Substring(1, 1).Equals("1")) ? true : blnModify;
                        blnAdd = (!blnAdd && right.Length > 2 && right.Substring(2, 1).Equals("1")) ? true : blnAdd;
                        blnDelete = (!blnDelete && right.Length > 3 && right.Substring(3, 1).Equals("1")) ? true : blnDelete;
                        blnPrint = (!blnPrint && right.Length > 4 && right.Substring(4, 1).Equals("1")) ? true : blnPrint;
                    }
                }
            }
            catch
            {
                PublicFuction.PopMsg("系统警告：查询用户权限出错！");
            }
        }

        public bool Read
        {
            get
            {
                return blnRead;
            }
        }
        public bool Modify
        {
            get
            {
                return blnModify;
            }
        }

        public bool Add
        {
            get
            {
                return blnAdd;
            }
        }

        public bool Delete
        {
            get
            {
                return blnDelete;
            }
        }
        public bool Print
        {
            get
            {
                return blnPrint;
            }
        }
    }
}
