<%@ Page Language="C#" MasterPageFile="~/Site.master" Src="SYDALIX/CIP/ComponentManufacturerAssociationHistory.aspx.cs" Inherits="SYDALIX.CIP.ComponentManufacturerAssociationHistory" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr>
            <td>
                <asp:Button ID="backButton" runat="server" Text="Back" OnClick="backButton_Click" />
                <asp:LinkButton ID="componentHistoryLinkButton" runat="server" Text="Component History" OnClick="componentHistoryLinkButton_Click" />
            </td>
        </tr>
        <tr>
            <td>
                <asp:GridView ID="componentHistoryGridView" runat="server" />
            </td>
        </tr>
    </table>
</asp:Content>
