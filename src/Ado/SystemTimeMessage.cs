/*
 * Reads and updates the timed reminder messages in the System_TimeMessage table, building SQL text
 * and running it through the DataSource inherited from BusinessBase. Many methods take the
 * recipient from HttpContext.Current.Session["UserID"], so they need a live web request with a
 * session. The query methods pass their rows through ReBuildLocationValue, which replaces a
 * "$BPM$" Location with a process-form or read-form link, depending on whether GetMyTask finds a
 * matching open task for the user. Most mark-as-read methods then update the related push messages
 * of kind 10 through SystemMobileMsgPush, and only when the first statement returned a Code above
 * -1. add, update and delete fill the inherited Parameters before calling submit.
 */
using System;
using System.Data;
using System.Web;
using System.Text;
using BelleRia.Base;

namespace BelleRia.Ado
{
	/// <summary>
	/// 表SystemTimeMessage的DataTable实现。
	/// </summary>
	public class SystemTimeMessage:BusinessBase
	{
		public SystemTimeMessage():base("System_TimeMessage")
		{

		}
        /// <summary>
        /// Reads system parameter "121" on first use, falling back to "2", and caches the number in
        /// a static shared by all instances. A result below zero is not cached, so the lookup
        /// repeats on each get.
        /// </summary>
        public static int TimeMessageType
        {
            get
            {
                if (_TimeMessageType < 0)
                {
                    _TimeMessageType = PublicFuction.CNullToInt(new Ado.SystemParamValue().getParamValue("121", "2"));
                }
                return SystemTimeMessage._TimeMessageType;
            }
        }
        /// <summary>
        /// -1 marks "not loaded yet" for TimeMessageType.
        /// </summary>
        private static int _TimeMessageType = -1;
        /// <summary>
        /// Reads system parameter "2050" on first use, falling back to "1", and caches the trimmed
        /// text. If the trimmed value is empty it is not cached, so the lookup repeats on each get.
        /// </summary>
        public static string ZxzgTixingType
        {
            get
            {
                if (string.IsNullOrEmpty(_ZxzgTixingType))
                {
                    _ZxzgTixingType = new Ado.SystemParamValue().getParamValue("2050", "1").Trim();
                }
                return SystemTimeMessage._ZxzgTixingType;
            }
        }
        private static string _ZxzgTixingType = string.Empty;
        /// <summary>
        /// 标记所有的提醒均为已读。
        /// </summary>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode ReadAllWakeMessage(long userID)
        {
            // Only messages whose wake time has passed are marked, so reminders scheduled for
            // later stay unread. userID is a long, so only digits and a possible sign reach the
            // SQL text.
            string sqlText = " Update System_TimeMessage Set  IsRead=1 , ReadDateTime=getDate()  Where ToUserID='" + userID + "' And WakeDateTime<=getDate() ";
            
            BelleRia.Base.ReturnCode ret = base.DataSource.Execute(sqlText, null);

            //推送的消息也设置为已读。
            if (ret.Code > -1)
            {
                // The push call's ReturnCode replaces the update's, so the caller sees the result
                // of the last step that ran.
                ret = new BelleRia.Ado.SystemMobileMsgPush().SetPushMsgReadAllByKind(10, userID);
            }

            return ret;
        }
        /// <summary>
        /// 查询当前用户的消息。
        /// </summary>
        /// <param name="sqlWhere"></param>
        /// <returns></returns>
        public System.Data.DataTable findIMessage(string sqlWhere)
        {
            // Title keeps the first 30 characters and adds "..." when Content is longer, so a
            // 45-character message shows 30 characters plus "...". IsWake and IsRead are returned
            // as display text, not as bits. The left join keeps messages whose sender has no
            // System_Users row, with SendUserName null.
            string sqlText = "Select A.ID,A.WorkID,A.StepID,A.TypeID, case when Len(Content)>30 then Left(Content,30)+'...' else Content End As Title,Content, \n" +
                    " Case When IsWake=1 Then '已提醒' Else '未提醒' End As IsWake, \n" +
                     " Case When IsRead=1 Then '已阅读' Else '未阅读' End As IsRead, \n" +
                     " U.UserName As SendUserName,\n" +
                     " A.WakeDateTime,A.SendDateTime,A.BusinessDateTime,A.ReadDateTime,A.Location From System_TimeMessage A  WITH(NOLOCK) \n" +
                     " Left Join System_Users U  WITH(NOLOCK) ON A.SendUserID=U.UserID \n";
            string userID = string.Empty;
            // Without a session user the filter becomes ToUserID=''; the Top overload uses '0' in
            // that case.
            if (HttpContext.Current.Session["UserID"] != null)
            { userID = HttpContext.Current.Session["UserID"].ToString(); }
            sqlText += " Where A.ToUserID='" + userID + "' \n";
            // sqlWhere is appended right after the ToUserID filter and before Order By, so it must
            // begin with And or Or to give valid SQL.
            if (sqlWhere != null && !sqlWhere.Equals(""))
            {
                sqlText += sqlWhere;
            }
            sqlText += " Order By A.WakeDateTime Desc ";


            DataTable dt = new DataTable();
            base.DataSource.Query(sqlText, null, dt);
            // Rewrites "$BPM$" Location values in place before the table is returned.
            ReBuildLocationValue(dt);
            return dt;
        }
        public System.Data.DataTable findIMessage(string sqlWhere,int Top)
        {
            // Top is applied after sorting by WakeDateTime descending, so Top 5 gives the five
            // latest messages; unlike the other overload, TypeID is not selected.
            string sqlText = "Select Top " + Top + " A.ID,A.WorkID,A.StepID, case when Len(Content)>30 then Left(Content,30)+'...' else Content End As Title,Content, \n" +
                     " Case When IsWake=1 Then '已提醒' Else '未提醒' End As IsWake, \n" +
                     " Case When IsRead=1 Then '已阅读' Else '未阅读' End As IsRead, \n" +
                     " U.UserName As SendUserName,\n" +
                     " A.WakeDateTime,A.SendDateTime,A.BusinessDateTime,A.ReadDateTime,A.Location From System_TimeMessage A  WITH(NOLOCK) \n" +
                     " Left Join System_Users U  WITH(NOLOCK) ON A.SendUserID=U.UserID \n";
            sqlText += " Where A.ToUserID='" + ((HttpContext.Current.Session["UserID"] != null)?HttpContext.Current.Session["UserID"].ToString():"0") + "' \n";
            if (sqlWhere != null && !sqlWhere.Equals(""))
            {
                sqlText += sqlWhere;
            }
            sqlText += " Order By A.WakeDateTime Desc ";


            DataTable dt = new DataTable();
            base.DataSource.Query(sqlText, null, dt);
            ReBuildLocationValue(dt);
            return dt;
        }

        /// <summary>
        /// 点击提醒总数按钮前的动作
        /// </summary>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode SetWakeAll()
        {
            // IsNull treats a null flag as 0, so a row is changed when either flag is unset. The
            // remark is appended to any existing Remark. This uses a strict
            // WakeDateTime<GetDate(), while the other mark-read methods use <=.
            string sqlText = "Update System_TimeMessage \n Set IsWake=1,IsRead=1,ReadDateTime=GetDate(), Remark=IsNull(Remark,'')+'点击提醒总数阅读' \n Where ToUserID='" + ((HttpContext.Current.Session["UserID"] != null) ? HttpContext.Current.Session["UserID"].ToString() : "0") + "'  And WakeDateTime<GetDate() And (IsNull(IsWake,0)=0 OR IsNull(IsRead,0)=0 )";
            BelleRia.Base.ReturnCode ret = base.DataSource.Execute(sqlText, null);
            if (ret.Code > -1)
            {
                // The push update uses SystemUsers.UserID, not the session value used in the SQL
                // above.
                ret = new BelleRia.Ado.SystemMobileMsgPush().SetPushMsgReadAllByKind(10, SystemUsers.UserID);
            }
            return ret;
        }
        /// <summary>
        /// 删除消息
        /// </summary>
        /// <param name="Condition">例如：and ToUserID=22 and ID=2</param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode DelWake(string Condition)
        {
            // Condition is appended after "Where 1=1" in a subquery over alias A, so it must start
            // with "and", as in the example above. An empty Condition matches every row of the
            // table.
            string sqlText = "Delete System_TimeMessage Where ID IN( \nSelect ID From System_TimeMessage A Where 1=1 \n" + Condition + " )\n";
            return base.DataSource.Execute(sqlText, null);
        }
        /// <summary>
        /// 将此提醒框单击。
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode SetWake(Int64 ID)
        {
            // ReadDateTime is set only if still null, so the first read time is kept. The remark
            // gets the current time as style-121 text cut to 20 characters, which keeps the date
            // and the time to the second. Because of the ToUserID filter, an ID owned by another
            // user updates nothing.
            string sqlText = "Update System_TimeMessage \n Set IsWake=1,IsRead=1, ReadDateTime=(Case When ReadDateTime Is Null Then getDate() Else ReadDateTime End) ,Remark=IsNull(Remark,'')+'在总提醒框中删除'+Convert(varchar(20),GetDate(),121) \n Where ToUserID='" + ((HttpContext.Current.Session["UserID"] != null) ? HttpContext.Current.Session["UserID"].ToString() : "0") + "'  And ID=" + ID;
            BelleRia.Base.ReturnCode ret = base.DataSource.Execute(sqlText, null);
            
            //将推送的消息也设置为已读。
            if (ret.Code > -1)
            {
                // Marks the matching push message read, using this message's ID.
                ret = new BelleRia.Ado.SystemMobileMsgPush().SetPushMsgRead(10, ID, SystemUsers.UserID);
            }
            return ret;
        }
        /// <summary>
        /// 读取需要提醒的消息,并且设置成为已提醒
        /// </summary>
        /// <returns></returns>
        public DataTable ReadWakeMessage()
        {
            //读取结果

            StringBuilder sqlText = new StringBuilder();
            // One batch picks the oldest due message not yet woken into @ID, returns it, then sets
            // its IsWake. Each call therefore returns at most one row and the next call moves on
            // to the next due message. When none is due @ID stays null, the select returns nothing
            // and the update is skipped.
            sqlText.Append(
                "declare @ID Int \n" +
                " Select Top 1 @ID=ID \n" +
                " From System_TimeMessage  \n");
            // IsWake=0 skips rows whose IsWake is null, unlike SetWakeAll, which uses IsNull.
            sqlText.Append(" Where ToUserID='" + ((HttpContext.Current.Session["UserID"] != null) ? HttpContext.Current.Session["UserID"].ToString() : "0") + "' And IsWake=0 And WakeDateTime<=getDate() \n");
            sqlText.Append(" Order By WakeDateTime Asc \n");

            // Title is cut at 100 characters here. Because this select runs before the update, the
            // returned IsWake text still shows the unwoken state. SendUserName falls back to a
            // fixed label when no sender row matches.
            sqlText.Append(" Select A.ID,A.StepID,A.WorkID, case when Len(A.Content)>100 then Left(A.Content,100)+'...' else A.Content End As Title,A.Content, \n" +
                           " Case When A.IsWake=1 Then '已提醒' Else '未提醒' End As IsWake, \n" +
                           " Case When A.IsRead=1 Then '已阅读' Else '未阅读' End As IsRead, \n" +
                           " A.WakeDateTime,A.SendDateTime,A.BusinessDateTime,A.ReadDateTime,A.Location,\n" +
                           " Case When B.UserName Is not Null Then B.UserName Else '系统' End As  SendUserName \n" +
                           " From System_TimeMessage A  With(NOLOCK)\n" +
                           " Left Join System_Users B  With(NOLOCK) On SendUserID=B.UserID \n" +
                           "  Where A.ID=@ID \n" +
                           " if @ID is not null \n" +
                           "    Update System_TimeMessage Set IsWake=1 Where ID=@ID  ");

            DataTable dtTimer = new DataTable();
            base.DataSource.Query(sqlText.ToString(), null, dtTimer);
            // Rewrites "$BPM$" Location values in place, as in findIMessage.
            ReBuildLocationValue(dtTimer);
            return dtTimer;
        }

        /// <summary>
        /// 如果表示链接地址中带了"$BPM$"，则重新判断链接的地址。
        /// </summary>
        /// <param name="dt"></param>
        private void ReBuildLocationValue(DataTable dt)
        {
            // The task list is loaded at most once per call, and only when some row carries
            // "$BPM$"; rows with any other Location are left as they are.
            DataTable dtMyTask = null;

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                string location = "";
                // Only an exact "$BPM$" value triggers the rewrite.
                if ("$BPM$".Equals(PublicFuction.CNullToStr(dt.Rows[i]["Location"])))
                {
                    if (dtMyTask == null)
                        dtMyTask = GetMyTask();

                    int inputStepID = PublicFuction.CNullToInt(dt.Rows[i]["StepID"]);
                    bool isNeedChangeToProcess = false;
                    for (int j = 0; j < dtMyTask.Rows.Count; j++)
                    {
                        int taskID = PublicFuction.CNullToInt(dtMyTask.Rows[j]["TaskID"]);
                        int stepID = PublicFuction.CNullToInt(dtMyTask.Rows[j]["StepID"]);
                        // The first task row with the same task ID as the row's WorkID and a
                        // StepID equal to the row's or 0 wins. GetMyTask sorts by StepID
                        // descending, so for a row with WorkID 42 and StepID 7, tasks (42,7) and
                        // (42,0) give pid=7; with only (42,0) present the link gets pid=0.
                        if (taskID == PublicFuction.CNullToInt(dt.Rows[i]["WorkID"]) && (stepID == inputStepID || stepID == 0))
                        {
                            // The link is client script that relies on an IPATH variable existing
                            // on the page that shows it.
                            location = "javascript:window.open(IPATH+'/BPMSite/Forms/Process.aspx?tid=" + taskID + "&pid=" + stepID + "');void(0);";
                            isNeedChangeToProcess = true;
                            break;
                        }
                    }

                    // With no matching open task, for example one already finished or held by
                    // another account, the row links to Read.aspx with only the task ID.
                    if (!isNeedChangeToProcess)
                        location = "javascript:window.open(IPATH+'/BPMSite/Forms/Read.aspx?tid=" + PublicFuction.CNullToStr(dt.Rows[i]["WorkID"]) + "');void(0);";

                    // Rows that found no task are still overwritten, with the read link.
                    dt.Rows[i]["Location"] = location;
                }
            }
        }


        /// <summary>
        /// Returns an empty table with no columns when there is no session user;
        /// ReBuildLocationValue then finds no rows to match and gives every "$BPM$" row the read
        /// link.
        /// </summary>
        private DataTable GetMyTask()
        {
            DataTable dt = new DataTable();
            //得到所有的待办任务
            if (HttpContext.Current.Session["UserID"] != null)
            {
                // Looks up the account for the user ID, then lists unfinished steps of Running
                // tasks that the account owns with no agent, or holds as agent.
                // BPMDBSetting.DBNameSql is put before each table name.
                string sqlQuery = "declare @Account varchar(50) \n";
                sqlQuery += "select @Account=Account from System_Users where UserID=@UserID \n";
                sqlQuery += " SELECT a.TaskID,a.StepID\n";
                sqlQuery += " FROM " + BelleRia.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstProcSteps a  WITH(NOLOCK) INNER JOIN " + BelleRia.BPMWorkFlow.BPMDBSetting.DBNameSql + "BPMInstTasks b  WITH(NOLOCK) ON a.TaskID = b.TaskID WHERE b.State='Running' AND a.FinishAt IS NULL AND ((a.AgentAccount  IS NULL AND a.OwnerAccount=@Account) OR (a.AgentAccount IS NOT NULL AND a.AgentAccount=@Account))  ORDER BY a.StepID DESC";
                ParameterList parTemp = new ParameterList();
                // The session value is passed as a parameter typed as Int.
                parTemp.addParameter("@UserID", SqlDbType.Int, 0, HttpContext.Current.Session["UserID"]);
                DataSource.Query(sqlQuery, parTemp, dt);             

            }
            return dt;
        }

        /// <summary>
        /// 根据主键读取需要提醒的消息
        /// </summary>
        /// <returns></returns>
        public DataTable GetWakeMessage(string ID)
        {
            //读取结果
            string sqlText = "declare @ID Int \n" +
                " Select Top 1 @ID=ID \n" +
                " From System_TimeMessage  \n";
            // Same batch shape as ReadWakeMessage, but it selects by ID for the session user and
            // changes nothing: the final update line is an SQL comment.
            string userID = string.Empty;
            if (HttpContext.Current.Session["UserID"] != null)
            { userID = HttpContext.Current.Session["UserID"].ToString(); }
            // CNullToInt64 turns the text into a number before it enters the SQL. An ID owned by
            // another user leaves @ID null, so no row is returned.
            sqlText += " Where ToUserID='" + userID + "' And ID=" + PublicFuction.CNullToInt64(ID) + " \n";
            sqlText += " Order By WakeDateTime Asc \n" +
                     " Select A.ID,A.StepID,A.WorkID,case when Len(A.Content)>100 then Left(A.Content,100)+'...' else A.Content End As Title,A.Content, \n" +
                     " Case When A.IsWake=1 Then '已提醒' Else '未提醒' End As IsWake, \n" +
                     " Case When A.IsRead=1 Then '已阅读' Else '未阅读' End As IsRead, \n" +
                     " A.WakeDateTime,A.SendDateTime,A.BusinessDateTime,A.ReadDateTime,A.Location,\n" +
                     " Case When B.UserName Is not Null Then B.UserName Else '系统' End As  SendUserName \n" +
                     " From System_TimeMessage A  WITH(NOLOCK) \n" +
                     " Left Join System_Users B  WITH(NOLOCK) On SendUserID=B.UserID \n" +
                     "  Where A.ID=@ID \n" +
                     " --Update System_TimeMessage Set IsWake=0 Where ID=@ID  ";
            DataTable dtTimer = new DataTable();
            base.DataSource.Query(sqlText, null, dtTimer);
            ReBuildLocationValue(dtTimer);
            return dtTimer;
        }

        /// <summary>
        /// 根据主键读取需要提醒的消息,并且设置成为已读
        /// </summary>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode ReadWakeMessage(string ID)
        {
            //读取结果
            string sqlText = "declare @ID Int \n" +
                " Set @ID=" + PublicFuction.CNullToInt64(ID) + " \n";
            string userID = string.Empty;
            if (HttpContext.Current.Session["UserID"] != null)
            { userID = HttpContext.Current.Session["UserID"].ToString(); }
            // Unlike SetWake, this overwrites ReadDateTime even if the message was read before,
            // and it changes only a message that is already due.
            sqlText += " Update System_TimeMessage Set  IsRead=1 , ReadDateTime=getDate()  Where ID=@ID And ToUserID='" + userID + "' And WakeDateTime<=getDate() ";

            BelleRia.Base.ReturnCode ret = base.DataSource.Execute(sqlText, null);

            //如果对应在推送中有一条消息，则将推送中的那条也设置为已读。
            if (ret.Code > -1)
            {
                // Runs whenever Code is above -1, including when the update matched no row.
                ret = new BelleRia.Ado.SystemMobileMsgPush().SetPushMsgRead(10, PublicFuction.CNullToInt64(ID), SystemUsers.UserID);
            }
            
            return ret;
        }

        /// <summary>
        /// 根据主键读取需要提醒的消息,并且设置成为已读
        /// </summary>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode ReadWakeMessage(int stepID)
        {
            //读取结果
            string sqlText = "declare @StepID Int \n" +
                " Set @StepID=" + stepID + " \n";
            string userID = string.Empty;
            if (HttpContext.Current.Session["UserID"] != null)
            { userID = HttpContext.Current.Session["UserID"].ToString(); }
            // Marks read every due message with this StepID for the session user; no push message
            // is updated.
            sqlText += " Update System_TimeMessage Set  IsRead=1 , ReadDateTime=getDate()  Where StepID=@StepID And ToUserID='" + userID + "' And WakeDateTime<=getDate() ";

            return base.DataSource.Execute(sqlText, null);
        }
        /// <summary>
        /// 根据主键读取需要提醒的消息,并且设置成为已读
        /// </summary>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode ReadWakeMessage(int stepID, string toAccount)
        {
            //读取结果
            string sqlText = "declare @StepID Int \n declare @ToUserID Int \n" +
                " Set @StepID=" + stepID + " \n" +
                " select top 1 @ToUserID = UserID from System_Users where Account = @toAccount \n";

            sqlText += " Update System_TimeMessage Set IsRead=1 , ReadDateTime=getDate()  Where StepID=@StepID And ToUserID=@ToUserID And WakeDateTime<=getDate() ";

            ParameterList parTemp = new ParameterList();
            // toAccount.Length throws NullReferenceException for a null account; the parameter
            // size is one more than the text length.
            parTemp.addParameter("@toAccount", SqlDbType.VarChar, toAccount.Length + 1, toAccount);

            // Runs through BPMWorkFlow.BPMDataSource, not the inherited DataSource.
            return BPMWorkFlow.BPMDataSource.Execute(sqlText, parTemp, false);
        }

        public long getNoReadCount()
        {
            // DateTime.MinValue means "no send-time filter", and a null type list excludes
            // nothing.
            return getNoReadCount(null, DateTime.MinValue);
        }
        /// <summary>
        /// 获取未阅读的消息数量
        /// </summary>
        /// <param name="ExceptTypeID">要排除的消息类型</param>
        /// <param name="SendDateTimeBegin">只统计此时间以后的消息</param>
        /// <returns></returns>
        public long getNoReadCount(string ExceptTypeID, DateTime SendDateTimeBegin)
        {
            // Counts unread messages that are already due for SystemUsers.UserID, passed as
            // BigInt.
            string sqlText = " SELECT Count(A.ID) AS Count FROM System_TimeMessage A With(NOLOCK) Where A.ToUserID=@UserID And A.IsRead=0 And A.WakeDateTime<=getDate()  ";
            if (!string.IsNullOrEmpty(ExceptTypeID))
            {
                // ExceptTypeID goes into the SQL as is, so "3,5" gives TypeID not in(3,5).
                sqlText += " and a.TypeID not in(" + ExceptTypeID + ")";
            }
            // Both MinValue and MaxValue mean "no filter"; any other value is compared as the text
            // that ToDateString returns.
            if (SendDateTimeBegin != DateTime.MinValue && SendDateTimeBegin != DateTime.MaxValue)
            {
                sqlText += " and a.SendDateTime>='" + SendDateTimeBegin.ToDateString() + "'";
            }


            DataTable dtTimer = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            base.DataSource.Query(sqlText,pl, dtTimer);
            
            // An empty or missing result gives 0.
            if (dtTimer != null && dtTimer.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt64(dtTimer.Rows[0][0]);
            }
            else
                return 0;
        }

        /// <summary>
        /// 添加一条消息
        /// </summary>
        /// <param name="ToUserID">被通知人</param>
        /// <param name="SendUserID">发送者ID</param>
        /// <param name="Content">消息内容</param>
        /// <param name="Location">链接地址</param>
        /// <param name="TypeID">消息类型</param>
        /// <param name="WorkID">相关主表ID</param>
        /// <param name="WakeDateTime">提醒时间，默认立即大于当前时间</param>
        /// <param name="BusinessDateTime">业务发生时间，默认为当前时间</param>
        /// <param name="Remark">备注</param>
        /// <returns></returns>
        public int add(string ToUserID, string SendUserID, string Content,
            string Location, string TypeID, string WorkID, string WakeDateTime,
            string BusinessDateTime, string Remark)
        {
            // ToUserID is always added; every other field is added only when it has a value, and
            // left-out fields are not sent.
            Parameters.addParameter("@ToUserID", ToUserID);
            if (SendUserID != null && !SendUserID.Equals(""))
            {
                Parameters.addParameter("@SendUserID", SendUserID);
            }
            else
            {
                // A missing SendUserID falls back to the session user; with no session user, no
                // @SendUserID is added.
                string userID = string.Empty;
                if (HttpContext.Current.Session["UserID"] != null)
                { userID = HttpContext.Current.Session["UserID"].ToString(); 
                  Parameters.addParameter("@SendUserID", userID);
                }
            }
            if (Content != null && !Content.Equals(""))
            {
                Parameters.addParameter("@Content", Content);
            }
            if (Location != null && !Location.Equals(""))
            {
                Parameters.addParameter("@Location", Location);
            }
            if (TypeID != null && !TypeID.Equals(""))
            {
                Parameters.addParameter("@TypeID", TypeID);
            }
            if (WorkID != null && !WorkID.Equals(""))
            {
                Parameters.addParameter("@WorkID", WorkID);
            }
            // The raw string is sent, not the parsed date. A string that CStrToDate turns into
            // DateTime.MaxValue is dropped.
            if (WakeDateTime != null && !WakeDateTime.Equals("") && PublicFuction.CStrToDate(WakeDateTime)<DateTime.MaxValue)
            {
                Parameters.addParameter("@WakeDateTime", WakeDateTime);
            }
            if (BusinessDateTime != null && !BusinessDateTime.Equals("") && PublicFuction.CStrToDate(BusinessDateTime) < DateTime.MaxValue)
            {
                Parameters.addParameter("@BusinessDateTime", BusinessDateTime);
            }
            if (Remark != null && !Remark.Equals(""))
            {
                Parameters.addParameter("@Remark", Remark);
            }
            //发送时间默认为当前时间
            Parameters.addParameter("@SendDateTime", System.DateTime.Now.ToString());
            //是否提醒，默认为否
            Parameters.addParameter("@IsWake", SqlDbType.Bit,1, 0);
            //是否阅读,默认为否
            Parameters.addParameter("@IsRead", SqlDbType.Bit, 1,0);

            return submit(BusinessBase.OperatorType.Add, BusinessBase.LoggerType.OnlyEror);
        }

        /// <summary>
        /// 删除一条数据。
        /// </summary>
        /// <param name="TypeID">待办任务的TypeID为TaskID,待审批的为pid</param>
        /// <param name="WorkID">[TypeID]不为空时，为WorkID,相当于业务ID。如果为空，条件为[TypeID]</param>
        /// <returns></returns>
        public int delete(string TypeID, string WorkID)
        {
            // Quotes are doubled, so a'b becomes 'a''b'. A null argument becomes '', which matches
            // only rows whose column equals the empty string.
            Parameters.addConditions("AND", "TypeID='" + (TypeID ?? string.Empty).Replace("'", "''") + "' ");
            Parameters.addConditions("AND", "WorkID='" + (WorkID ?? string.Empty).Replace("'", "''") + "' ");
            return submit(BusinessBase.OperatorType.Delete, LoggerType.OnlyEror);
        }

        /// <summary>
        /// 删除一条数据。
        /// </summary>
        /// <param name="ID">删除条件是ID</param>
        /// <returns></returns>
        public int delete(string ID)
        {
            // ID goes into the SQL as is, so "3,4" gives ID IN (3,4). The ToUserID limit is added
            // only when a session user exists.
            Parameters.addConditions("AND", "ID IN (" + ID + ") \n");
            string userID = string.Empty;
            if (HttpContext.Current.Session["UserID"] != null)
            { userID = HttpContext.Current.Session["UserID"].ToString();
              Parameters.addConditions("AND", "ToUserID=" + userID + " ");
            }
            return submit(BusinessBase.OperatorType.Delete, LoggerType.OnlyEror);
        }

        /// <summary>
        /// 更新一条数据。
        /// </summary>
        /// <param name="SendUserID">发送者ID</param>
        /// <param name="Content">消息内容</param>
        /// <param name="WakeDateTime">提醒时间，默认立即大于当前时间</param>
        /// <param name="BusinessDateTime">业务发生时间，默认为当前时间</param>
        /// <param name="Remark">备注</param>
        /// <param name="TypeID">消息类型</param>
        /// <param name="WorkID">相关主表ID</param>
        /// <returns></returns>
        public int update(string SendUserID, string Content,
           string WakeDateTime, string BusinessDateTime, string Remark,
           string TypeID, string WorkID)
        {
            // Only sender, content, dates and remark can change. Every row whose TypeID and WorkID
            // match is updated; both values are quoted with doubled quotes, as in delete.
            if (SendUserID != null && !SendUserID.Equals(""))
            {
                Parameters.addParameter("@SendUserID", SendUserID);
            }
            else
            {
                string userID = string.Empty;
                if (HttpContext.Current.Session["UserID"] != null)
                {
                    userID = HttpContext.Current.Session["UserID"].ToString();
                    Parameters.addParameter("@SendUserID", userID);
                }
            }
            if (Content != null && !Content.Equals(""))
            {
                Parameters.addParameter("@Content", Content);
            }
            if (WakeDateTime != null && !WakeDateTime.Equals("") && PublicFuction.CStrToDate(WakeDateTime) < DateTime.MaxValue)
            {
                Parameters.addParameter("@WakeDateTime", WakeDateTime);
            }
            if (BusinessDateTime != null && !BusinessDateTime.Equals("") && PublicFuction.CStrToDate(BusinessDateTime) < DateTime.MaxValue)
            {
                Parameters.addParameter("@BusinessDateTime", BusinessDateTime);
            }
            if (Remark != null && !Remark.Equals(""))
            {
                Parameters.addParameter("@Remark", Remark);
            }
            Parameters.addConditions("AND", "TypeID='" + (TypeID ?? string.Empty).Replace("'", "''") + "' ");
            Parameters.addConditions("AND", "WorkID='" + (WorkID ?? string.Empty).Replace("'", "''") + "' ");

            return submit(BusinessBase.OperatorType.Update, LoggerType.OnlyEror);
        }

        /// <summary>
        /// 根据主键读取需要提醒的消息,并且设置成为已读
        /// </summary>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode ReadWakeMessage(int taskID, int stepID)
        {
            //读取结果
            string sqlText = "";
            string userID = string.Empty;
            if (HttpContext.Current.Session["UserID"] != null)
            {
                userID = HttpContext.Current.Session["UserID"].ToString();
            }
            // Marks both flags for the task's messages at this step or at step 0; taskID 42 and
            // stepID 7 give WorkID=42 And StepID in(7,0), the same step-0 rule that
            // ReBuildLocationValue uses.
            sqlText += " Update System_TimeMessage Set IsWake=1, IsRead=1 , ReadDateTime=getDate()  Where WorkID=" + taskID + " And StepID in(" + stepID + ",0)  And ToUserID='" + userID + "' And WakeDateTime<=getDate() ";

            return base.DataSource.Execute(sqlText, null);
        }
        /// <summary>
        /// 批量添加消息.
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode InsertMessage(System.Collections.Hashtable ht)
        {
            // Keys become column names and values become quoted strings with doubled quotes. Both
            // lists are built in one enumeration, so their orders match. Each value is sent as
            // text, so SQL Server converts it to the column type. A null value throws at ToString.
            System.Collections.IDictionaryEnumerator ide = ht.GetEnumerator();

            string columns = string.Empty;
            string data = string.Empty;
            string sql = string.Empty;

            while (ide.MoveNext())
            {
                columns = columns + ide.Key.ToString() + ",";
                data = data + "'" + ide.Value.ToString().Replace("'", "''") + "',";

            }

            columns = columns.TrimEnd(',');

            data = data.TrimEnd(',');

            sql = " insert into System_TimeMessage (" + columns + ") values (" + data + ")";

            return base.DataSource.Execute(sql, null);
        }

    }
}
