<%@ Page Language="C#" MasterPageFile="~/Site.master" CodeFile="SYDALIX/CIP/PartTypeSearch.aspx.cs" Inherits="SYDALIX.CIP.PartTypeSearch" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr>
            <td valign="top">
                <asp:TreeView ID="TreeView1" runat="server" PathSeparator="&#92;" ExpandDepth="0" PopulateNodesFromClient="false" OnTreeNodePopulate="TreeView1_TreeNodePopulate" OnSelectedNodeChanged="TreeView1_SelectedNodeChanged" />
            </td>
            <td valign="top">
                <cip:PrettyDataGrid ID="dgResults" runat="server" AllowSorting="true" OnSortCommand="dgResults_SortCommand" OnItemCommand="dgResults_RowClick" />
            </td>
        </tr>
    </table>
</asp:Content>
