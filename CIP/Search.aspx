<%@ Page Language="C#" MasterPageFile="~/Site.master" Src="SYDALIX/CIP/Search.aspx.cs" Inherits="SYDALIX.CIP.Search" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr>
            <td><asp:Label ID="lblSearchTable" runat="server" Text="Table" /></td>
            <td>
                <asp:DropDownList ID="SearchTable" runat="server" AutoPostBack="true" OnSelectedIndexChanged="SearchTable_SelectedIndexChanged" />
                <ajaxToolkit:ListSearchExtender ID="SearchTable_ListSearchExtender" runat="server" TargetControlID="SearchTable" />
            </td>
        </tr>
        <tr>
            <td colspan="2"><asp:PlaceHolder ID="SearchControls" runat="server" EnableViewState="false" /></td>
        </tr>
        <tr>
            <td colspan="2">
                <asp:Button ID="cmdAddRow" runat="server" Text="Add Row" />
                <asp:Button ID="cmdRemoveRow" runat="server" Text="Remove Row" />
            </td>
        </tr>
        <tr>
            <td colspan="2"><asp:CheckBox ID="cbAdditional" runat="server" AutoPostBack="true" Text="Additional fields" /></td>
        </tr>
        <tr <asp:Literal ID="litAdditionalVisibility" runat="server" />>
            <td colspan="2">
                <asp:PlaceHolder ID="AdditionalControls" runat="server" />
                <asp:Button ID="cmdAddField" runat="server" Text="Add Field" />
                <asp:Button ID="cmdRemoveField" runat="server" Text="Remove Field" />
            </td>
        </tr>
        <tr>
            <td colspan="2">
                <asp:Button ID="cmdSearch" runat="server" Text="Search" OnClick="SearchDb" />
                <asp:Button ID="clearSearchButton" runat="server" Text="Clear Search" OnClick="clearSearchButton_Click" />
            </td>
        </tr>
    </table>
    <table>
        <tr>
            <td><asp:Label ID="savedQueryTypeLabel" runat="server" Text="Saved searches" /></td>
            <td>
                <asp:DropDownList ID="savedQueryTypeDropDownList" runat="server" AutoPostBack="true" OnSelectedIndexChanged="savedQueryTypeDropDownList_SelectedIndexChanged">
                    <asp:ListItem Text="Personal" Value="personal" />
                    <asp:ListItem Text="Global" Value="global" />
                </asp:DropDownList>
            </td>
        </tr>
        <tr>
            <td><asp:Label ID="savedQuerysLabel" runat="server" Text="Search" /></td>
            <td>
                <asp:DropDownList ID="savedQueriesDropDownList" runat="server" AutoPostBack="true" OnSelectedIndexChanged="savedQueriesDropDownList_SelectedIndexChanged" />
                <ajaxToolkit:ListSearchExtender ID="savedQuerysListSearchExtender" runat="server" TargetControlID="savedQueriesDropDownList" />
                <asp:Button ID="deleteSavedQueryButton" runat="server" Text="Delete" OnClick="deleteSavedQueryButton_Click" />
                <asp:Button ID="makeDefaultSavedQueryButton" runat="server" Text="Make Default" OnClick="makeDefaultSavedQueryButton_Click" />
                <asp:Button ID="clearDefaultSavedQueryButton" runat="server" Text="Clear Default" OnClick="clearDefaultSavedQueryButton_Click" />
            </td>
        </tr>
        <tr>
            <td><asp:Label ID="searchNameLabel" runat="server" Text="Name" /></td>
            <td>
                <asp:TextBox ID="searchNameTextBox" runat="server" />
                <asp:RequiredFieldValidator ID="searchNameRequiredFieldValidator" runat="server" ControlToValidate="searchNameTextBox" ValidationGroup="save" ErrorMessage="A name is required" />
                <asp:Label ID="searchGlobalLabel" runat="server" Text="Global" Visible="false" />
                <asp:CheckBox ID="searchGlobalCheckBox" runat="server" Visible="false" />
                <asp:Button ID="saveQueryButton" runat="server" Text="Save" ValidationGroup="save" OnClick="saveQueryButton_Click" />
            </td>
        </tr>
    </table>
    <asp:HiddenField ID="searchExistsModalKey" runat="server" />
    <ajaxToolkit:ModalPopupExtender ID="searchExistsModalPopupExtender" runat="server" TargetControlID="searchExistsModalKey" PopupControlID="searchExistsModalPanel" />
    <asp:Panel ID="searchExistsModalPanel" runat="server">
        A saved search with this name exists. Overwrite it?
        <asp:Button ID="modalCancelButton" runat="server" Text="Cancel" OnClick="modalCancelButton_Click" />
        <asp:Button ID="mdoalOverwriteButton" runat="server" Text="Overwrite" OnClick="mdoalOverwriteButton_Click" />
    </asp:Panel>
    <table>
        <tr>
            <td>
                <asp:Button ID="cmdExport" runat="server" Text="Export" Enabled="false" OnClick="ExportSearchResults" />
                <asp:CheckBox ID="cbExcel" runat="server" Text="Excel" Enabled="false" />
            </td>
        </tr>
    </table>
    <cip:PrettyDataGrid ID="dgResults" runat="server" AllowSorting="true" OnSortCommand="SortResults" OnItemCommand="ItemClick" />
</asp:Content>
