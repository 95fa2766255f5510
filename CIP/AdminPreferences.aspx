<%@ Page Language="C#" MasterPageFile="~/Admin.master" CodeFile="SYDALIX/CIP/AdminPreferences.aspx.cs" Inherits="SYDALIX.CIP.AdminPreferences" %>
<asp:Content ContentPlaceHolderID="AdminContent" runat="server">
    <asp:Label ID="errorBox" runat="server" ForeColor="Red" />
    <asp:Label ID="lblDBUpdateStatus" runat="server" Text="Preferences saved." />

    <table id="emailTable" runat="server">
        <tr>
            <th colspan="3" align="left">Configuration</th>
        </tr>
        <tr>
            <td colspan="3"><asp:CheckBox ID="chkNotification" runat="server" Text="Enable e-mail notification" AutoPostBack="true" OnCheckedChanged="chkNotification_CheckChanged" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblUpdateAlias" runat="server" Text="Update alias" AssociatedControlID="txtUpdateAlias" /></td>
            <td><asp:TextBox ID="txtUpdateAlias" runat="server" /></td>
            <td><asp:RegularExpressionValidator ID="revUpdateAlias" runat="server" ControlToValidate="txtUpdateAlias" ValidationExpression="\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*" EnableClientScript="false" Display="Dynamic" ErrorMessage="Enter a valid e-mail address." /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblInsertAlias" runat="server" Text="Insert alias" AssociatedControlID="txtInsertAlias" /></td>
            <td><asp:TextBox ID="txtInsertAlias" runat="server" /></td>
            <td><asp:RegularExpressionValidator ID="revInsertAlias" runat="server" ControlToValidate="txtInsertAlias" ValidationExpression="\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*" EnableClientScript="false" Display="Dynamic" ErrorMessage="Enter a valid e-mail address." /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblDeleteAlias" runat="server" Text="Delete alias" AssociatedControlID="txtDeleteAlias" /></td>
            <td><asp:TextBox ID="txtDeleteAlias" runat="server" /></td>
            <td><asp:RegularExpressionValidator ID="revDeleteAlias" runat="server" ControlToValidate="txtDeleteAlias" ValidationExpression="\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*" EnableClientScript="false" Display="Dynamic" ErrorMessage="Enter a valid e-mail address." /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblAssignTempNotify" runat="server" Text="Notify when a temporary part is assigned" AssociatedControlID="chkAssignTempNotify" /></td>
            <td colspan="2"><asp:CheckBox ID="chkAssignTempNotify" runat="server" /></td>
        </tr>
        <tr>
            <td colspan="3">
                <asp:Button ID="btnUpdate" runat="server" Text="Save" OnClick="btnUpdate_Click" />
                <asp:Button ID="btnCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnCancel_Click" />
            </td>
        </tr>
        <tr>
            <td>Import/export separator</td>
            <td colspan="2">
                <asp:DropDownList ID="importExportSeparatorDropDownList" runat="server">
                    <asp:ListItem Value="," Text="Comma (,)" />
                    <asp:ListItem Value=";" Text="Semicolon (;)" />
                    <asp:ListItem Value="|" Text="Pipe (|)" />
                </asp:DropDownList>
                <asp:Button ID="importExportSeparatorButton" runat="server" Text="Save" CausesValidation="false" OnClick="importExportSeparatorButton_Click" />
            </td>
        </tr>
        <tr>
            <td colspan="3">
                <table>
                    <tr>
                        <th colspan="4" align="left">Manufacturer Part Status</th>
                    </tr>
                    <tr>
                        <td colspan="4"><asp:CheckBox ID="mfrStatusEnableCheckBox" runat="server" Text="Enable manufacturer part status" AutoPostBack="true" OnCheckedChanged="mfrStatusEnableCheckBox_CheckedChanged" /></td>
                    </tr>
                    <tr>
                        <td colspan="4">Field: <asp:DropDownList ID="mfrStatusFieldDropDownList" runat="server" /></td>
                    </tr>
                    <tr>
                        <td>Red</td>
                        <td>Green</td>
                        <td>Blue</td>
                        <td>Yellow</td>
                    </tr>
                    <tr>
                        <td><asp:ListBox ID="mfrRedStatusListBox" runat="server" Rows="5" /></td>
                        <td><asp:ListBox ID="mfrGreenStatusListBox" runat="server" Rows="5" /></td>
                        <td><asp:ListBox ID="mfrBlueStatusListBox" runat="server" Rows="5" /></td>
                        <td><asp:ListBox ID="mfrYellowStatusListBox" runat="server" Rows="5" /></td>
                    </tr>
                    <tr>
                        <td><asp:Button ID="mfrRedStatusRemoveButton" runat="server" Text="Remove" CausesValidation="false" OnClick="mfrRedStatusRemoveButton_Click" /></td>
                        <td><asp:Button ID="mfrGreenStatusRemoveButton" runat="server" Text="Remove" CausesValidation="false" OnClick="mfrGreenStatusRemoveButton_Click" /></td>
                        <td><asp:Button ID="mfrBlueStatusRemoveButton" runat="server" Text="Remove" CausesValidation="false" OnClick="mfrBlueStatusRemoveButton_Click" /></td>
                        <td><asp:Button ID="mfrYellowStatusRemoveButton" runat="server" Text="Remove" CausesValidation="false" OnClick="mfrYellowStatusRemoveButton_Click" /></td>
                    </tr>
                    <tr>
                        <td><asp:TextBox ID="mfrRedStatusTextBox" runat="server" /> <asp:Button ID="mfrRedStatusAddButton" runat="server" Text="Add" CausesValidation="false" OnClick="mfrRedStatusAddButton_Click" /></td>
                        <td><asp:TextBox ID="mfrGreenStatusTextBox" runat="server" /> <asp:Button ID="mfrGreenStatusAddButton" runat="server" Text="Add" CausesValidation="false" OnClick="mfrGreenStatusAddButton_Click" /></td>
                        <td><asp:TextBox ID="mfrBlueStatusTextBox" runat="server" /> <asp:Button ID="mfrBlueStatusAddButton" runat="server" Text="Add" CausesValidation="false" OnClick="mfrBlueStatusAddButton_Click" /></td>
                        <td><asp:TextBox ID="mfrYellowStatusTextBox" runat="server" /> <asp:Button ID="mfrYellowStatusAddButton" runat="server" Text="Add" CausesValidation="false" OnClick="mfrYellowStatusAddButton_Click" /></td>
                    </tr>
                    <tr>
                        <td colspan="4">
                            <asp:Button ID="mfrStatusSaveButton" runat="server" Text="Save" CausesValidation="false" OnClick="mfrStatusSaveButton_Click" />
                            <asp:Button ID="mfrStatusCancelButton" runat="server" Text="Cancel" CausesValidation="false" OnClick="mfrStatusCancelButton_Click" />
                            <asp:Label ID="mfrStatusErrorLabel" runat="server" />
                        </td>
                    </tr>
                </table>
            </td>
        </tr>
    </table>

    <table id="userfieldsTable" runat="server">
        <tr>
            <th align="left">User Fields</th>
        </tr>
        <tr>
            <td>Table: <asp:DropDownList ID="ddlUserFieldTables" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlUserFieldTables_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td>
                <asp:DataGrid ID="userfields_dg" runat="server" AutoGenerateColumns="false">
                    <Columns>
                        <asp:TemplateColumn HeaderText="Column">
                            <ItemTemplate><asp:Label ID="lblColumnID" runat="server" Text='<%# Eval("ColumnID") %>' /></ItemTemplate>
                        </asp:TemplateColumn>
                        <asp:TemplateColumn HeaderText="Shown">
                            <ItemTemplate><asp:CheckBox ID="chkIsShown" runat="server" Checked='<%# Eval("IsShown") %>' /></ItemTemplate>
                        </asp:TemplateColumn>
                        <asp:TemplateColumn HeaderText="Display Name">
                            <ItemTemplate><asp:TextBox ID="txtDisplayName" runat="server" Text='<%# Eval("DisplayName") %>' /></ItemTemplate>
                        </asp:TemplateColumn>
                        <asp:TemplateColumn HeaderText="Type">
                            <ItemTemplate>
                                <asp:DropDownList ID="typeDropDownList" runat="server" SelectedValue='<%# Eval("IsLink") %>'>
                                    <asp:ListItem Value="text" Text="Text" />
                                    <asp:ListItem Value="link" Text="Link" />
                                </asp:DropDownList>
                            </ItemTemplate>
                        </asp:TemplateColumn>
                    </Columns>
                </asp:DataGrid>
            </td>
        </tr>
        <tr>
            <td>
                <asp:Button ID="btnUserFieldSave" runat="server" Text="Save" OnClick="btnUserFieldSave_Click" />
                <asp:Button ID="btnUserFieldCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnUserFieldCancel_Click" />
            </td>
        </tr>
    </table>

    <table id="incrementalPNTable" runat="server">
        <tr>
            <th colspan="2" align="left">Part Numbers</th>
        </tr>
        <tr>
            <td colspan="2"><asp:CheckBox ID="pnEnabledCheckBox" runat="server" Text="Incremental part numbers" OnCheckedChanged="pnEnabledCheckBox_CheckedChanged" /></td>
        </tr>
        <tr>
            <td>Prefix</td>
            <td><asp:TextBox ID="pnPrefixTextBox" runat="server" /></td>
        </tr>
        <tr>
            <td>Width</td>
            <td><asp:TextBox ID="pnWidthTextBox" runat="server" /></td>
        </tr>
        <tr>
            <td colspan="2">
                <asp:Button ID="updatePNConfig" runat="server" Text="Save" CausesValidation="false" OnClick="updatePNConfig_Click" />
                <asp:Button ID="cancelPNConfig" runat="server" Text="Cancel" CausesValidation="false" OnClick="cancelPNConfig_Click" />
            </td>
        </tr>
        <tr>
            <td>Part number sort</td>
            <td>
                <asp:DropDownList ID="pnSortOrderDropDownList" runat="server">
                    <asp:ListItem Value="Ascending" Text="Ascending" />
                    <asp:ListItem Value="Descending" Text="Descending" />
                </asp:DropDownList>
                <asp:Button ID="pnSortOrderButton" runat="server" Text="Save" CausesValidation="false" OnClick="pnSortOrderButton_Click" />
            </td>
        </tr>
    </table>

</asp:Content>
