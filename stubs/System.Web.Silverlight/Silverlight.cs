// Small working replacement for the ASP.NET Silverlight server control (System.Web.Silverlight), which is not
// served: it renders the Silverlight plug-in's <object> element with its source and initParams.
namespace System.Web.UI.SilverlightControls
{
    public class Silverlight : WebControls.WebControl
    {
        public Silverlight() : base(HtmlTextWriterTag.Object) { }

        public string Source { get; set; }

        public string InitParameters { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "application/x-silverlight-2");
            writer.AddAttribute("data", "data:application/x-silverlight-2,");
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            RenderParam(writer, "source", ResolveUrl(Source));
            RenderParam(writer, "initParams", InitParameters);
        }

        private static void RenderParam(HtmlTextWriter writer, string name, string value)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Name, name);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, value);
            writer.RenderBeginTag(HtmlTextWriterTag.Param);
            writer.RenderEndTag();
        }
    }
}
