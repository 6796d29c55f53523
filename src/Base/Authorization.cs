/*
 * Works out the current user's read, modify, add, delete and print rights for one or more menu IDs
 * when a page creates it, and stops the request when the user may not read. The constructor sends
 * users with no UserID in session to timeout.aspx. Otherwise GetRight combines the MenuRight
 * strings of every role the user holds for those menus and transfers users without read right to
 * noPower.aspx. The properties only expose the flags, which are final once the constructor
 * returns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace BelleRia.Base
{
    /// <summary>
    /// Authorization 的摘要描述。
    /// </summary>
    public class Authorization
    {
        private HttpContext context;
        private bool blnRead = false;
        private bool blnModify = false;
        private bool blnAdd = false;
        private bool blnDelete = false;
        private bool blnPrint = false;
        string ProgramID = "";

        public Authorization(string strProgramID)
        {
            ProgramID = strProgramID;
            context = HttpContext.Current;
            // At the site root ApplicationPath is /, so it is not put in front of the page name,
            // which avoids a double slash.
            if (context.Session["UserID"] == null || context.Session["UserID"].ToString() == "")
            {
                if (!context.Request.ApplicationPath.Equals("/"))
                {
                    context.Response.Redirect(context.Request.ApplicationPath + "/timeout.aspx");
                }
                else
                {
                    context.Response.Redirect("/timeout.aspx");
                }
            }
            else
                GetRight();
        }

        private void GetRight()
        {
            ParameterList pl = new ParameterList();
            string sql = "SELECT MenuRight FROM System_RoleRight \n";
            // A list such as 'A01', 'A02' is split on commas and each ID is trimmed of spaces and
            // quotes, giving @ProgramID0 = A01 and @ProgramID1 = A02 in the IN list.
            if (ProgramID.IndexOf(",") < 0)
            {
                sql += " Where  MenuID=@ProgramID \n";
                pl.addParameter("@ProgramID", ProgramID);
            }
            else
            {
                string[] ids = ProgramID.Split(',');
                string[] names = new string[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    names[i] = "@ProgramID" + i;
                    pl.addParameter(names[i], ids[i].Trim().Trim('\''));
                }
                sql += " Where MenuID in ( " + string.Join(",", names) + " ) \n";
            }

            // Only rows belonging to roles assigned to this user count.
            sql += " And Exists( \n      Select 1 From System_RoleUser Where  UserID=@UserID And  RoleID=System_RoleRight.RoleID \n) \n";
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
                        // Characters 0 to 4 of each MenuRight map to read, modify, add, delete and
                        // print. A flag stays set once it is set, so rights from several roles
                        // combine by OR: 10100 and 01000 give read, modify and add. Shorter
                        // strings leave the missing flags false.
                        blnRead = (!blnRead && right.Length > 0 && right.Substring(0, 1).Equals("1")) ? true : blnRead;
                        blnModify = (!blnModify && right.Length > 1 && right.Substring(1, 1).Equals("1")) ? true : blnModify;
                        blnAdd = (!blnAdd && right.Length > 2 && right.Substring(2, 1).Equals("1")) ? true : blnAdd;
                        blnDelete = (!blnDelete && right.Length > 3 && right.Substring(3, 1).Equals("1")) ? true : blnDelete;
                        blnPrint = (!blnPrint && right.Length > 4 && right.Substring(4, 1).Equals("1")) ? true : blnPrint;
                    }
                }
                // With no rows at all, read stays false, so a user with no matching role also
                // lands on noPower.aspx.
                if (!blnRead)
                {
                    if (!context.Request.ApplicationPath.Equals("/"))
                    {
                        context.Server.Transfer(context.Request.ApplicationPath + "/noPower.aspx");
                    }
                    else
                    {
                        context.Server.Transfer("/noPower.aspx");
                    }
                }
            }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
            {
                // The transfer ends the response with a ThreadAbortException, which passes on.
                context.Response.Redirect("~/noPower.aspx");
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
