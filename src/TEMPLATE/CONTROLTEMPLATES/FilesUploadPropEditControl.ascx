<%@ Control Language="C#" Inherits="UploadFiles.FilesUploadPropEditControl" %>
<p>Upload folder: <asp:TextBox ID="txtSiteURL" runat="server" /></p>
<p>IIS base URL: <asp:TextBox ID="txtIISBaseURL" runat="server" /></p>
<p>Upload method: <asp:DropDownList ID="uploadTypeDDList" runat="server" EnableViewState="false" /></p>
