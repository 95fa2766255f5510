<%@ Page Language="C#" MasterPageFile="~/Site.master" Src="SYDALIX/CIP/AdvancedExport.aspx.cs" Inherits="SYDALIX.CIP.AdvancedExport" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr>
            <td>BOM file (.csv):</td>
            <td>
                <asp:FileUpload ID="fileUpload" runat="server" />
                <asp:Button ID="uploadBtn" runat="server" Text="Upload" OnClick="uploadBtn_Click" />
                <asp:Button ID="clearUploadButton" runat="server" Text="Clear" OnClick="clearUploadButton_Click" />
            </td>
        </tr>
        <tr>
            <td colspan="2"><asp:Label ID="bomErrorLbl" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="primaryKeyFieldLabel" runat="server" Text="Part number column:" Enabled="false" /></td>
            <td><asp:DropDownList ID="partNumberFieldDDL" runat="server" Enabled="false" /></td>
        </tr>
        <tr>
            <td>Fields to add:</td>
            <td><asp:PlaceHolder ID="AdditionalControls" runat="server" /></td>
        </tr>
        <tr>
            <td></td>
            <td>
                <asp:Button ID="cmdAddField" runat="server" Text="Add Field" Enabled="false" />
                <asp:Button ID="cmdRemoveField" runat="server" Text="Remove Field" />
            </td>
        </tr>
        <tr>
            <td colspan="2"><asp:Label ID="configErrorLbl" runat="server" /></td>
        </tr>
        <tr>
            <td></td>
            <td>
                <asp:Button ID="updateBomBtn" runat="server" Text="Update BOM" OnClick="updateBomBtn_Click" />
                <asp:Button ID="cmdExport" runat="server" Text="Export" OnClick="ExportSearchResults" />
                <asp:CheckBox ID="cbExcel" runat="server" Text="Excel" />
            </td>
        </tr>
    </table>
    <asp:DataGrid ID="bomGV" runat="server" />
</asp:Content>
