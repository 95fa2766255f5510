<%@ Page Language="C#" MasterPageFile="~/Admin.master" Src="SYDALIX/CIP/AdminRules.aspx.cs" Inherits="SYDALIX.CIP.AdminRules" %>
<asp:Content ContentPlaceHolderID="AdminContent" runat="server">
    <asp:Repeater ID="rBuildRules" runat="server">
        <HeaderTemplate>
            <table>
                <tr>
                    <th>Rule ID</th>
                    <th>Table</th>
                    <th>Field</th>
                    <th></th>
                </tr>
        </HeaderTemplate>
        <ItemTemplate>
                <tr>
                    <td><%# GetDataColumn(Container.DataItem, "RuleID") %></td>
                    <td><%# GetDataColumn(Container.DataItem, "RuleTable") %></td>
                    <td><%# GetDataColumn(Container.DataItem, "RuleField") %></td>
                    <td>
                        <input type="submit" name="cmdEdit_<%# GetDataColumn(Container.DataItem, "RuleID") %>" value="Edit" />
                        <input type="submit" name="cmdDelete_<%# GetDataColumn(Container.DataItem, "RuleID") %>" value="Delete" />
                    </td>
                </tr>
        </ItemTemplate>
        <FooterTemplate>
            </table>
        </FooterTemplate>
    </asp:Repeater>
    <input type="submit" name="cmdNew" value="New Rule" />

    <asp:TextBox ID="txtRuleID" runat="server" Text="-1" style="display:none;" />
    <asp:TextBox ID="txtNumBlocks" runat="server" Text="1" style="display:none;" />

    <table id="Table1" runat="server" style='<%# RuleDetailsStyle %>'>
        <tr>
            <th colspan="2"><asp:Literal ID="litRuleID" runat="server" /></th>
        </tr>
        <tr>
            <th>Table:</th>
            <td><asp:DropDownList ID="ddlRuleTable" runat="server" AutoPostBack="true" /></td>
        </tr>
        <tr>
            <th>Field:</th>
            <td><asp:Literal ID="litRuleField" runat="server" EnableViewState="false" /></td>
        </tr>
        <tr>
            <th>Block Delimiter:</th>
            <td><asp:DropDownList ID="ddlBlockDelim" runat="server" /></td>
        </tr>
        <tr>
            <td colspan="2">
                <table>
                    <asp:Literal ID="litRuleDetails" runat="server" EnableViewState="false" />
                </table>
            </td>
        </tr>
        <tr>
            <td colspan="2">
                <asp:Button ID="cmdUpdate" runat="server" Text="Update" />
                <asp:Button ID="cmdCancel" runat="server" Text="Cancel" />
            </td>
        </tr>
    </table>
</asp:Content>
