<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="BelleRia" %>
<%@ Import Namespace="BelleRia.Base" %>
<%@ Import Namespace="BelleRia.Ado" %>
<%@ Import Namespace="BelleRia.Matrix" %>
<script runat="server">
    // Signs in the user of ?user=N, puts in the few rows it shows, and shows the library's answers.
    protected void Page_Load(object sender, EventArgs e)
    {
        long userID = PublicFuction.CNullToInt64(Request.QueryString["user"]);
        if (userID <= 0) userID = 1;
        Session["UserID"] = userID;

        ParameterList pl = new ParameterList();
        pl.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
        DataSource.Execute("IF NOT EXISTS (SELECT 1 FROM System_RoleUser WHERE RoleID=1 AND UserID=@UserID) INSERT INTO System_RoleUser (RoleID,UserID) VALUES (1,@UserID) \n" +
            "IF NOT EXISTS (SELECT 1 FROM System_RoleRight WHERE RoleID=1 AND MenuID='Example01') INSERT INTO System_RoleRight (RoleID,MenuID,MenuRight) VALUES (1,'Example01','11000')", pl);

        SystemTimeMessage messages = new SystemTimeMessage();
        if (messages.getNoReadCount() == 0)
        {
            new SystemTimeMessage().add(userID.ToString(), "", "欢迎使用示例页面", "", "1", "1", "", "", "");
        }

        MatrixHandle matrices = new MatrixHandle();
        if (matrices.GetMatrixList("示例矩阵") == "[]")
        {
            string mid = "", msg;
            matrices.ModifyMatrixName("示例矩阵", 1, ref mid, out msg);
        }

        AuthorizationNoMsg rights = new AuthorizationNoMsg("Example01");
        Rights.Text = "Read=" + rights.Read + " Modify=" + rights.Modify + " Add=" + rights.Add + " Delete=" + rights.Delete;
        Unread.Text = new SystemTimeMessage().getNoReadCount().ToString();
        Matrices.Text = Server.HtmlEncode(matrices.GetMatrixList(""));
    }
</script>
<html>
<head><title>BelleRia example</title></head>
<body>
    <h1>User <%= Session["UserID"] %></h1>
    <p>Rights on menu Example01: <asp:Literal ID="Rights" runat="server" /></p>
    <p>Unread reminders: <asp:Literal ID="Unread" runat="server" /></p>
    <p>Matrices: <asp:Literal ID="Matrices" runat="server" /></p>
</body>
</html>
