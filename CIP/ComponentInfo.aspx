<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        partGrid.DataSource = SYDALIX.CIP.Global.dbAdapter.GetComponentPart(Request.QueryString["originalpartnumber"], Request.QueryString["table"]);
        partGrid.DataBind();
    }
</script>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:GridView ID="partGrid" runat="server" />
</asp:Content>
