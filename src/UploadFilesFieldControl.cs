using System;
using System.Collections.Generic;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Xml.Serialization;
using System.IO;
using System.Web.UI.HtmlControls;
using System.Web.Script.Serialization;

namespace UploadFiles
{
    public class UploadFilesFieldControl : BaseFieldControl, IPostBackDataHandler
    {
        /// <summary>
        /// Enumerator containing the state of the display modes
        /// </summary>
        public enum UploadDisplayMode
        {
            /// <summary>
            /// Standard HTTP Post upload
            /// </summary>
            HttpUpload,
            /// <summary>
            /// Upload via SilverLight
            /// </summary>
            Silverlight
        };

        /// <summary>
        /// Gets display mode of upload control.
        /// </summary>
        public UploadDisplayMode DisplayMode
        {
            get
            {
                this.EnsureChildControls();

                // Same fallback as UploadFiles.FieldRenderingControl: anything but "Silverlight
                // upload" means HTTP upload.
                if (Field.GetCustomProperty("UploadMethod") == null)
                {
                    return UploadDisplayMode.HttpUpload;
                }

                string uploadMethod = Field.GetCustomProperty("UploadMethod").ToString();
                if (string.IsNullOrEmpty(uploadMethod)) return UploadDisplayMode.HttpUpload;
                if (uploadMethod == "Silverlight upload") return UploadDisplayMode.Silverlight;
                return UploadDisplayMode.HttpUpload;
            }
        }

        /// <summary>
        /// Gets files metadata object. Deserializes files value from field storage if present.
        /// </summary>
        protected ExternalFilesMetadata FilesMetaData
        {
            get
            {
                if (filesMetaData != null) return filesMetaData;

                // Deserialized once per request. A null or empty value gives empty metadata
                // instead of an exception.
                object value = ItemFieldValue;

                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    filesMetaData = new ExternalFilesMetadata();
                }
                else
                {
                    filesMetaData = ExternalFilesMetadata.Deserialize(value.ToString());
                }

                return filesMetaData;
            }
            set
            {
                this.filesMetaData = value;
                ItemFieldValue = ExternalFilesMetadata.Serialize(value);
            }
        }

        /// <summary>
        /// Gets path where control should upload file.
        /// </summary>
        protected LocalFileStorePaths FileStorePaths
        {
            get
            {
                // Lookup order: this request's cache, then ViewState, then the field settings. A
                // folder chosen on the first request is reused on postbacks.
                if (fileStorePaths != null) return fileStorePaths;

                if (this.ViewState["fileStorePaths"] != null)
                    return (LocalFileStorePaths)this.ViewState["fileStorePaths"];

                var baseFilePath = Field.GetCustomProperty("Upload Location URI").ToString();

                var baseUrl = Field.GetCustomProperty("IIS Base URL").ToString();

                fileStorePaths = new LocalFileStorePaths();
                fileStorePaths.BaseFilePath = baseFilePath;
                fileStorePaths.BaseUrl = baseUrl;

                // An item that already has a local file reuses that file's folder and URL. This
                // result is not put in ViewState.
                if (FilesMetaData.Files.Count > 0)
                {
                    foreach (ExternalFileInfo info in FilesMetaData.Files)
                    {
                        if (!info.IsInLocalFileStore) continue;

                        fileStorePaths.FileStorePath = info.ServerPath;
                        fileStorePaths.FileStoreUrl = info.ClientPath;

                        return fileStorePaths;
                    }
                }

                //No file in the local file store yet: a new folder.
                var webId = Web.ID.ToString();
                var listId = List.ID.ToString();
                // Each new item gets a fresh GUID folder. ViewState keeps the folder the same
                // across postbacks.
                var uploadFolder = Guid.NewGuid().ToString();

                // Example: base @"D:\Store" and URL "/files" give @"D:\Store\{web}\{list}\{guid}\"
                // and "/files/{web}/{list}/{guid}/".
                fileStorePaths.FileStorePath = Path.Combine(baseFilePath, string.Format(@"{0}\{1}\{2}\", webId, listId, uploadFolder));
                fileStorePaths.FileStoreUrl = baseUrl + (baseUrl.EndsWith("/")?"":"/") + string.Format(@"{0}/{1}/{2}/", webId, listId, uploadFolder);

                ViewState["fileStorePaths"] = fileStorePaths;

                return fileStorePaths;
            }
        }

        /// <summary>
        /// Name of the default template to use when rendering the field control
        /// </summary>
        protected override string DefaultTemplateName
        {
            get
            {
                return "UploadFilesFieldControl";
            }
        }

        private ExternalFilesMetadata filesMetaData;
        private LocalFileStorePaths fileStorePaths;


        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            
        }

        protected override void OnPreRender(EventArgs e)
        {
            Trace.WriteLine("Lifecycle: OnPreRender");

            // Registration makes the page call LoadPostData on the next postback even when no
            // posted key matches this control.
            Page.RegisterRequiresPostBack(this);

            base.OnPreRender(e);
        }

        /// <summary>
        /// Determines what control caused a postback
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        protected static Control GetPostBackControl(Page page)
        {
            Control postbackControlInstance = null;
            // __EVENTTARGET names controls that post through __doPostBack. A Button submits its
            // own name as a form key instead, which is why the form keys are scanned.
            string postbackControlName = page.Request.Params.Get("__EVENTTARGET");
            if ((postbackControlName != null) && (postbackControlName != string.Empty))
            {
                postbackControlInstance = page.FindControl(postbackControlName);
            }
            else
            {
                foreach (string key in page.Request.Form)
                {
                    Control ctrl = page.FindControl(key);
                    if (ctrl is System.Web.UI.WebControls.Button)
                    {
                        postbackControlInstance = ctrl;
                        break;
                    }
                }
            }

            return postbackControlInstance;
        }

  
        /// <summary>
        /// Loads any postback data that was part of postback. If there are no values from postback returns True.
        /// </summary>
        /// <returns></returns>
        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            return OnLoadPostData(postDataKey, postCollection);
        }

        /// <summary>
        /// Loads any postback data that was part of postback. If there are no values from postback returns True.
        /// </summary>
        /// <param name="postDataKey"></param>
        /// <param name="postCollection"></param>
        /// <returns></returns>
        protected virtual bool OnLoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            // Returning true makes the page always call RaisePostDataChangedEvent afterwards.
            return true;
        }

        /// <summary>
        /// Raises a PostbackDataChanged event if necessary after the postback.
        /// </summary>
        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            OnRaisePostDataChangedEvent();
        }

        /// <summary>
        /// Raises a PostbackDataChanged event if necessary after the postback.
        /// </summary>
        protected virtual void OnRaisePostDataChangedEvent()
        {
            
        }

        /// <summary>
        /// Creates new directory 
        /// </summary>
        /// <param name="fileStorePath"></param>
        protected void CreateSubDirectoryInLFS(string fileStorePath)
        {
            // Null, empty or already existing paths are left alone.
            if (!(string.IsNullOrEmpty(fileStorePath) || Directory.Exists(fileStorePath)))
            {
               Directory.CreateDirectory(fileStorePath);
            }
        }

        /// <summary>
        /// Saves the upload location in the list item.
        /// </summary>
        /// <param name="value">Upload Location</param>
        protected virtual void SaveUploadLocation(string value)
        {
            Item["PodcastFile"] = value;
        }
    }
}
