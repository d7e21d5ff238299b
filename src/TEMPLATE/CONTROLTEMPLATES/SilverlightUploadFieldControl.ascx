<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:RenderingTemplate ID="SilverlightUploadFieldControl" runat="server">
<Template>
<asp:HiddenField ID="FilesHiddenField" runat="server" />
</Template>
</SharePoint:RenderingTemplate>
