<%@ Page Language="C#" MasterPageFile="~/Site.master" Src="changePassword.aspx.cs" Inherits="ChangePassword" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ChangePassword ID="ChangePasswordUser" runat="server" />
</asp:Content>
