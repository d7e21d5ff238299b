using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;

namespace UploadFiles
{
    /// <summary>
    /// Custom multi-line text field. The field control stores the serialized ExternalFilesMetadata
    /// XML as its value.
    /// </summary>
    class UploadFiles : SPFieldMultiLineText
    {
        /// <summary>
        /// Shared by all instances and threads, so every access locks it. Keyed by ContextId, it
        /// holds values that Update has not yet persisted.
        /// </summary>
        private static Dictionary<object, string> updatedUploadLocation = new Dictionary<object, string>();
        private string uploadLocation;

        /// <summary>
        /// Constructor to create new Upload Large File SPField.
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="fieldName"></param>
        public UploadFiles(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { 
            this.DisplaySize = "8000";
        }

        /// <summary>
        /// Constructor to create new Upload Large File SPField. 
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="typeName"></param>
        /// <param name="displayName"></param>
        public UploadFiles(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) 
        { 
            this.DisplaySize = "8000";
        }

        /// <summary>
        /// Gets field rendering control
        /// </summary>
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                string displayMode = string.Empty;
                // A missing, empty or unrecognized method falls back to the HTTP Post control.
                if (GetCustomProperty("UploadMethod") != null)
                {
                    displayMode = GetCustomProperty("UploadMethod").ToString();
                }

                if (!string.IsNullOrEmpty(displayMode))
                {
                    if (displayMode.Equals("HTTP Post upload"))
                    {
                        BaseFieldControl fieldControl = new HttpUploadFilesFieldControl();
                        return fieldControl;
                    }
                    else if (displayMode.Equals("Silverlight upload"))
                    {
                        SilverlightUploadFieldControl fieldControl = new SilverlightUploadFieldControl();
                        fieldControl.DisplaySize = 8000;
                        return fieldControl;
                    }
                }

                return new HttpUploadFilesFieldControl();
            }
        }

        /// <summary>
        /// Converts string to ensure data integrity. 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override string GetValidatedString(object value)
        {
            return base.GetValidatedString(value);
        }

        /// <summary>
        /// Gets or sets the upload location user entered in manage fields custom UI
        /// </summary>
        public string UploadLocation
        {
            get
            {
                // A pending value for the current context takes precedence over the one set
                // directly.
                lock (updatedUploadLocation) return updatedUploadLocation.ContainsKey(ContextId) ? updatedUploadLocation[ContextId] : uploadLocation;
            }
            set
            {
                uploadLocation = value;
            }
        }

        /// <summary>
        /// Updates upload location.
        /// </summary>
        /// <param name="value"></param>
        public void UpdateUploadLocation(string value)
        {
            lock (updatedUploadLocation) updatedUploadLocation[ContextId] = value;
        }

        /// <summary>
        /// Contextid is the current context (or, without one, the context type) for placing the new value so that
        /// the UploadLocation property only retrieves the location for the appropriate context.
        /// </summary>
        public object ContextId
        {
            get
            {
                // Without a current context, all callers share the typeof(SPContext) key.
                return (object)SPContext.Current ?? typeof(SPContext);
            }
        }
        /// <summary>
        /// Updates the field. Override to remove updated UploadLocation for this context.
        /// </summary>
        public override void Update()
        {

            // Expects "location###url###method". With fewer than three parts the custom properties
            // stay unchanged, and parts after the third are ignored.
            string[] uploadLocationArray = UploadLocation == null ? null : UploadLocation.Split(new string[] { "###" }, System.StringSplitOptions.None);
            if (uploadLocationArray != null && uploadLocationArray.Length > 2)
            {
                SetCustomProperty("Upload Location URI", uploadLocationArray[0]);
                SetCustomProperty("IIS Base URL", uploadLocationArray[1]);
                SetCustomProperty("UploadMethod", uploadLocationArray[2]);
            }

            base.Update();

            // The pending entry is removed only after base.Update, so later reads in this context
            // return the directly set value.
            lock (updatedUploadLocation)
            {
                if (updatedUploadLocation.ContainsKey(ContextId))
                {
                    updatedUploadLocation.Remove(ContextId);
                }
            }
        }

        /// <summary>
        /// Called when the UploadLam field is created.
        /// </summary>
        /// <param name="op"></param>
        public override void OnAdded(SPAddFieldOptions op)
        {
            // Update writes the value passed through UpdateUploadLocation, while the field was
            // new, into its custom properties.
            base.OnAdded(op);
            Update();
        }
    }
}
