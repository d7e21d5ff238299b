<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.WebControls" %>
<script runat="server">
    // SharePoint's part of the item form: New (no ID), Display (?ID=) and Edit (?ID=&mode=Edit), with each column's control.
    // Save has each column's control write its value into the item, then saves the item.
    protected void Page_Init(object sender, EventArgs e)
    {
        SPContext context = SPContext.Current;
        string id = Request.QueryString["ID"];
        SPControlMode mode = id == null ? SPControlMode.New : (SPControlMode)Enum.Parse(typeof(SPControlMode), Request.QueryString["mode"] ?? "Display");
        context.ListItem = id == null ? context.List.AddItem() : context.List.GetItemById(int.Parse(id));
        int index = 0;
        foreach (SPField field in context.List.Fields)
        {
            BaseFieldControl control = field.FieldRenderingControl;
            control.ID = "field" + index++;
            control.Field = field;
            control.ControlMode = mode;
            Fields.Controls.Add(new LiteralControl("<h3>" + HttpUtility.HtmlEncode(field.Title) + "</h3>"));
            Fields.Controls.Add(control);
        }
        Save.Visible = mode != SPControlMode.Display;
        EditLink.Visible = mode == SPControlMode.Display;
        EditLink.NavigateUrl = "Item.aspx?mode=Edit&ID=" + id;
    }

    protected void Save_Click(object sender, EventArgs e)
    {
        SPListItem item = SPContext.Current.ListItem;
        foreach (Control control in Fields.Controls)
        {
            if (control is BaseFieldControl) ((BaseFieldControl)control).UpdateFieldValueInItem();
        }
        item.Update();
        Response.Redirect("Item.aspx?ID=" + item.ID);
    }
</script>
<html>
<body>
<form runat="server" enctype="multipart/form-data">
<asp:PlaceHolder ID="Fields" runat="server" />
<p><asp:Button ID="Save" runat="server" Text="Save" OnClick="Save_Click" /> <asp:HyperLink ID="EditLink" runat="server" Text="Edit" /> <a href="Settings.aspx">List settings</a></p>
</form>
</body>
</html>
