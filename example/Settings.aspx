<%@ Page Language="C#" %>
<%@ Import Namespace="System.Xml" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.WebControls" %>
<script runat="server">
    // SharePoint's part of a column's settings page: the field type definition names the editor and the field class.
    XmlDocument definition = new XmlDocument();
    IFieldEditor editor;
    SPField field;

    string Definition(string name)
    {
        return definition.SelectSingleNode("/FieldTypes/FieldType/Field[@Name='" + name + "']").InnerText;
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        definition.Load(Server.MapPath("~/App_Data/fldtypes_UploadFiles.xml"));
        SPFieldCollection fields = SPContext.Current.List.Fields;
        field = fields.GetFieldByInternalName(Request.QueryString["field"] ?? "");
        Control control = LoadControl(Definition("FieldEditorUserControl"));
        editor = (IFieldEditor)control;
        Editor.Controls.Add(control);
        NewColumn.Visible = field == null;
        foreach (SPField column in fields)
        {
            Columns.Controls.Add(new HyperLink { Text = HttpUtility.HtmlEncode(column.Title), NavigateUrl = "Settings.aspx?field=" + HttpUtility.UrlEncode(column.InternalName) });
            Columns.Controls.Add(new LiteralControl(" "));
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        editor.InitializeWithField(field);
    }

    protected void Ok_Click(object sender, EventArgs e)
    {
        try
        {
            if (field == null)
            {
                SPFieldCollection fields = SPContext.Current.List.Fields;
                Type fieldType = Type.GetType(Definition("FieldTypeClass"), true);
                SPField newField = (SPField)Activator.CreateInstance(fieldType, fields, Definition("TypeName"), ColumnName.Text);
                editor.OnSaveChange(newField, true);
                fields.Add(newField);
                field = newField;
            }
            else
            {
                editor.OnSaveChange(field, false);
                field.Update();
            }
        }
        catch (SPException ex)
        {
            Message.Text = HttpUtility.HtmlEncode(ex.Message);
            return;
        }
        Response.Redirect("Settings.aspx?field=" + HttpUtility.UrlEncode(field.InternalName));
    }
</script>
<html>
<body>
<form runat="server">
<p>Columns: <asp:PlaceHolder ID="Columns" runat="server" /> <a href="Settings.aspx">Add a column</a> <a href="Item.aspx">New item</a></p>
<asp:PlaceHolder ID="NewColumn" runat="server"><p>Column name: <asp:TextBox ID="ColumnName" runat="server" /></p></asp:PlaceHolder>
<asp:PlaceHolder ID="Editor" runat="server" />
<p><asp:Label ID="Message" runat="server" ForeColor="Red" /></p>
<asp:Button ID="Ok" runat="server" Text="OK" OnClick="Ok_Click" />
</form>
</body>
</html>
