/*
 * Keeps the per-company, per-system menu permission table in step with a menu tree or with rows
 * sent from a client. batchSet resets the config row's IsFlag to 0, then walks the tree through
 * addItem, which upserts or deletes one permission row per menu item. UpdateFromTargetMenu
 * replaces all permission rows of a config row's company and system inside one transaction. The
 * updateIsFlag overloads mark rows as updated or not. System_PageControlRoleRights reads the
 * controls of every page under a menu subtree with one role's rights, and saves them through a
 * stored procedure.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using System.Data.SqlClient;
using System.Web.SessionState;
using BelleRia.Base;


namespace BelleRia.Ado
{
    public class system_CompanyPermission : BusinessBase
    {
        public system_CompanyPermission() : base("system_CompanyPermission") { }

        //批量设置下线企业权限
        public int batchSet(string CompanyID, string SystemID, BelleRia.Business.MenuTree tree)
        {
            int counter = 0;
            BelleRia.Business.MenuItem root = tree.Root;
            // Resets IsFlag to 0 on the Service_ServerUpgradeConfig row of this company and system
            // before any permission row is written.
            updateIsFlag(CompanyID, SystemID, 0);
            counter = addItem(CompanyID, SystemID, root, counter);

            // The message reports how many items were upserted or deleted, but the return value is
            // always 100.
            BelleRia.Base.PublicFuction.PopMsg("成功设置" + counter + "条记录!");
            return 100;
        }

        /// <summary>
        /// Visits the item, then its children, and adds 1 to the running count for each item with a
        /// non-empty MenuId and a non-null MenuRight. Each call builds its own SQL batch and runs
        /// it only after the loop over the children, so a child's row is written before its
        /// parent's. Example: a root with no MenuId and children with rights 11111 and 00000 gives
        /// count 2, with one upsert and one delete.
        /// </summary>
        private int addItem(string CompanyID, string SystemID, BelleRia.Business.MenuItem item, int code)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            ParameterList pl = new ParameterList();
            int count = code;
            if (item != null)
            {
                if (item.MenuId != null && !item.MenuId.Equals(""))
                {
                    //设置菜单权限 --根据先删除，再添加的方式执行。
                    if (item.MenuRight != null)
                    {
                        pl.addParameter("@CompanyID", CompanyID);
                        pl.addParameter("@SystemID", SystemID);
                        pl.addParameter("@MenuID", item.MenuId);
                        //如果该菜单没有任何权限，删除当前权限
                        if (item.MenuRight.Equals("00000") || item.MenuRight.Equals("000000"))
                        {
                            sql.Append(" IF @MenuID IN (SELECT MenuId FROM " + TableName + " WHERE CompanyID = @CompanyID and SystemID = @SystemID)  \n" +
                                " DELETE " + TableName + " WHERE CompanyID = @CompanyID and SystemID = @SystemID AND menuId = @MenuID \n");
                        }
                        else
                        {
                            pl.addParameter("@MenuRight", item.MenuRight);
                            // Appending an empty string turns each value into a string and a null
                            // into an empty string; only OrderID gets DBNull, and only when
                            // OrderId is empty.
                            pl.addParameter("@MenuName", item.MenuName + "");
                            pl.addParameter("@FatherMenuID", item.ParentId + "");
                            pl.addParameter("@URL", item.Url + "");
                            pl.addParameter("@Layer", item.Layer + "");
                            pl.addParameter("@IconIndex", item.IconIndex + "");
                            pl.addParameter("@OrderID", SqlDbType.VarChar, 50, (item.OrderId == "") ? (object)DBNull.Value : item.OrderId);
                            pl.addParameter("@HotKey", item.HotKey + "");
                            pl.addParameter("@IsSys", item.IsSys + "");
                            pl.addParameter("@ModeType", item.ModeType + "");
                            pl.addParameter("@FatherModuleID", item.FatherModuleID + "");
                            // An existing row only has menuRight and IsFlag changed; the
                            // descriptive columns are written only on insert, with IsLeaf put into
                            // the text as '1' or '0'.
                            sql.Append(" IF Exists(SELECT MenuId FROM " + TableName + " WHERE CompanyID = @CompanyID and SystemID = @SystemID and MenuID=@MenuID ) \n" +
                                "  UPDATE " + TableName + " SET menuRight = @MenuRight,IsFlag= 0 WHERE CompanyID = @CompanyID and SystemID = @SystemID AND menuId = @MenuID \n" +
                                " ELSE \n" +
                                "  INSERT INTO " + TableName + "(CompanyID,SystemID,menuId,menuRight,IsFlag,MenuName,FatherMenuID,URL,Layer,IsLeaf,IconIndex,OrderID,HotKey,IsSys,ModeType,FatherModuleID)" +
                                " VALUES (@CompanyID,@SystemID,@MenuID,@MenuRight,0,@MenuName,@FatherMenuID,@URL,@Layer,'" + ((item.IsLeaf == true) ? 1 : 0) + "',@IconIndex,@OrderID,@HotKey,@IsSys,@ModeType,@FatherModuleID) \n");

                        }
                        count++;
                    }
                }
                for (int i = 0; i < item.Childs.Length; i++)
                {
                    count = addItem(CompanyID, SystemID, item.Childs[i], count);
                }
            }

            if (sql.Length > 0) DataSource.Execute(sql.ToString(), pl);
            return count;
        }

        /// <summary>
        /// Returns the permission rows of the company and system named by the config row with this
        /// ID, sorted by MenuID; because the WHERE tests b.ID, an unknown ID gives an empty table.
        /// </summary>
        public DataTable QueryPermission(string id)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@id", id);
            string sql = "select a.MenuID,a.MenuName,a.FatherMenuID,a.URL,a.Layer,a.IsLeaf,a.IconIndex,a.OrderID,a.HotKey,a.IsSys,a.ModeType,a.FatherModuleID  from system_CompanyPermission a " +
                " left join Service_ServerUpgradeConfig b on a.CompanyID = b.CompanyID and a.SystemID = b.SystemID " +
                " where b.ID = @id order by a.MenuID ";
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 更新上线企业或创云后台企业权限列表
        /// </summary>
        /// <param name="id">Service_ServerUpgradeConfig的ID</param>
        /// <param name="IsFlag">0：未更新菜单 1：已更新菜单</param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode updateIsFlag(string id, int IsFlag)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@id", id);
            // Sets the flag on the config row and on every permission row of that row's company
            // and system; if the ID matches nothing, @CompanyID and @SystemID stay NULL and no
            // permission row is touched.
            string sql = " declare @CompanyID int ,@SystemID int \n " +
                " select @CompanyID = CompanyID,@SystemID = SystemID from Service_ServerUpgradeConfig where  ID = @id \n " +
                " update Service_ServerUpgradeConfig set IsFlag= " + IsFlag + " where  ID = @id \n " +
                " update system_CompanyPermission set IsFlag= " + IsFlag + " where CompanyID = @CompanyID and SystemID =@SystemID";
            return DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// 更新上线企业或创云后台企业权限列表
        /// </summary>
        /// <param name="CompanyID">上线企业ID</param>
        /// <param name="SystemID">产品ID</param>
        /// <param name="IsFlag">0：未更新菜单 1：已更新菜单</param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode updateIsFlag(string CompanyID, string SystemID, int IsFlag)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@CompanyID", CompanyID);
            pl.addParameter("@SystemID", SystemID);
            // Unlike the overload taking an ID, this marks only Service_ServerUpgradeConfig rows
            // and leaves the permission rows as they are.
            string sql = " update Service_ServerUpgradeConfig set IsFlag= " + IsFlag + " where  CompanyID = @CompanyID and SystemID = @SystemID \n";
            return DataSource.Execute(sql, pl);
        }

        public BelleRia.Base.ReturnCode UpdateFromTargetMenu(string id, string returnValues)
        {
            BelleRia.Base.ReturnCode code = new BelleRia.Base.ReturnCode();
            // returnValues must split on & into exactly four parts; part 1 holds the column titles
            // after an equals sign and part 2 holds the data rows, while parts 0 and 3 are not
            // read. Any other count returns -100 without touching the database.
            string[] parts = returnValues.Split('&');
            if (parts.Length != 4)
            {
                code.Code = -100;
                code.Summary = "从客户获取到的信息中，参数个数不正确！";
                return code;
            }
            // Each part is unescaped twice, then URL-decoded; the title part needs an equals sign,
            // and Substring(6) below drops a six-character prefix before the data is split into
            // rows on §.
            string[] str = HttpUtility.UrlDecode(BelleRia.Base.PublicFuction.unescape(BelleRia.Base.PublicFuction.unescape(parts[1]))).Split('=');
            string title = str[1];
            str = HttpUtility.UrlDecode(BelleRia.Base.PublicFuction.unescape(BelleRia.Base.PublicFuction.unescape(parts[2]))).Substring(6).Split('§');
            string[] titleString = title.Split('∝');
            StringBuilder sbInsert = new StringBuilder();
            StringBuilder sbColumn = new StringBuilder();
            for (int i = 0; i < titleString.Length; i++)
            {
                // Each title becomes a bracketed column name with any ] doubled, so
                // MenuID∝MenuName gives [MenuID],[MenuName] once the trailing comma is cut.
                sbColumn.Append("[" + titleString[i].ToString().Replace("]", "]]") + "],");
            }
            if (sbColumn.ToString().Length > 0) sbColumn.Remove(sbColumn.ToString().Length - 1, 1);
            for (int i = 0; i < str.Length; i++)
            {
                StringBuilder sbValues = new StringBuilder();
                string[] strs = str[i].Split('∝');
                for (int j = 0; j < strs.Length; j++)
                {
                    // Empty fields become SQL null; other fields are quoted, with ' doubled and
                    // the ※ and 卐 placeholders turned back into ? and &. Example: the row M01∝
                    // yields 'M01',null.
                    if (strs[j].ToString().Equals(""))
                        sbValues.Append("null,");
                    else
                        sbValues.Append("'" + strs[j].ToString().Replace("※", "?").Replace("卐", "&").Replace("'", "''") + "',");
                }
                if (sbValues.ToString().Length > 0) sbValues.Remove(sbValues.ToString().Length - 1, 1);
                sbInsert.Append(" insert into system_CompanyPermission(CompanyID,SystemID,menuRight,IsFlag, ");
                sbInsert.Append(sbColumn);
                sbInsert.Append(" ) values (@CompanyID,@SystemID,'11111',1, ");
                sbInsert.Append(sbValues);
                sbInsert.Append(" ) \n ");
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@id", id);
            // The delete and all inserts share one transaction, so a failing insert also undoes
            // the delete, and the batch returns a row with Code -100 instead of an error. Every
            // new row gets menuRight 11111 and IsFlag 1.
            string Sql =
                "begin try \n " +
                "begin transaction \n " +
                "declare @CompanyID int  " +
                "declare @SystemID int  " +
                "select @CompanyID=CompanyID,@SystemID=SystemID from Service_ServerUpgradeConfig where ID = @id \n " +
                "delete from system_CompanyPermission where CompanyID = @CompanyID and SystemID =@SystemID \n " + sbInsert.ToString() + " \n " +
                " commit transaction \n " +
                " end try \n " +
                " begin catch \n " +
                " select -100 as Code \n " +
                " rollback transaction \n " +
                "end catch \n ";
            return DataSource.Execute(Sql, pl);
        }

    }


    /// <summary>
    /// 页面权限角色权限 分配给角色
    /// </summary>
    public class System_PageControlRoleRights
    {
        public DataTable Get(int roleID, string menuID)
        {
            StringBuilder sql = new StringBuilder();
            ParameterList pl = new ParameterList();
            pl.addParameter("@roleID", SqlDbType.Int, 8, roleID);
            pl.addParameter("@menuID", SqlDbType.VarChar, 30, menuID);
            // The semicolon after the temp table definition is needed because SQL Server requires
            // the statement before WITH to be terminated.
            sql.AppendLine("create table #Menutmp");
            sql.AppendLine("(");
            sql.AppendLine(" ID int IDENTITY (1,1)  not null,");
            sql.AppendLine("  MenuId varchar(30)");
            sql.AppendLine(");");
            // The recursive CTE starts at @menuID and keeps joining children through FatherMenuID,
            // so #Menutmp ends up holding the whole subtree, root included.
            sql.AppendLine("WITH cteTree  AS ");
            sql.AppendLine(" (");
            sql.AppendLine("   SELECT * FROM System_Menu  WITH(NOLOCK)  WHERE MenuID =@menuID");
            sql.AppendLine("   union all");
            sql.AppendLine("   SELECT System_Menu.*  FROM  cteTree");
            sql.AppendLine("   inner join ");
            sql.AppendLine("   System_Menu with (nolock) ON cteTree.MenuID = System_Menu.FatherMenuID");
            sql.AppendLine(" )");
            sql.AppendLine("insert into #Menutmp(MenuId)");
            sql.AppendLine("select M.MenuID from System_Menu M");
            sql.AppendLine("inner join cteTree ct on M.MenuID=ct.MenuID");

            sql.AppendLine("select c.MenuID,c.PageID,c.PageName,c.PageUrl,b.ID as CtrlID,b.ControlName,isnull(a.ID,0) ID,@roleID as roleID,A.ReadRight,A.ModifyRight");
            sql.AppendLine("from  System_PageControlItems b with (nolock)");
            sql.AppendLine("     inner join System_Page c with (nolock) on b.PageID = c.PageID");
            sql.AppendLine("     left join System_PageControlRoleRights a  with (nolock) on  b.ID=a.PageControlItemsID and a.RoleID=@roleID");
            sql.AppendLine("where c.MenuID in (select MenuId from #Menutmp)");
            sql.AppendLine("order by c.PageID");

            DataTable dt = new DataTable();
            DataSource.Query(sql.ToString(), pl, dt);
            return dt;
        }

        /// <summary>
        /// Passes the role and the rights string, declared as varchar(8000), to
        /// System_PageControlRoleRightsUpdate and returns its result unchanged.
        /// </summary>
        public ReturnCode Save(int roleID, string saveStr)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@roleID", SqlDbType.Int, 8, roleID);
            pl.addParameter("@saveStr", SqlDbType.VarChar, 8000, saveStr);
            return DataSource.RunProc("System_PageControlRoleRightsUpdate", pl);
        }
    }
}
