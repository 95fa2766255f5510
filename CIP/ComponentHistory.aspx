<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        historyGrid.DataSource = SYDALIX.CIP.Global.dbAdapter.GetComponentPartHistory(Request.QueryString["componentpn"]);
        historyGrid.DataBind();
    }
</script>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:GridView ID="historyGrid" runat="server" />
</asp:Content>
