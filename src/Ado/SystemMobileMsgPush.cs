/*
 * Marks a user's push messages as read: either every unread message of one kind, or the unread
 * ones of one kind for one business record. ReadDateTime is taken from the database server's
 * clock. The IsRead=0 filter keeps the ReadDateTime of rows that are already read, so a repeated
 * call changes nothing. Both methods return DataSource.Execute's ReturnCode unchanged.
 */
using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>
    /// 手机推送消息 System_MobileMsgPush
    /// </summary>
    public class SystemMobileMsgPush
    {
        /// <summary>
        /// 用户某类推送消息全部设为已读
        /// </summary>
        public ReturnCode SetPushMsgReadAllByKind(int kind, long userID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Kind", SqlDbType.Int, 0, kind);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            return DataSource.Execute("UPDATE System_MobileMsgPush SET IsRead=1,ReadDateTime=GETDATE() WHERE Kind=@Kind AND UserID=@UserID AND IsRead=0", pl);
        }

        /// <summary>
        /// 用户某类某业务的推送消息设为已读
        /// </summary>
        public ReturnCode SetPushMsgRead(int kind, long businessID, long userID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Kind", SqlDbType.Int, 0, kind);
            pl.addParameter("@BusinessID", SqlDbType.BigInt, 0, businessID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            return DataSource.Execute("UPDATE System_MobileMsgPush SET IsRead=1,ReadDateTime=GETDATE() WHERE Kind=@Kind AND BusinessID=@BusinessID AND UserID=@UserID AND IsRead=0", pl);
        }
    }
}
