/*
 * Field-settings editor for the upload field: it shows the stored upload location, IIS base URL
 * and upload method, and on save joins them with "###" into one string that UploadFiles.Update
 * splits back into three custom properties. New fields pass that string through
 * UpdateUploadLocation, and existing fields set UploadLocation directly. In both cases
 * ValidateDirectory first checks the location and adds trailing separators.
 */
using Microsoft.SharePoint.WebControls;
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Microsoft.SharePoint;
using System.Web;

namespace UploadFiles
{
    public class FilesUploadPropEditControl : UserControl, IFieldEditor
    {
        protected TextBox txtSiteURL;
        protected TextBox txtIISBaseURL;
        protected DropDownList uploadTypeDDList;
        private string uploadLocationValue = " ";
        private string iisBaseURLValue = " ";
        private string uploadMethod = "HTTP Post upload";

        public void InitializeWithField(SPField field)
        {
            UploadFiles upload = field as UploadFiles;

            if (upload != null)
            {
                // Creates the drop-down items first, so SetUploadMethodSelectedValue below has
                // items to search.
                EnsureChildControls();
                
                //Check post back
                uploadLocationValue = txtSiteURL.Text;
                iisBaseURLValue = txtIISBaseURL.Text;

                // The text box values were captured above, before stored properties overwrite the
                // boxes. The existing-field branch of OnSaveChange does not reread the boxes, so
                // it uses the text they held at that point.
                if (upload.GetCustomProperty("Upload Location URI") != null)
                {
                    txtSiteURL.Text = upload.GetCustomProperty("Upload Location URI").ToString();
                }
                if (upload.GetCustomProperty("IIS Base URL") != null)
                {
                    txtIISBaseURL.Text = upload.GetCustomProperty("IIS Base URL").ToString();
                }
                if (upload.GetCustomProperty("UploadMethod") != null)
                {
                    uploadMethod = upload.GetCustomProperty("UploadMethod").ToString();
                }
                SetUploadMethodSelectedValue();
            }
        }

        public void SetUploadMethodSelectedValue()
        {
            if (!IsPostBack)
            {
                if (!string.IsNullOrEmpty(uploadMethod))
                {
                    // Matches by item text, which must equal one of the two strings added in
                    // CreateChildControls; an unknown stored value leaves the default selection.
                    ListItem selectedItem = uploadTypeDDList.Items.FindByText(uploadMethod);
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the new field containig control is placed in its own section.
        /// </summary>
        public bool DisplayAsNewSection
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Called before field is created.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="isNewField"></param>
        public void OnSaveChange(SPField field, bool isNewField)
        {
            UploadFiles upload = field as UploadFiles;
            if(!string.IsNullOrEmpty(uploadTypeDDList.SelectedValue))
            {
                uploadMethod = uploadTypeDDList.SelectedValue;
            }
            else
            {
                uploadMethod = "HTTP Post upload";
            }
            if (isNewField)
            {

                uploadLocationValue = txtSiteURL.Text;
                iisBaseURLValue = txtIISBaseURL.Text;

                ValidateDirectory();
                // Example: an existing "D:\Store" and "files" become "D:\Store\###files/###HTTP
                // Post upload", which UploadFiles.Update splits on "###".
                upload.UpdateUploadLocation(uploadLocationValue + "###" + iisBaseURLValue + "###" + uploadMethod);
            }
            else
            {
                ValidateDirectory();
                // Existing fields skip rereading the text boxes and use the values captured in
                // InitializeWithField.
                upload.UploadLocation = uploadLocationValue + "###" + iisBaseURLValue + "###" + uploadMethod;
            }
        }

        public void ValidateDirectory()
        {
            // An empty location skips both the existence check and formatting, so the base URL
            // then gets no trailing slash.
            if (!(string.IsNullOrEmpty(uploadLocationValue)))
            {
                if (Directory.Exists(uploadLocationValue))
                {
                    FormatUploadLocation();
                }
                else
                {
                    // Throwing stops the save, so nothing is stored for a path that does not exist
                    // here.
                    throw new SPException("Check if the UploadLocationURI exists. If network share, make sure you are authenticated to the share.");
                }
            }
        }

        public void FormatUploadLocation()
        {
            if (!(string.IsNullOrEmpty(uploadLocationValue)))
            {
                if (!(uploadLocationValue.EndsWith(@"\")))
                {
                    uploadLocationValue += @"\";
                }
            }
            if (!(string.IsNullOrEmpty(iisBaseURLValue)))
            {
                if (!(iisBaseURLValue.EndsWith(@"/")))
                {
                    iisBaseURLValue += "/";
                }
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // These texts are compared verbatim against the stored UploadMethod by UploadFiles and
            // UploadFilesFieldControl to choose the rendering control.
            uploadTypeDDList.Items.Add(@"HTTP Post upload");
            uploadTypeDDList.Items.Add(@"Silverlight upload");
        }
    }
}
