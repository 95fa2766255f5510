<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["action"] == "logout")
        {
            FormsAuthentication.SignOut();
            Session.Abandon();
            Response.Redirect(FormsAuthentication.LoginUrl, true);
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CIP - Sign In</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Login ID="LoginUser" runat="server" DestinationPageUrl="~/Search.aspx" />
    </form>
</body>
</html>
