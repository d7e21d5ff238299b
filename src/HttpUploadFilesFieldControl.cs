/*
 * Stores up to ten attachments per SharePoint list item as one serialized ExternalFilesMetadata
 * string in the field value. Each attachment is either an uploaded file, saved on the server disk
 * under a folder named by web ID, list ID and a GUID, or a link the user typed in. In New and Edit
 * modes the control binds ten template slots. UpdateFieldValueInItem routes to the New or Edit
 * path, which builds the metadata, serializes it and writes it to both ItemFieldValue and Value.
 * In Edit mode the existing entries are held as ListItems whose attributes carry each file's
 * properties; they survive postbacks through the custom view-state pair, and LoadPostData turns
 * the posted primary radio and delete checkboxes into selectedIndex and Action attributes before
 * saving. Display mode shows one hyperlink per stored entry, with the primary entry first.
 */
namespace UploadFiles
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Implements IPostBackDataHandler so that LoadPostData runs on postback. OnPreRender registers
    /// the control for this, because the row radios post under the fixed name "rbn" rather than
    /// under this control's UniqueID.
    /// </summary>
    public class HttpUploadFilesFieldControl : BaseFieldControl, IPostBackDataHandler
    {
        /// <summary>
        /// Holds the existing entries in Edit mode. Each ListItem's Text and Value are the file
        /// name, and its Attributes hold the ExternalFileInfo properties as strings. Render writes
        /// the rows by hand from these items, and Metadata and the view-state methods read and
        /// write them.
        /// </summary>
        protected RadioButtonList radioButtonList = new RadioButtonList();

        /// <summary>
        /// Holds one delete checkbox per ListItem, in the same order as radioButtonList.Items.
        /// Render takes each by row position, and LoadPostData finds its posted value through the
        /// shared ID format.
        /// </summary>
        private List<CheckBox> checkboxes = new List<CheckBox>();

        /// <summary>
        /// Zero-based position of the entry chosen as primary. It is seeded from the stored
        /// metadata on first load and overwritten by LoadPostData from the posted radio. It becomes
        /// -1 when the posted value matches no item, and UpdateFieldValueInEdit then keeps the
        /// stored primary.
        /// </summary>
        private int selectedIndex = 0;

        /// <summary>
        /// Builds each checkbox ID from the control's UniqueID and the zero-based row index, for
        /// example UniqueID "f" with row 2 gives "f_chk_2". CreateChildControls and LoadPostData
        /// must both use it with the same index order, or the posted checkboxes map to the wrong
        /// rows.
        /// </summary>
        private readonly string CheckBoxIdFormatString = "{0}_chk_{1}";

        /// <summary>
        /// Slot 1 of ten. Each slot pairs a hosted radio with an upload box and a non-hosted radio
        /// with a link text box. CreateChildControls looks them all up from the rendering template.
        /// </summary>
        protected RadioButton hostedContent1;

        protected RadioButton nonHostedContent1;

        protected TextBox nonHostedContentText1;

        protected FileUpload fileUpload1 = null;

        protected RadioButton nonHostedContent2;

        protected TextBox nonHostedContentText2;

        protected RadioButton hostedContent2;

        protected FileUpload fileUpload2 = null;

        protected RadioButton nonHostedContent3;

        protected TextBox nonHostedContentText3;

        protected RadioButton hostedContent3;

        protected FileUpload fileUpload3 = null;

        protected RadioButton nonHostedContent4;

        protected TextBox nonHostedContentText4;

        protected RadioButton hostedContent4;

        protected FileUpload fileUpload4 = null;

        protected RadioButton nonHostedContent5;

        protected TextBox nonHostedContentText5;

        protected RadioButton hostedContent5;

        protected FileUpload fileUpload5 = null;

        protected RadioButton nonHostedContent6;

        protected TextBox nonHostedContentText6;

        protected RadioButton hostedContent6;

        protected FileUpload fileUpload6 = null;

        protected RadioButton nonHostedContent7;

        protected TextBox nonHostedContentText7;

        protected RadioButton hostedContent7;

        protected FileUpload fileUpload7 = null;

        protected RadioButton nonHostedContent8;

        protected TextBox nonHostedContentText8;

        protected RadioButton hostedContent8;

        protected FileUpload fileUpload8 = null;

        protected RadioButton nonHostedContent9;

        protected TextBox nonHostedContentText9;

        protected RadioButton hostedContent9;

        protected FileUpload fileUpload9 = null;

        protected RadioButton nonHostedContent10;

        protected TextBox nonHostedContentText10;

        protected RadioButton hostedContent10;

        protected FileUpload fileUpload10 = null;

        /// <summary>
        /// These four lists hold the ten slots in order, so index i in each list refers to the same
        /// slot. Both update paths loop i from 0 to 9 and read all four lists at that index; index
        /// 0 is slot 1, the only slot that can become primary in New mode.
        /// </summary>
        protected List<RadioButton> hostedContentList = new List<RadioButton>();

        protected List<RadioButton> nonHostedContentList = new List<RadioButton>();

        protected List<TextBox> nonHostedContentTextList = new List<TextBox>();

        protected List<FileUpload> fileUploadControls = new List<FileUpload>();

        protected Button btnAdd;

        /// <summary>
        /// Index of the primary entry as stored, before any change posted by the user.
        /// UpdateFieldValueInEdit recomputes it and compares it with selectedIndex to detect that
        /// the user picked a different primary.
        /// </summary>
        private int initialSelectedIndex;

        private string fileURL = string.Empty;

        /// <summary>
        /// Backing store for Value. SaveLocationPrimaryFile sets it together with ItemFieldValue so
        /// the two agree after a save.
        /// </summary>
        private string serializedMetadata = string.Empty;

        private List<ExternalFileInfo> files;

        /// <summary>
        /// Set to true by LoadPostData when any delete checkbox was posted. UpdateFieldValueInEdit
        /// collects entries to delete only when it is true.
        /// </summary>
        private bool filesForDeletion = false;

        /// <summary>
        /// Converts between ExternalFilesMetadata and the attribute-carrying ListItems in
        /// radioButtonList. The getter builds a fresh object from the items on each call. The
        /// setter appends items without clearing the list first, so setting it twice duplicates
        /// entries.
        /// </summary>
        public ExternalFilesMetadata Metadata
        {
            get
            {
                System.Diagnostics.Trace.WriteLine("getting Metadata property");
                ExternalFilesMetadata metadata = new ExternalFilesMetadata();

                foreach (ListItem li in radioButtonList.Items)
                {
                    ExternalFileInfo file = new ExternalFileInfo();
                    // Convert.ToBoolean returns false for a null string, so an item without an
                    // IsPrimary or IsInLocalFileStore attribute reads as false.
                    file.IsPrimary = Convert.ToBoolean(li.Attributes["IsPrimary"]);
                    file.FileName = li.Attributes["FileName"];
                    file.ClientLink = li.Attributes["FileLink"];
                    file.ServerPath = li.Attributes["ServerPath"];
                    file.ClientPath = li.Attributes["ClientPath"];
                    file.IsInLocalFileStore = Convert.ToBoolean(li.Attributes["IsInLocalFileStore"]);
                    // Enum.Parse throws on a missing attribute, so every item must carry an Action
                    // attribute. The setter and LoadPostData both set one.
                    file.Action = (FileInfoAction)Enum.Parse(typeof(FileInfoAction), li.Attributes["Action"]);
                    metadata.Files.Add(file);
                }

                System.Diagnostics.Trace.WriteLine("exiting get Metadata property");
                return metadata;
            }

            set
            {
                System.Diagnostics.Trace.WriteLine("setting Metadata property");
                if (value != null)
                {
                    foreach (ExternalFileInfo file in value.Files)
                    {
                        // The file name serves as both the item's text and its value. With
                        // duplicate names, FindByValue in Render and LoadPostData resolves to the
                        // first matching item.
                        ListItem li = new ListItem(file.FileName, file.FileName);

                        li.Attributes.Add("IsPrimary", file.IsPrimary.ToString());
                        li.Attributes.Add("FileName", file.FileName);
                        li.Attributes.Add("FileLink", file.ClientLink);
                        li.Attributes.Add("ServerPath", file.ServerPath);
                        li.Attributes.Add("ClientPath", file.ClientPath);
                        li.Attributes.Add("IsInLocalFileStore", file.IsInLocalFileStore.ToString());
                        // The Action attribute always starts as None, because a delete request
                        // only comes from the checkboxes posted back later.
                        li.Attributes.Add("Action", FileInfoAction.None.ToString());

                        radioButtonList.Items.Add(li);
                    }
                }

                System.Diagnostics.Trace.WriteLine("exiting set Metadata property");
            }
        }

        /// <summary>
        /// Reads and writes the raw serialized metadata held in the item's field. The getter
        /// returns an empty string when the field is null or empty, and the setter stores null as
        /// an empty string.
        /// </summary>
        protected string FilesMetaDataSerializedString
        {
            get
            {
                System.Diagnostics.Trace.WriteLine("entering Get FilesMetadataSerializedString property");
                string s = string.Empty;
                if (ItemFieldValue != null && !string.IsNullOrEmpty(ItemFieldValue.ToString()))
                {
                    s = ItemFieldValue.ToString();
                }

                System.Diagnostics.Trace.WriteLine("exiting Get FilesMetadataSerializedString property");
                return s;
            }

            set
            {
                System.Diagnostics.Trace.WriteLine("entering set FilesMetadtaSerializedstring property");
                EnsureChildControls();
                if (value != null)
                {
                    ItemFieldValue = value;
                }
                else
                {
                    ItemFieldValue = string.Empty;
                }

                System.Diagnostics.Trace.WriteLine("exiting set filesmetadataserializedstring property");
            }
        }

        /// <summary>
        /// Returns the locally held serialized string, not ItemFieldValue. EnsureChildControls runs
        /// first so the template slots and Edit-mode items exist before the value is read or
        /// replaced.
        /// </summary>
        public override object Value
        {
            get
            {
                System.Diagnostics.Trace.WriteLine("entering get Value property");
                EnsureChildControls();

                System.Diagnostics.Trace.WriteLine("exiting get Value property");
                return this.serializedMetadata;
            }

            set
            {
                System.Diagnostics.Trace.WriteLine("entering set Value property");
                EnsureChildControls();
                this.serializedMetadata = (string)value;
                System.Diagnostics.Trace.WriteLine("exiting set Value property");
            }
        }

        public List<ExternalFileInfo> Files
        {
            set { files = value; }
        }

        /// <summary>
        /// Names the rendering template whose controls CreateChildControls looks up by ID in New
        /// and Edit modes.
        /// </summary>
        protected override string DefaultTemplateName
        {
            get { return "UploadFilesFieldControl"; }
        }

        protected override void OnPreRender(EventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("enterting OnPreRender");
            // Registration is needed on every render so that the next postback calls LoadPostData,
            // which reads the radio and checkbox values this control wrote by hand.
            this.Page.RegisterRequiresPostBack(this);
            base.OnPreRender(e);
            System.Diagnostics.Trace.WriteLine("exiting OnPrerender method");
        }

        protected override void CreateChildControls()
        {
            System.Diagnostics.Trace.WriteLine("entered createchildcontrols");
            // Without a bound field there is no stored value or template to work from, so no child
            // controls are built.
            if (Field == null)
            {
                return;
            }

            if (ControlMode == SPControlMode.Display)
            {
                base.CreateChildControls();
                // Display mode: each stored entry becomes a hyperlink with IDs hyperlink1,
                // hyperlink2 and so on. A primary entry is inserted at position 0 so it renders
                // first. For example, entries A, B (primary) and C give the order B, A, C. If
                // several entries were marked primary, the last one processed ends up first.
                string filesMetadataSerializedString = FilesMetaDataSerializedString;

                if (!string.IsNullOrEmpty(filesMetadataSerializedString))
                {
                    ExternalFilesMetadata metadata = ExternalFilesMetadata.Deserialize(filesMetadataSerializedString);
                    files = metadata.Files;
                    int index = 1;
                    foreach (ExternalFileInfo file in files)
                    {
                        HyperLink hyperLink = new HyperLink();
                        // GetLinkUrl blanks any link whose protocol SharePoint does not allow, and
                        // the visible text is HTML-encoded.
                        hyperLink.NavigateUrl = GetLinkUrl(file.ClientLink);
                        hyperLink.Text = HttpUtility.HtmlEncode(file.FileName);
                        hyperLink.ID = "hyperlink" + index.ToString();
                        index++;

                        if (file.IsPrimary)
                        {
                            this.Controls.AddAt(0, hyperLink);
                        }
                        else
                        {
                            this.Controls.Add(hyperLink);
                        }
                    }
                }
            }
            else if (this.ControlMode == SPControlMode.New || this.ControlMode == SPControlMode.Edit)
            {
                base.CreateChildControls();
                int checkBoxIndex = 0;
                // Slot 1 uses IDs without a number suffix, while slots 2 to 10 use suffixes 2 to
                // 10. The template must supply all forty controls under exactly these IDs.
                hostedContent1 = (RadioButton)this.TemplateContainer.FindControl("HostedContent");
                nonHostedContent1 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent");
                nonHostedContentText1 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText");
                fileUpload1 = (FileUpload)this.TemplateContainer.FindControl("FileUpload1");

                this.hostedContentList.Add(hostedContent1);
                this.nonHostedContentList.Add(nonHostedContent1);
                this.nonHostedContentTextList.Add(nonHostedContentText1);
                this.fileUploadControls.Add(fileUpload1);

                hostedContent2 = (RadioButton)this.TemplateContainer.FindControl("HostedContent2");
                nonHostedContent2 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent2");
                nonHostedContentText2 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText2");
                fileUpload2 = (FileUpload)this.TemplateContainer.FindControl("FileUpload2");


                this.hostedContentList.Add(hostedContent2);
                this.nonHostedContentList.Add(nonHostedContent2);
                this.nonHostedContentTextList.Add(nonHostedContentText2);
                this.fileUploadControls.Add(fileUpload2);

                hostedContent3 = (RadioButton)this.TemplateContainer.FindControl("HostedContent3");
                nonHostedContent3 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent3");
                nonHostedContentText3 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText3");
                fileUpload3 = (FileUpload)this.TemplateContainer.FindControl("FileUpload3");


                this.hostedContentList.Add(hostedContent3);
                this.nonHostedContentList.Add(nonHostedContent3);
                this.nonHostedContentTextList.Add(nonHostedContentText3);
                this.fileUploadControls.Add(fileUpload3);

                hostedContent4 = (RadioButton)this.TemplateContainer.FindControl("HostedContent4");
                nonHostedContent4 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent4");
                nonHostedContentText4 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText4");
                fileUpload4 = (FileUpload)this.TemplateContainer.FindControl("FileUpload4");

                this.hostedContentList.Add(hostedContent4);
                this.nonHostedContentList.Add(nonHostedContent4);
                this.nonHostedContentTextList.Add(nonHostedContentText4);
                this.fileUploadControls.Add(fileUpload4);

                hostedContent5 = (RadioButton)this.TemplateContainer.FindControl("HostedContent5");
                nonHostedContent5 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent5");
                nonHostedContentText5 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText5");
                fileUpload5 = (FileUpload)this.TemplateContainer.FindControl("FileUpload5");


                this.hostedContentList.Add(hostedContent5);
                this.nonHostedContentList.Add(nonHostedContent5);
                this.nonHostedContentTextList.Add(nonHostedContentText5);
                this.fileUploadControls.Add(fileUpload5);

                hostedContent6 = (RadioButton)this.TemplateContainer.FindControl("HostedContent6");
                nonHostedContent6 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent6");
                nonHostedContentText6 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText6");
                fileUpload6 = (FileUpload)this.TemplateContainer.FindControl("FileUpload6");


                this.hostedContentList.Add(hostedContent6);
                this.nonHostedContentList.Add(nonHostedContent6);
                this.nonHostedContentTextList.Add(nonHostedContentText6);
                this.fileUploadControls.Add(fileUpload6);

                hostedContent7 = (RadioButton)this.TemplateContainer.FindControl("HostedContent7");
                nonHostedContent7 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent7");
                nonHostedContentText7 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText7");
                fileUpload7 = (FileUpload)this.TemplateContainer.FindControl("FileUpload7");

                this.hostedContentList.Add(hostedContent7);
                this.nonHostedContentList.Add(nonHostedContent7);
                this.nonHostedContentTextList.Add(nonHostedContentText7);
                this.fileUploadControls.Add(fileUpload7);

                hostedContent8 = (RadioButton)this.TemplateContainer.FindControl("HostedContent8");
                nonHostedContent8 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent8");
                nonHostedContentText8 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText8");
                fileUpload8 = (FileUpload)this.TemplateContainer.FindControl("FileUpload8");


                this.hostedContentList.Add(hostedContent8);
                this.nonHostedContentList.Add(nonHostedContent8);
                this.nonHostedContentTextList.Add(nonHostedContentText8);
                this.fileUploadControls.Add(fileUpload8);

                hostedContent9 = (RadioButton)this.TemplateContainer.FindControl("HostedContent9");
                nonHostedContent9 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent9");
                nonHostedContentText9 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText9");
                fileUpload9 = (FileUpload)this.TemplateContainer.FindControl("FileUpload9");


                this.hostedContentList.Add(hostedContent9);
                this.nonHostedContentList.Add(nonHostedContent9);
                this.nonHostedContentTextList.Add(nonHostedContentText9);
                this.fileUploadControls.Add(fileUpload9);

                hostedContent10 = (RadioButton)this.TemplateContainer.FindControl("HostedContent10");
                nonHostedContent10 = (RadioButton)this.TemplateContainer.FindControl("NonHostedContent10");
                nonHostedContentText10 = (TextBox)this.TemplateContainer.FindControl("NonHostedContentText10");
                fileUpload10 = (FileUpload)this.TemplateContainer.FindControl("FileUpload10");

                this.hostedContentList.Add(hostedContent10);
                this.nonHostedContentList.Add(nonHostedContent10);
                this.nonHostedContentTextList.Add(nonHostedContentText10);
                this.fileUploadControls.Add(fileUpload10);


                // Only on the first request are all slots set to hosted; on postbacks the radios
                // keep their posted state. In Edit mode the stored entries are loaded into
                // radioButtonList here, and on later postbacks they come back through
                // LoadViewState instead.
                if (!Page.IsPostBack)
                {
                    hostedContent1.Checked = true;
                    hostedContent2.Checked = true;
                    hostedContent3.Checked = true;
                    hostedContent4.Checked = true;
                    hostedContent5.Checked = true;
                    hostedContent6.Checked = true;
                    hostedContent7.Checked = true;
                    hostedContent8.Checked = true;
                    hostedContent9.Checked = true;
                    hostedContent10.Checked = true;

                    if (ControlMode == SPControlMode.Edit)
                    {
                        string filesMetaDataSerializedString = FilesMetaDataSerializedString;
                        ExternalFilesMetadata metadata = ExternalFilesMetadata.Deserialize(filesMetaDataSerializedString);
                        Metadata = metadata;

                        // Both indexes point at the last entry flagged primary. For example, with
                        // entries flagged false, true, false, both become 1.
                        for (int i = 0; i < metadata.Files.Count; i++)
                        {
                            ExternalFileInfo file = metadata.Files[i];
                            if (file.IsPrimary)
                            {
                                initialSelectedIndex = i;
                                selectedIndex = i;
                            }
                        }
                    }
                }

                // One checkbox is built per existing entry on every request. Its initial state
                // mirrors the Action attribute, so a row marked for deletion is shown checked.
                // Each checkbox is registered for postback so that its posted value is processed.
                foreach (ListItem li in radioButtonList.Items)
                {
                    CheckBox checkbox = new CheckBox();
                    checkbox.ID = string.Format(CheckBoxIdFormatString, this.UniqueID, checkBoxIndex++);
                    checkbox.Checked = li.Attributes["Action"] == FileInfoAction.Delete.ToString();
                    this.Page.RegisterRequiresPostBack(checkbox);
                    checkboxes.Add(checkbox);
                }
            }

            System.Diagnostics.Trace.WriteLine("exiting createchildcontrols method");
        }

        /// <summary>
        /// Edit mode writes a table of existing entries, each with a link, a primary radio and a
        /// delete checkbox, then the template slots through base.Render. Display mode writes only
        /// the hyperlink children, and New mode writes only the template.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            System.Diagnostics.Trace.WriteLine("entering Render method");
            if (this.ControlMode == SPControlMode.Edit)
            {
                int index = 0;
                writer.WriteLine("<table>");
                if (radioButtonList.Items.Count > 0)
                {
                    writer.WriteLine("<tr style=\"font-size:x-small\"><td style=\"font-size:x-small\">File</td><td style=\"font-size:x-small\">Is Primary File  </td><td style=\"font-size:x-small\">Delete</td></tr>");
                }

                foreach (ListItem li in radioButtonList.Items)
                {
                    index++;

                    // Row IDs are one-based. All radios share the name "rbn", so the browser posts
                    // only the chosen row's value, which is the file name; LoadPostData maps that
                    // name back to an index.
                    string rbnUid = this.UniqueID + "_rbn_" + index.ToString();
                    writer.WriteLine("<tr>");
                    writer.WriteLine("<td>");
                    writer.WriteLine(string.Format("<a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(GetLinkUrl(li.Attributes["FileLink"])), HttpUtility.HtmlEncode(li.Attributes["FileName"])));
                    writer.WriteLine("</td>");
                    writer.WriteLine("<td style=\"text-align:center\">");
                    // The row's index is found by value, so with duplicate file names every
                    // duplicate row compares against the first one's index.
                    int itemIndex = radioButtonList.Items.IndexOf(radioButtonList.Items.FindByValue(li.Value));
                    bool liIsSelected = itemIndex == selectedIndex;
                    writer.Write(string.Format("<input type=\"radio\" name=\"{2}\" id=\"{0}\" value=\"{1}\"", HttpUtility.HtmlAttributeEncode(rbnUid), HttpUtility.HtmlAttributeEncode(li.Value), "rbn"));
                    if (liIsSelected)
                    {
                        writer.Write(" checked = \"checked\" ");
                    }

                    writer.WriteLine("/>");
                    writer.WriteLine("</td>");
                    writer.WriteLine("<td style=\"text-align:center\">");
                    // This relies on checkboxes having the same count and order as
                    // radioButtonList.Items, which CreateChildControls ensures by building one
                    // checkbox per item.
                    checkboxes[index - 1].RenderControl(writer);
                    writer.WriteLine("</td>");
                    writer.WriteLine("</tr>");
                }

                writer.WriteEndTag("table");
                base.Render(writer);
            }
            else if (ControlMode == SPControlMode.Display)
            {
                writer.Write("<table>");
                writer.Write("<tr>");
                foreach (Control c in this.Controls)
                {
                    if (c.GetType() == typeof(HyperLink))
                    {
                        c.RenderControl(writer);
                        writer.WriteBreak();
                    }
                }

                writer.Write("</tr>");
                writer.Write("</table>");
            }
            else if (this.ControlMode == SPControlMode.New)
            {
                base.Render(writer);
            }

            System.Diagnostics.Trace.WriteLine("exiting Render method");
        }

        /// <summary>
        /// Saves only the ListItems. state[0] is a flat array of text and value pairs, and
        /// state[i+1] is a flat array of attribute key and value pairs for item i. For example, two
        /// items give a three-slot array whose first slot holds four strings. It returns null when
        /// there are no items, and the bare pair array when no item has attributes.
        /// </summary>
        protected override object SaveViewState()
        {
            System.Diagnostics.Trace.WriteLine("entering SaveViewState method");

            if (radioButtonList.Items.Count > 0)
            {
                object[] state = new object[radioButtonList.Items.Count + 1];
                int index = 0;
                object[] listItems = new object[radioButtonList.Items.Count * 2];

                foreach (ListItem li in radioButtonList.Items)
                {
                    listItems[index++] = li.Text;
                    listItems[index++] = li.Value;
                }

                state[0] = listItems;
                bool nonNullAttributes = false;
                for (int i = 0; i < radioButtonList.Items.Count; i++)
                {
                    if (radioButtonList.Items[i].Attributes.Count > 0)
                    {
                        nonNullAttributes = true;
                        object[] listItemAttributes = new object[radioButtonList.Items[i].Attributes.Count * 2];
                        int j = 0;
                        foreach (string key in radioButtonList.Items[i].Attributes.Keys)
                        {
                            listItemAttributes[j++] = key;
                            listItemAttributes[j++] = radioButtonList.Items[i].Attributes[key];
                        }

                        state[i + 1] = listItemAttributes;
                    }
                }

                if (nonNullAttributes)
                {
                    return state;
                }

                return listItems;
            }

            System.Diagnostics.Trace.WriteLine("exiting SaveViewState method");
            return null;
        }

        /// <summary>
        /// Rebuilds the items only in Edit mode; in other modes the saved state is ignored. It
        /// follows the layout written by SaveViewState: pairs from state[0] become items, then each
        /// non-null state[i] adds its key and value pairs to item i-1.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            System.Diagnostics.Trace.WriteLine("entering LoadViewState method");
            if (ControlMode == SPControlMode.Edit)
            {
                if (savedState == null) return;
                if (savedState is object[])
                {
                    object[] state = (object[])savedState;
                    object[] listItems = (object[])state[0];

                    for (int i = 0; i < listItems.Length; i += 2)
                    {
                        ListItem li = new ListItem(listItems[i].ToString(), listItems[i + 1].ToString());
                        radioButtonList.Items.Add(li);
                    }

                    for (int i = 1; i < state.Length; i++)
                    {
                        if (state[i] != null)
                        {
                            object[] properties = (object[])state[i];
                            for (int j = 0; j < properties.Length; j += 2)
                            {
                                radioButtonList.Items[i - 1].Attributes.Add(properties[j].ToString(), properties[j + 1].ToString());
                            }
                        }
                    }
                }
                else
                {
                    base.LoadViewState(savedState);
                }
            }

            System.Diagnostics.Trace.WriteLine("exiting LoadViewState method");
        }

        #region IPostBackDataHandler Members

        /// <summary>
        /// Maps the posted "rbn" value back to a row index. It then checks each row's checkbox key:
        /// a checked box posts a value and marks the row Delete, while an unchecked box posts
        /// nothing and resets the row to None. It returns true, so RaisePostDataChangedEvent is
        /// called, and that method only writes trace lines.
        /// </summary>
        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {

            System.Diagnostics.Trace.WriteLine("entering LoadPostData method");
            string file = postCollection["rbn"];

            ListItem li = radioButtonList.Items.FindByValue(file);
            selectedIndex = radioButtonList.Items.IndexOf(li);

            int checkBoxIndex = 0;
            foreach (ListItem item in radioButtonList.Items)
            {
                string key = string.Format(CheckBoxIdFormatString, this.UniqueID, checkBoxIndex);
                if (postCollection[key] != null)
                {
                    item.Attributes["Action"] = FileInfoAction.Delete.ToString();
                    filesForDeletion = true;
                }
                else
                {
                    item.Attributes["Action"] = FileInfoAction.None.ToString();
                }

                checkBoxIndex++;
            }

            System.Diagnostics.Trace.WriteLine("exiting LoadPostData method");
            return true;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            System.Diagnostics.Trace.WriteLine("entering RaisePostDataChangedEvent method");
            System.Diagnostics.Trace.WriteLine("exiting RaisePostDataChaangedEvent method");
        }

        #endregion  //IPostBackDataHandler Members

        /// <summary>
        /// Deletes the file at ServerPath plus FileName only when the entry is in the local store.
        /// The paths built in this class end ServerPath with a backslash. The ListItem is then
        /// removed by passing a new item with the same text and value. The listed exceptions are
        /// ignored so the caller carries on, but if File.Delete throws, the ListItem removal is
        /// skipped.
        /// </summary>
        public void DeleteFileFromLocalFileStore(ExternalFileInfo fileInfo)
        {
            System.Diagnostics.Trace.WriteLine("entering DeletFileFromLocalFileStore method");
            if (fileInfo != null)
            {
                try
                {
                    if (fileInfo.IsInLocalFileStore)
                    {
                        System.IO.File.Delete(fileInfo.ServerPath + fileInfo.FileName);
                    }

                    ListItem liRemove = new ListItem(fileInfo.FileName, fileInfo.FileName);
                    radioButtonList.Items.Remove(liRemove);
                }
                catch (ArgumentNullException)
                {
                }
                catch (ArgumentException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (PathTooLongException)
                {
                }
                catch (IOException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                System.Diagnostics.Trace.WriteLine("exiting DeleteFileFromLocalFileStore method");
            }
        }

        /// <summary>
        /// Directory.Delete with only a path removes an empty directory. A non-empty or missing
        /// directory, and any of the other listed errors, are ignored.
        /// </summary>
        public void DeleteDirectoryInLocalFileStore(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    Directory.Delete(path);
                }
                catch (PathTooLongException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (ArgumentNullException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
        }

        /// <summary>
        /// Walks the ten slots in order. The first hosted slot with a file creates one new
        /// GUID-named folder, which every later upload in this call reuses. With upload location
        /// "D:\Store" and IIS base "B/", the server path is
        /// "D:\Store\&lt;webId&gt;\&lt;listId&gt;\&lt;guid&gt;\" and the client path is
        /// "B/&lt;webId&gt;/&lt;listId&gt;/&lt;guid&gt;/". Typed links are added as non-local
        /// entries. The collected metadata is then serialized into the field.
        /// </summary>
        public void UpdateFieldValueInNew()
        {
            System.Diagnostics.Trace.WriteLine("entering UpdateFieldValueInNew method");
            SPWeb web = this.Web;
            SPList list = this.List;
            string intermediateUriValue = string.Empty;
            string uploadLocationURI = string.Empty;
            string iisBaseUrl = string.Empty;
            ExternalFilesMetadata metadata = new ExternalFilesMetadata();
            string serverPath = string.Empty;
            string clientPath = string.Empty;
            if (web != null && list != null)
            {
                for (int i = 0; i < 10; i++)
                {
                    // A hosted slot with no file adds nothing, and the link text box is ignored
                    // whenever the hosted radio is checked.
                    if (hostedContentList[i].Checked)
                    {
                        if (fileUploadControls[i].HasFile)
                        {
                            if (string.IsNullOrEmpty(serverPath))
                            {
                                if (Field.GetCustomProperty("Upload Location URI") != null)
                                {
                                    uploadLocationURI = (string)Field.GetCustomProperty("Upload Location URI");
                                }

                                if (Field.GetCustomProperty("IIS Base URL") != null)
                                {
                                    iisBaseUrl = (string)Field.GetCustomProperty("IIS Base URL");
                                }

                                // A trailing backslash is added so the intermediate path can be
                                // appended directly, for example "D:\Store" becomes "D:\Store\".
                                if (uploadLocationURI != null && uploadLocationURI != string.Empty)
                                {
                                    if (!uploadLocationURI.EndsWith("\\"))
                                    {
                                        uploadLocationURI += "\\";
                                    }

                                    string newDirectory = System.Guid.NewGuid().ToString();
                                    intermediateUriValue = web.ID.ToString() + "\\" + list.ID.ToString() + "\\" + newDirectory + "\\";
                                    serverPath = uploadLocationURI + intermediateUriValue;

                                    if (!string.IsNullOrEmpty(iisBaseUrl))
                                    {
                                        clientPath = iisBaseUrl + intermediateUriValue.Replace("\\", "/");
                                    }

                                    try
                                    {
                                        // If the GUID folder already exists, the method returns at
                                        // once: nothing is saved and the field value is left
                                        // unchanged.
                                        if (Directory.Exists(uploadLocationURI + intermediateUriValue))
                                        {
                                            System.Diagnostics.Trace.WriteLine("That path exists already.");
                                            return;
                                        }

                                        Directory.CreateDirectory(uploadLocationURI + intermediateUriValue);
                                        System.Diagnostics.Trace.WriteLine("The directory was created successfully");
                                    }
                                    catch (Exception)
                                    {
                                        // Any failure surfaces as a new Exception with this fixed
                                        // message; the original exception is not attached.
                                        throw new Exception("The directory to upload files into could not be created {0}");
                                    }
                                    finally
                                    {
                                    }
                                }
                            }

                            ExternalFileInfo tFile = new ExternalFileInfo();

                            if (fileUploadControls[i] != null && fileUploadControls[i].HasFile)
                            {
                                fileUploadControls[i].SaveAs(serverPath + fileUploadControls[i].FileName);
                                tFile.IsInLocalFileStore = true;
                                tFile.ServerPath = serverPath;
                                tFile.ClientPath = clientPath;
                                tFile.ClientLink = clientPath + fileUploadControls[i].FileName;

                                // In New mode only slot 1 can be primary. If slot 1 is empty or
                                // unused, no entry is flagged primary.
                                if (i == 0)
                                {
                                    tFile.IsPrimary = true;
                                    SaveUploadLocation(serverPath + fileUploadControls[i].FileName);
                                }
                                else
                                {
                                    tFile.IsPrimary = false;
                                }

                                tFile.FileName = fileUploadControls[i].FileName;
                            }

                            metadata.Files.Add(tFile);
                        }
                    }
                    else
                    {
                        // A link is taken only when the non-hosted radio is checked and the text
                        // is non-empty. The typed text serves as both the entry's name and its
                        // link.
                        if (nonHostedContentList[i].Checked && nonHostedContentTextList[i].Text != null && nonHostedContentTextList[i].Text != string.Empty)
                        {
                            ExternalFileInfo tFile = new ExternalFileInfo();
                            tFile.IsInLocalFileStore = false;
                            tFile.ServerPath = string.Empty;
                            tFile.ClientPath = string.Empty;
                            tFile.ClientLink = nonHostedContentTextList[i].Text;
                            if (i == 0)
                            {
                                tFile.IsPrimary = true;
                                SaveUploadLocation(string.Empty);
                            }
                            else
                            {
                                tFile.IsPrimary = false;
                            }

                            tFile.FileName = nonHostedContentTextList[i].Text;
                            metadata.Files.Add(tFile);
                        }
                    }
                }

                // Serialization runs even when no slot produced an entry, so the field then holds
                // metadata with an empty file list.
                string serializedString = ExternalFilesMetadata.Serialize(metadata);
                SaveLocationPrimaryFile(serializedString);
                System.Diagnostics.Trace.WriteLine("exiting UpdateFieldValueInNew method");
            }
        }

       /// <summary>
       /// Starts from the current ListItems, which carry the Action values posted back. It applies
       /// any change of primary, deletes the entries marked for deletion, appends entries from the
       /// ten slots, and picks a new primary if the old one was deleted. Then it serializes the
       /// result into the field.
       /// </summary>
       public void UpdateFieldValueInEdit()
        {
            System.Diagnostics.Trace.WriteLine("entering UpdateFieldValueInEdit method");
            ExternalFilesMetadata metadata = this.Metadata;
            List<ExternalFileInfo> filesForDeletion = new List<ExternalFileInfo>();
            string newServerPath = string.Empty;
            string newClientPath = string.Empty;
            SPWeb web = this.Web;
            SPList list = this.List;
            string intermediateUriValue = string.Empty;
            string uploadLocationURI = string.Empty;
            string iisBaseUrl = string.Empty;
            for (int i = 0; i < metadata.Files.Count; i++)
            {
                ExternalFileInfo file = metadata.Files[i];
                if (file.IsPrimary)
                {
                    initialSelectedIndex = i;

                }

                if (file.IsInLocalFileStore)
                {
                    // New uploads reuse the folder of the last existing local entry. A new GUID
                    // folder is created only when no entry is in the local store.
                    newServerPath = file.ServerPath;
                    newClientPath = file.ClientPath;
                }
            }

            // A change of primary is applied only when a row was posted, so selectedIndex is at
            // least 0, and it differs from the stored one. For example, with the stored primary at
            // 0 and row 2 chosen, entry 0 is cleared and entry 2 is set.
            if (initialSelectedIndex != selectedIndex && selectedIndex >= 0)
            {
                metadata.Files[initialSelectedIndex].IsPrimary = false;
                metadata.Files[selectedIndex].IsPrimary = true;
                metadata.UpdatePrimaryInformation = true;

                if (metadata.Files[selectedIndex].IsInLocalFileStore)
                {
                    SaveUploadLocation(metadata.Files[selectedIndex].ServerPath + metadata.Files[selectedIndex].FileName);
                }
                else
                {
                    SaveUploadLocation(string.Empty);
                }
            }
            else
            {
                metadata.UpdatePrimaryInformation = false;
            }

            // The bool field this.filesForDeletion controls the collection, while the local list
            // of the same name gathers the entries whose Action is Delete.
            bool primaryFileDeleted = false;
            if (this.filesForDeletion)
            {
                foreach (ExternalFileInfo file in metadata.Files)
                {
                    if (file.Action == FileInfoAction.Delete)
                    {
                        filesForDeletion.Add(file);
                    }
                }
            }

            // This runs after the primary swap above, so deleting the newly chosen primary also
            // counts as deleting the primary. Removal goes through the separate list, so
            // metadata.Files is never changed while it is being iterated.
            foreach (ExternalFileInfo file in filesForDeletion)
            {
                if (file.IsPrimary)
                {
                    primaryFileDeleted = true;
                }

                DeleteFileFromLocalFileStore(file);
                metadata.Files.Remove(file);
            }

            if (this.Web != null && this.List != null)
            {
                for (int i = 0; i < 10; i++)
                {
                    if (hostedContentList[i].Checked)
                    {
                        // New entries are appended after the surviving existing ones and are never
                        // primary on this path.
                        if (fileUploadControls[i].HasFile)
                        {
                            if (string.IsNullOrEmpty(newServerPath))
                            {
                                if (Field.GetCustomProperty("Upload Location URI") != null)
                                {
                                    uploadLocationURI = (string)Field.GetCustomProperty("Upload Location URI");
                                }

                                if (Field.GetCustomProperty("IIS Base URL") != null)
                                {
                                    iisBaseUrl = (string)Field.GetCustomProperty("IIS Base URL");
                                }

                                if (uploadLocationURI != null && uploadLocationURI != string.Empty)
                                {
                                    if (!uploadLocationURI.EndsWith("\\"))
                                    {
                                        uploadLocationURI += "\\";
                                    }

                                    string newDirectory = System.Guid.NewGuid().ToString();
                                    intermediateUriValue = web.ID.ToString() + "\\" + list.ID.ToString() + "\\" + newDirectory + "\\";
                                    newServerPath = uploadLocationURI + intermediateUriValue;

                                    if (!string.IsNullOrEmpty(iisBaseUrl))
                                    {
                                        newClientPath = iisBaseUrl + intermediateUriValue.Replace("\\", "/");
                                    }

                                    try
                                    {
                                        if (Directory.Exists(uploadLocationURI + intermediateUriValue))
                                        {
                                            System.Diagnostics.Trace.WriteLine("That path exists already.");
                                            return;
                                        }

                                        Directory.CreateDirectory(uploadLocationURI + intermediateUriValue);
                                        System.Diagnostics.Trace.WriteLine("The directory was created successfully");
                                    }
                                    catch (Exception)
                                    {
                                        throw new Exception("The directory to upload files into could not be created {0}");
                                    }
                                    finally
                                    {
                                    }
                                }
                            }

                            ExternalFileInfo tFile = new ExternalFileInfo();

                            if (fileUploadControls[i] != null && fileUploadControls[i].HasFile)
                            {
                                fileUploadControls[i].SaveAs(newServerPath + fileUploadControls[i].FileName);
                                tFile.IsInLocalFileStore = true;
                                tFile.ServerPath = newServerPath;
                                tFile.ClientPath = newClientPath;
                                tFile.ClientLink = newClientPath + fileUploadControls[i].FileName;
                                tFile.IsPrimary = false;
                                tFile.FileName = fileUploadControls[i].FileName;
                            }

                            metadata.Files.Add(tFile);
                        }
                    }
                    else
                    {
                        if (nonHostedContentList[i].Checked && nonHostedContentTextList[i].Text != null && nonHostedContentTextList[i].Text != string.Empty)
                        {
                            ExternalFileInfo tFile = new ExternalFileInfo();
                            tFile.IsInLocalFileStore = false;
                            tFile.ServerPath = string.Empty;
                            tFile.ClientPath = string.Empty;
                            tFile.ClientLink = nonHostedContentTextList[i].Text;
                            tFile.IsPrimary = false;
                            tFile.FileName = nonHostedContentTextList[i].Text;
                            metadata.Files.Add(tFile);
                        }
                    }
                }

                // When the primary was deleted, the first remaining entry becomes primary, with
                // existing entries first and then new ones. If no entries remain, none is primary.
                if (primaryFileDeleted)
                {
                    metadata.UpdatePrimaryInformation = true;
                    if (metadata.Files.Count > 0)
                    {
                        metadata.Files[0].IsPrimary = true;
                        if (metadata.Files[0].IsInLocalFileStore)
                        {
                            SaveUploadLocation(newServerPath + metadata.Files[0].FileName);
                        }
                        else
                        {
                            SaveUploadLocation(string.Empty);
                        }
                    }
                    else
                    {
                        SaveUploadLocation(string.Empty);
                    }
                }

                string serializedString = ExternalFilesMetadata.Serialize(metadata);
                SaveLocationPrimaryFile(serializedString);
                System.Diagnostics.Trace.WriteLine("exiting UpdateFieldValueInEdit method");
            }
        }

        /// <summary>
        /// Builds and stores the serialized metadata for the current mode before the base call
        /// runs, so the base call sees the Value just set. Display mode does nothing besides the
        /// base call.
        /// </summary>
        public override void UpdateFieldValueInItem()
        {
            System.Diagnostics.Trace.WriteLine("entering UpdateFieldValueinItem method");
            if (this.ControlMode == SPControlMode.Edit)
            {
                this.UpdateFieldValueInEdit();
            }
            else if (this.ControlMode == SPControlMode.New)
            {
                UpdateFieldValueInNew();
            }

            base.UpdateFieldValueInItem();
            System.Diagnostics.Trace.WriteLine("exiting UpdateFieldValueInItem method");
        }

        /// <summary>
        /// Builds the same web ID, list ID and GUID folder path as the update methods and creates
        /// the folder. Unlike them, it continues when the folder already exists. When no upload
        /// location is configured it creates nothing, and both outputs reduce to the configured
        /// prefixes. The client path replaces backslashes with slashes even when no IIS base URL is
        /// set.
        /// </summary>
        public void CreateSubDirectoryInLFS(out string newServerPath, out string newClientPath)
        {
            SPWeb web = this.Web;
            SPList list = this.List;
            string intermediateUriValue = string.Empty;
            string uploadLocationURI = string.Empty;
            string iisBaseUrl = string.Empty;
            if (Field.GetCustomProperty("Upload Location URI") != null)
            {
                uploadLocationURI = (string)Field.GetCustomProperty("Upload Location URI");
            }

            if (Field.GetCustomProperty("IIS Base URL") != null)
            {
                iisBaseUrl = (string)Field.GetCustomProperty("IIS Base URL");
            }

            if (uploadLocationURI != null && uploadLocationURI != string.Empty)
            {
                if (!uploadLocationURI.EndsWith("\\"))
                {
                    uploadLocationURI += "\\";
                }

                string newDirectory = System.Guid.NewGuid().ToString();
                intermediateUriValue = web.ID.ToString() + "\\" + list.ID.ToString() + "\\" + newDirectory + "\\";

                try
                {
                    if (Directory.Exists(uploadLocationURI + intermediateUriValue))
                    {
                        System.Diagnostics.Trace.WriteLine("That path exists already.");
                    }

                    Directory.CreateDirectory(uploadLocationURI + intermediateUriValue);
                    System.Diagnostics.Trace.WriteLine("The directory was created successfully");
                }
                catch (Exception)
                {
                    throw new Exception("The directory to upload files into could not be created {0}");
                }
                finally
                {
                }
            }

            newServerPath = uploadLocationURI + intermediateUriValue;
            newClientPath = iisBaseUrl + intermediateUriValue.Replace("\\", "/");
        }

        /// <summary>
        /// Returns the URL unchanged only when it is non-empty and passes SharePoint's
        /// allowed-protocol check; otherwise it returns an empty string, which renders as a link
        /// with no target.
        /// </summary>
        private static string GetLinkUrl(string url)
        {
            if (!string.IsNullOrEmpty(url) && SPUrlUtility.IsProtocolAllowed(url, true))
            {
                return url;
            }

            return string.Empty;
        }

        /// <summary>
        /// Receives the primary file's server path, or an empty string for links and for empty
        /// results, but only writes trace lines and stores nothing.
        /// </summary>
        private void SaveUploadLocation(string value)
        {
            System.Diagnostics.Trace.WriteLine("entering SaveUploadLocation method");
            System.Diagnostics.Trace.WriteLine("exiting SaveUploadLocation method");
        }

        /// <summary>
        /// Writes the same string to ItemFieldValue and to Value, so later reads of either return
        /// the saved metadata.
        /// </summary>
        private void SaveLocationPrimaryFile(string value)
        {
            System.Diagnostics.Trace.WriteLine("entering SaveLocationPrimary method");
            this.FilesMetaDataSerializedString = value;
            this.Value = value;
            System.Diagnostics.Trace.WriteLine("exiting SaveLocationPrimary method");
        }

        /// <summary>
        /// Scans the web's fields for the first one titled "UploadLocation" and reads its upload
        /// location and IIS base URL properties. Both outputs stay empty when no field matches.
        /// </summary>
        private static void GetUploadLocationURI(SPWeb web, out string uriValue, out string iisBaseUrl)
        {
            System.Diagnostics.Trace.WriteLine("entering GetUploadLocationURI method");
            uriValue = string.Empty;
            iisBaseUrl = string.Empty;
            SPFieldCollection fields = web.Fields;
            if (fields != null)
            {
                foreach (SPField field in fields)
                {
                    if (field.Title == "UploadLocation")
                    {
                        uriValue = (string)field.GetCustomProperty("Upload Location URI");
                        iisBaseUrl = (string)field.GetCustomProperty("IIS Base URL");
                        break;
                    }
                }
            }

            System.Diagnostics.Trace.WriteLine("exiting GetUploadLocationURI method");
        }
    }

}
