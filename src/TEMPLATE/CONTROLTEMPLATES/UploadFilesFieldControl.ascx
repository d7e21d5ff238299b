<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:RenderingTemplate ID="UploadFilesFieldControl" runat="server">
<Template>
<table>
<tr><td><asp:RadioButton ID="HostedContent" GroupName="Row1" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload1" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent" GroupName="Row1" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent2" GroupName="Row2" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload2" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent2" GroupName="Row2" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText2" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent3" GroupName="Row3" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload3" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent3" GroupName="Row3" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText3" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent4" GroupName="Row4" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload4" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent4" GroupName="Row4" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText4" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent5" GroupName="Row5" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload5" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent5" GroupName="Row5" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText5" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent6" GroupName="Row6" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload6" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent6" GroupName="Row6" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText6" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent7" GroupName="Row7" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload7" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent7" GroupName="Row7" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText7" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent8" GroupName="Row8" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload8" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent8" GroupName="Row8" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText8" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent9" GroupName="Row9" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload9" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent9" GroupName="Row9" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText9" runat="server" /></td></tr>
<tr><td><asp:RadioButton ID="HostedContent10" GroupName="Row10" Text="File" runat="server" /> <asp:FileUpload ID="FileUpload10" runat="server" /></td><td><asp:RadioButton ID="NonHostedContent10" GroupName="Row10" Text="Link" runat="server" /> <asp:TextBox ID="NonHostedContentText10" runat="server" /></td></tr>
</table>
</Template>
</SharePoint:RenderingTemplate>
