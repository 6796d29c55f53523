/*
 * Exercises the reminder-message class inside a simulated page request, signed in as a seeded
 * user. It checks both the values its methods return and the rows they leave in System_TimeMessage
 * and System_MobileMsgPush. Each test uses its own user IDs (2001 to 2006), so rows seeded by one
 * test do not enter another test's counts. Calls run in sequence on one instance, so later results
 * such as unread counts depend on what earlier calls in the same request changed.
 */
using System;
using System.Collections;
using System.Data;
using BelleRia.Ado;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>Reminder messages of the signed-in user.</summary>
    [Collection("Web")]
    public class TimeMessageTests
    {
        /// <summary>
        /// Holds 31 characters, one more than the 30 the list view keeps: the listed Title is the
        /// first 30 characters plus "...", while the wake read returns the text whole.
        /// </summary>
        private const string Long = "0123456789012345678901234567890";

        [Fact]
        public void AReminderIsAddedListedWokenOnceReadAndCounted()
        {
            Seed.Insert("Main", "System_Users", "UserID, UserName, Account", "2001, N'提醒人', 'u2001'");
            // Expected order is add's result, the list row, the first wake read, a second wake
            // read finding 0 rows, then unread count 1, the read code 100, and unread count 0
            // after reading.
            Assert.Equal("100 | 012345678901234567890123456789...,提醒人,未提醒,未阅读,msg.aspx | " + Long + ",未提醒 0 | 1 100 0",
                Web.Get("/Main/Message.aspx", () =>
            {
                int added = new SystemTimeMessage().add("2001", "", Long, "msg.aspx", "5", "2001", "", "", "备注");
                SystemTimeMessage m = new SystemTimeMessage();
                DataTable list = m.findIMessage(" AND A.TypeID = 5");
                // The first wake read still shows the message as not yet reminded, yet it leaves
                // the row woken, so the next wake read returns no rows.
                string woken = Seed.Text(m.ReadWakeMessage(), "Title", "IsWake");
                int again = m.ReadWakeMessage().Rows.Count;
                long unread = m.getNoReadCount();
                return added + " | " + Seed.Text(list, "Title", "SendUserName", "IsWake", "IsRead", "Location") + " | " + woken + " " + again + " | " +
                    unread + " " + m.ReadWakeMessage(list.Rows[0]["ID"].ToString()).Code + " " + m.getNoReadCount();
            }, "UserID", 2001L));
            // After the wake and read calls, the stored row has both flags set, and the sender,
            // recipient and work ID are 2001 as passed to add.
            Assert.Equal("2001,2001,5,2001,True,True,备注", Seed.Text("Main", "SELECT ToUserID, SendUserID, TypeID, WorkID, IsWake, IsRead, Remark FROM System_TimeMessage WHERE ToUserID = 2001"));
        }

        [Fact]
        public void UnreadCountsLeaveOutTypesAndOlderMessagesAndAllIsMarkedAtOnce()
        {
            // User 2003 gets one type-2 message already due (wake in 2000) and one due only in
            // 2999, plus two push rows of different kinds that show which kind read-all marks.
            Db.Execute("Main", "INSERT INTO System_TimeMessage (ToUserID, TypeID, Content, SendDateTime, WakeDateTime, IsWake, IsRead) " +
                "VALUES (2003, 2, N'乙', '2025-06-01', '2000-01-01', 0, 0), (2003, 1, N'未到', '2025-06-01', '2999-01-01', 0, 0) " +
                "INSERT INTO System_MobileMsgPush (Kind, BusinessID, UserID, IsRead) VALUES (10, 1, 2003, 0), (11, 1, 2003, 0)");
            Assert.Equal("100 2 1 1 100 0 100", Web.Get("/Main/Message.aspx", () =>
            {
                SystemTimeMessage m = new SystemTimeMessage();
                // The apostrophe in Content checks that the insert keeps the quote intact; the
                // send date of 2026-01-01 puts this row after the date filter below.
                int inserted = m.InsertMessage(new Hashtable { { "ToUserID", "2003" }, { "TypeID", "1" }, { "Content", "O'Neil" },
                    { "SendDateTime", "2026-01-01" }, { "WakeDateTime", "2000-01-01" } }).Code;
                // The first count is 2: the due type-2 row and the inserted one, but not the
                // future one. Leaving out type "2" gives 1, and the 2025-12-31 date filter also
                // gives 1, the inserted row. After read-all the count is 0.
                return string.Join(" ", inserted, m.getNoReadCount(), m.getNoReadCount("2", DateTime.MinValue), m.getNoReadCount("", new DateTime(2025, 12, 31)),
                    m.ReadAllWakeMessage(2003).Code, m.getNoReadCount(), m.SetWakeAll().Code);
            }, "UserID", 2003L));
            // Read-all wakes and reads the due rows and writes the remark; the future row stays
            // untouched, and only the kind-10 push row is marked read.
            Assert.Equal("乙,True,True,点击提醒总数阅读;未到,False,False,;O'Neil,True,True,点击提醒总数阅读|10,1;11,0", Seed.Text("Main",
                "SELECT Content, IsWake, IsRead, Remark FROM System_TimeMessage WHERE ToUserID = 2003 ORDER BY ID") + "|" +
                Seed.Text("Main", "SELECT Kind, IsRead FROM System_MobileMsgPush WHERE UserID = 2003 ORDER BY Kind"));
        }

        [Fact]
        public void MessagesAreWokenReadUpdatedAndDeletedOneByOne()
        {
            Seed.Insert("Main", "System_Users", "UserID, UserName, Account", "2004, 'r', 'u2004'");
            // Row purposes: 2041 for the single-message calls; 2042 and 2043 read by number; 2044
            // to 2046 read by work 44 with step 7; 2047 updated; 2048 to 2050 deleted (2050
            // belongs to user 2005); 2051 deleted by filter.
            Seed.Insert("Main", "System_TimeMessage", "ID, ToUserID, TypeID, WorkID, StepID, Content, WakeDateTime", "2041, 2004, 3, 41, 1, N'单条', '2999-01-01'",
                "2042, 2004, 3, 42, 42, '', '2000-01-01'", "2043, 2004, 3, 43, 43, '', '2000-01-01'", "2044, 2004, 3, 44, 0, '', '2000-01-01'", "2045, 2004, 3, 44, 7, '', '2000-01-01'",
                "2046, 2004, 3, 44, 8, '', '2000-01-01'", "2047, 2004, 4, 47, 0, N'待改', '2000-01-01'", "2048, 2004, 4, 48, 0, '', '2000-01-01'",
                "2049, 2004, 4, 49, 0, '', '2000-01-01'", "2050, 2005, 4, 50, 0, N'别人', '2000-01-01'", "2051, 2004, 4, 51, 0, '', '2000-01-01'");
            Db.Execute("Main", "INSERT INTO System_MobileMsgPush (Kind, BusinessID, UserID, IsRead) VALUES (10, 2041, 2004, 0), (10, 2042, 2004, 0)");
            // Each of the nine calls returns 100, including the delete of 2050, whose row
            // survives.
            Assert.Equal("单条 2041,单条 | 100 100 100 100 100 100 100 100 100", Web.Get("/Main/Message.aspx", () =>
            {
                SystemTimeMessage m = new SystemTimeMessage();
                string top = Seed.Text(m.findIMessage("", 1), "Content") + " " + Seed.Text(m.GetWakeMessage("2041"), "ID", "Title");
                // ReadWakeMessage(44, 7) reaches 2044 (step 0) and 2045 (step 7) but not 2046
                // (step 8).
                return top + " | " + string.Join(" ", m.SetWake(2041).Code, m.ReadWakeMessage(42).Code, m.ReadWakeMessage(43, "u2004").Code, m.ReadWakeMessage(44, 7).Code,
                    new SystemTimeMessage().update("", "已改", "2001-01-01", "", "", "4", "47"), new SystemTimeMessage().delete("4", "48"),
                    new SystemTimeMessage().delete("2049"), new SystemTimeMessage().delete("2050"), m.DelWake(" AND A.ID = 2051").Code);
            }, "UserID", 2004L));
            // Rows 2048, 2049 and 2051 are gone, and 2050 of user 2005 is kept. The update set the
            // content and sender 2004. SetWake marked push row 2041 read, while
            // ReadWakeMessage(42) left push row 2042 unread.
            Assert.Equal("2041,True,True,;2042,False,True,;2043,False,True,;2044,True,True,;2045,True,True,;2046,False,False,;2047,False,False,已改2004;2050,False,False,|10,2041,1;10,2042,0",
                Seed.Text("Main", "SELECT ID, IsWake, IsRead, CASE WHEN TypeID = 4 THEN Content + CONVERT(varchar(10), SendUserID) ELSE '' END FROM System_TimeMessage " +
                "WHERE ToUserID IN (2004, 2005) ORDER BY ID") + "|" + Seed.Text("Main", "SELECT Kind, BusinessID, IsRead FROM System_MobileMsgPush WHERE UserID = 2004 ORDER BY BusinessID"));
        }

        [Fact]
        public void BpmLocationsBecomeTheProcessOrReadLinkAndTheTypesComeFromParameters()
        {
            Seed.Insert("Main", "System_Users", "UserID, UserName, Account", "2006, 'a', 'u2006'");
            // Task 61 is running and step 611 belongs to the user. Task 62 is running, but the
            // message's step 999 has no row. Task 63 is approved.
            Seed.Insert("Main", "BPMInstTasks", "TaskID, State", "61, 'Running'", "62, 'Running'", "63, 'Approved'");
            Seed.Insert("Main", "BPMInstProcSteps", "StepID, TaskID, OwnerAccount, AgentAccount", "611, 61, 'u2006', NULL", "621, 62, 'x', 'u2006'", "631, 63, 'u2006', NULL");
            Db.Execute("Main", "INSERT INTO System_TimeMessage (ToUserID, WorkID, StepID, Location, WakeDateTime) VALUES " +
                "(2006, 61, 611, '$BPM$', '2000-01-03'), (2006, 62, 999, '$BPM$', '2000-01-02'), (2006, 63, 631, '$BPM$', '2000-01-01') " +
                "INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValue) VALUES (121, 2, '3'), (2050, 1, ' 9 ')");
            // The running task with the user's own step gets the Process link with tid and pid;
            // the others get the Read link with tid only. Rows come out newest wake date first.
            // Both type values come from parameter rows, the second one trimmed.
            Assert.Equal("javascript:window.open(IPATH+'/BPMSite/Forms/Process.aspx?tid=61&pid=611');void(0);;" +
                "javascript:window.open(IPATH+'/BPMSite/Forms/Read.aspx?tid=62');void(0);;javascript:window.open(IPATH+'/BPMSite/Forms/Read.aspx?tid=63');void(0); 3 9",
                Web.Get("/Main/Message.aspx", () => Seed.Text(new SystemTimeMessage().findIMessage(""), "Location") + " " +
                    SystemTimeMessage.TimeMessageType + " " + SystemTimeMessage.ZxzgTixingType, "UserID", 2006L));
        }
    }
}
