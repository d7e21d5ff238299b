// Stand-in for SharePoint's Microsoft.SharePoint.WebControls: only the members this project and its example call.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid,
        Display,
        Edit,
        New
    }

    public interface IFieldEditor
    {
        void InitializeWithField(SPField field);

        void OnSaveChange(SPField field, bool isNewField);

        bool DisplayAsNewSection { get; }
    }

    /// <summary>
    /// A named template in a control template (.ascx) file.
    /// </summary>
    [ParseChildren(true)]
    public class RenderingTemplate : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate Template { get; set; }
    }

    public class BaseFieldControl : Control, INamingContainer
    {
        public SPField Field { get; set; }

        public SPControlMode ControlMode { get; set; }

        public SPWeb Web
        {
            get { return SPContext.Current.Web; }
        }

        public SPList List
        {
            get { return SPContext.Current.List; }
        }

        public SPListItem Item
        {
            get { return SPContext.Current.ListItem; }
        }

        public int DisplaySize { get; set; }

        /// <summary>
        /// The current item's value for Field.
        /// </summary>
        public object ItemFieldValue
        {
            get { return Item[Field.InternalName]; }
            set { Item[Field.InternalName] = value; }
        }

        public virtual object Value
        {
            get { return ItemFieldValue; }
            set { ItemFieldValue = value; }
        }

        public virtual void UpdateFieldValueInItem()
        {
            ItemFieldValue = Value;
        }

        protected Control TemplateContainer { get; private set; }

        protected virtual string DefaultTemplateName
        {
            get { return null; }
        }

        /// <summary>
        /// Instantiates the RenderingTemplate named DefaultTemplateName, from ~/_controltemplates/[name].ascx.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Only the file named after the template is loaded here, while SharePoint finds a
            // template by its ID among all the .ascx files in _controltemplates.
            Control templates = Page.LoadControl("~/_controltemplates/" + DefaultTemplateName + ".ascx");
            RenderingTemplate template = (RenderingTemplate)templates.FindControl(DefaultTemplateName);
            TemplateContainer = new Control();
            template.Template.InstantiateIn(TemplateContainer);
            Controls.Add(TemplateContainer);
        }
    }
}
