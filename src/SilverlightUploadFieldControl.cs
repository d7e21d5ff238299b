/*
 * Silverlight variant of the upload field control. When editing, it serializes the current file
 * list and store paths into a hidden field and passes that field's client id to the Silverlight
 * uploader, which writes the edited list back there. On postback, OnRaisePostDataChangedEvent
 * decodes that list and converts media and presentation files in the upload folder to .wmv through
 * external processes run one after another. It then deletes files marked for deletion and replaces
 * FilesMetaData, whose setter stores the serialized list in the item value. IsInUploadFolder gates
 * every conversion and deletion.
 */
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.SilverlightControls;
using System.Collections.Generic;
using System;
using System.Diagnostics;


namespace UploadFiles
{
    public class SilverlightUploadFieldControl : UploadFilesFieldControl
    {
        private HiddenField filesHiddenField;
        /// <summary>
        /// Built once from the stored metadata and FileStorePaths, whose first use can pick a new
        /// GUID folder and cache it in view state; later changes to FilesMetaData are not
        /// reflected.
        /// </summary>
        private FileXml FileXml
        {
            get
            {
                if (fileXml != null) return fileXml;

                fileXml = new FileXml();
                fileXml.ServerPath = FileStorePaths.FileStorePath;
                fileXml.ClientUrl = FileStorePaths.FileStoreUrl;

                foreach (ExternalFileInfo info in FilesMetaData.Files)
                {
                    FileData data = new FileData();
                    data.IsPrimary = info.IsPrimary;
                    data.FileType = info.IsInLocalFileStore ? FileType.Local : FileType.Reference;
                    data.FileName = info.FileName;
                    fileXml.Files.Add(data);
                }

                return fileXml;
            }

            set
            {
                fileXml = value;
            }
        }
        private FileXml fileXml;


        protected override string DefaultTemplateName
        {
            get
            {
                return "SilverlightUploadFieldControl";
            }
        }

       
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Adds a ScriptManager only when the page has none, since a page may hold just one and
            // the Silverlight control needs one.
            ScriptManager scmgr = ScriptManager.GetCurrent(Page);

            if (scmgr == null)
            {
                scmgr = new ScriptManager();
                Controls.Add(scmgr);
            }
        }

        /// <summary>
        /// Overridden to create child controls for new upload and SilverLight control.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (Field == null || ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.Display) return;
            
            base.CreateChildControls();
            // The template must contain a HiddenField with this id; the value assignment below
            // depends on it.
            filesHiddenField = TemplateContainer.FindControl("FilesHiddenField") as HiddenField;

            var serializedItems = FileXml.Serialize(FileXml);
            // Strips line breaks so the XML travels as one line; it is HTML-encoded next and
            // decoded with HtmlDecode on postback.
            serializedItems = serializedItems.Replace("\n", string.Empty).Replace("\r", string.Empty);

            filesHiddenField.Value = HttpUtility.HtmlEncode(serializedItems);

            var uploadPage = @"/ClientBin/UploadHandler.aspx";

            Silverlight silverlightControl = new Silverlight();
            silverlightControl.ID = "SilverlightFileUploadXaml";
            silverlightControl.Source = "~/ClientBin/ALTAVEX.Silverlight.FileUpload.xap";
            silverlightControl.Width = new Unit(400);
            silverlightControl.Height = new Unit(320);
            // InitParameters is a comma-separated key=value list; filesTextField carries the
            // hidden field's rendered id so the uploader can write the edited file list into it.
            silverlightControl.InitParameters = string.Format("uploadPage={0},filesTextField={1}", uploadPage, filesHiddenField.ClientID);

            Controls.Add(silverlightControl);
        }

      
        protected override void OnRaisePostDataChangedEvent()
        {
            base.OnRaisePostDataChangedEvent();

            if (Field == null || ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.Display) return;

            // The primary name is read from the stored list before it is replaced, so a rename or
            // conversion of the primary file can be detected further down.
            var primaryFileName = string.Empty;

            foreach (ExternalFileInfo info in FilesMetaData.Files)
            {
                if (info.IsPrimary)
                {
                    primaryFileName = info.FileName;
                    break;
                }
            }

            var arguments = string.Empty;
            var argumentsMPEG = string.Empty;
            var argumentsSWF = string.Empty;
            var fileName = string.Empty;
            var newFileName = string.Empty;
            var newFileNameWMV = string.Empty;
            var index = 0;

            // The three Process objects are reused for every file; each Start launches a new run
            // with whatever Arguments were last assigned.
            var ffmpeg = new Process();

            var flashspringSE = new Process();

            var f2vcmdln = new Process();

            ffmpeg.StartInfo.FileName = @"C:\ffmpeg.exe";

            f2vcmdln.StartInfo.FileName = @"C:\f2vcmdln.exe";
            flashspringSE.StartInfo.FileName = @"C:\flashspringSE.exe";

            var files = new ExternalFilesMetadata();

            //Populate files metadata
            if (filesHiddenField.Value == null) return;

            FileXml xml = FileXml.Deserialize(HttpUtility.HtmlDecode(filesHiddenField.Value));

            foreach (FileData data in xml.Files)
            {
                fileName = data.FileName;
                // Lowercased only for extension tests; data.FileName keeps its case for paths.
                fileName = fileName.ToLower();
                // Argument strings wrap paths in double quotes, so a quote in the name or folder
                // excludes the file from conversion.
                var hasQuote = (data.FileName + xml.ServerPath).IndexOf('"') != -1;
                var inUploadFolder = IsInUploadFolder(xml.ServerPath, data.FileName);

                // Extension tests are substring matches anywhere in the name, so "clip.mp4" and
                // "clip.mp4.bak" both qualify.
                if (!hasQuote && inUploadFolder && (fileName.IndexOf(".mpg") != -1 || fileName.IndexOf(".mpeg") != -1 || fileName.IndexOf(".avi") != -1 || fileName.IndexOf(".mov") != -1 || fileName.IndexOf(".mp3") != -1 || fileName.IndexOf(".mp4") != -1))
                {
                    // A name containing both .avi and one of these takes this branch; .avi alone
                    // uses the other ffmpeg options.
                    if ((fileName.IndexOf(".mpg") != -1 || fileName.IndexOf(".mov") != -1 || fileName.IndexOf(".mpeg") != -1 || fileName.IndexOf(".mp3") != -1 || fileName.IndexOf(".mp4") != -1))
                    {
                        // Example: "My-Clip.final.mov" is cut at its first dot to "My-Clip", gets
                        // ".wmv", then loses spaces and hyphens, giving "MyClip.wmv".
                        newFileName = data.FileName;
                        index = newFileName.IndexOf(".");
                        newFileName = newFileName.Remove(index);
                        newFileName += ".wmv";
                        newFileName = newFileName.Replace(" ", "");
                        newFileName = newFileName.Replace("-", "");
                        arguments = "-i " + '"' + xml.ServerPath + data.FileName + '"' + " -s cif -vcodec wmv2 -acodec wmav2 " + '"' + xml.ServerPath + newFileName + '"';
                        ffmpeg.StartInfo.Arguments = arguments;
                    }
                    else if (fileName.IndexOf(".avi") != -1)
                    {
                        newFileName = data.FileName;
                        index = newFileName.IndexOf(".");
                        newFileName = newFileName.Remove(index);
                        newFileName += ".wmv";
                        newFileName = newFileName.Replace(" ", "");
                        newFileName = newFileName.Replace("-", "");
                        arguments = "-i " + '"' + xml.ServerPath + data.FileName + '"' + " -vcodec wmv2 -b 500 -acodec wmav2 " + '"' + xml.ServerPath + newFileName + '"';
                        ffmpeg.StartInfo.Arguments = arguments;
                    }
                    ffmpeg.Start();
                    ffmpeg.WaitForExit();
                    // Only a zero exit code deletes the source and renames the entry; otherwise
                    // the original name stays in the list.
                    if (ffmpeg.ExitCode == 0)
                    {
                        var mediaFile = new FileInfo(xml.ServerPath + data.FileName);
                        mediaFile.Delete();
                        data.FileName = newFileName;
                    }
                }
                else if (!hasQuote && inUploadFolder && fileName.IndexOf(".ppt") != -1)
                {
                    newFileName = data.FileName;
                    index = newFileName.IndexOf(".");
                    newFileName = newFileName.Remove(index);
                    newFileName += ".swf";
                    newFileName = newFileName.Replace(" ", "");
                    newFileName = newFileName.Replace("-", "");
                    argumentsSWF = "s " + '"' + xml.ServerPath + data.FileName + '"' + ' ' + '"' + xml.ServerPath + newFileName + '"' + " -c off -k off -la on -lt 2 -sa on -st 2";
                    flashspringSE.StartInfo.Arguments = argumentsSWF;
                    flashspringSE.Start();
                    flashspringSE.WaitForExit();
                    var pptFile = new FileInfo(xml.ServerPath + data.FileName);
                    // bird2mpeg.ini has no directory, so it resolves against the working
                    // directory; the task created here is edited and then run by the calls that
                    // follow, each waiting for the previous one.
                    argumentsMPEG = "createtask -p1 " + '"' + xml.ServerPath + newFileName + '"' + " -p2 bird2mpeg.ini";
                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();
                    argumentsMPEG = "modifytask -p1 bird2mpeg.ini -p2 Target-vCovSettings -p3 VideoType -p4 1";

                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();

                    argumentsMPEG = "modifytask -p1 bird2mpeg.ini -p2 Target-vCovSettings -p3 MPEGCodecID -p4 2";

                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();

                    argumentsMPEG = "modifytask -p1 bird2mpeg.ini -p2 Target-vCovSettings -p3 EndFrame -p4 200";

                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();

                    argumentsMPEG = "modifytask -p1 bird2mpeg.ini -p2 Target-vCovSettings -p3 IsBackgroundColor -p4 1";
                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();

                    argumentsMPEG = "modifytask -p1 bird2mpeg.ini -p2 Target-vCovSettings -p3 BackgroundColor -p4 16777215";
                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();

                    argumentsMPEG = "modifytask -p1 bird2mpeg.ini -p2 Target-aCovSettings -p3 Source -p4 0";
                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();
                    // After execute, the code expects an .mpg with the same base name in
                    // ServerPath.
                    argumentsMPEG = "execute -p1 bird2mpeg.ini";
                    f2vcmdln.StartInfo.Arguments = argumentsMPEG;
                    f2vcmdln.Start();
                    f2vcmdln.WaitForExit();

                    var swfFile = new FileInfo(xml.ServerPath + newFileName);
                    swfFile.Delete();
                    // Example: "MyDeck.swf" becomes "MyDeck.mpg" here and "MyDeck.wmv" for the
                    // final output.
                    index = newFileName.IndexOf(".");
                    newFileName = newFileName.Remove(index);
                    newFileName += ".mpg";

                    newFileNameWMV = newFileName;
                    index = newFileNameWMV.IndexOf(".");
                    newFileNameWMV = newFileNameWMV.Remove(index);
                    newFileNameWMV += ".wmv";

                    arguments = "-i " + '"' + xml.ServerPath + newFileName + '"' + " -s cif -vcodec wmv2 -acodec wmav2 " + '"' + xml.ServerPath + newFileNameWMV + '"';
                    ffmpeg.StartInfo.Arguments = arguments;
                    ffmpeg.Start();
                    ffmpeg.WaitForExit();
                    // The .mpg is deleted before the exit code is checked, so on failure only the
                    // original presentation remains.
                    var mpegFile = new FileInfo(xml.ServerPath + newFileName);
                    mpegFile.Delete();
                    if (ffmpeg.ExitCode == 0)
                    {
                        pptFile.Delete();
                        data.FileName = newFileNameWMV;
                    }
                }
                // Compared after any conversion: a stored primary "Talk.mov" now named "Talk.wmv",
                // or a different primary file, sets UpdatePrimaryInformation.
                if (data.IsPrimary)
                {
                    if (data.FileName != primaryFileName) files.UpdatePrimaryInformation = true;
                }

                if (data.FileAction == FileAction.Delete)
                {
                    // Deleted entries leave the list whether or not the file exists or lies in the
                    // upload folder; only the disk deletion is gated.
                    var path = Path.Combine(xml.ServerPath, data.FileName);

                    if (inUploadFolder && File.Exists(path)) File.Delete(path);
                }
                //Add or leave untracked, depending on file action state.
                else
                {
                    // Local files record the posted server path and client URL, with ClientLink as
                    // URL plus name; references keep empty paths and the name itself as
                    // ClientLink.
                    var externalFile = new ExternalFileInfo() 
                    { 
                        FileName = data.FileName, 
                        IsPrimary = data.IsPrimary, 
                        IsInLocalFileStore = data.FileType == FileType.Local,
                        ServerPath = data.FileType == FileType.Local ? xml.ServerPath : string.Empty,
                        ClientPath = data.FileType == FileType.Local ? xml.ClientUrl : string.Empty,
                        ClientLink = data.FileType == FileType.Local ? xml.ClientUrl + data.FileName : data.FileName,
                        Action = FileInfoAction.None
                    };
                    files.Files.Add(externalFile);
                }
            }
            //Update files only if the posted list has files, kept or deleted. We don't want to save just 
            //for field name changes.
            if (files.Files.Count == 0 && xml.Files.Count == 0) return;

            // The setter serializes the list into ItemFieldValue, so this is where posted changes
            // reach the item.
            FilesMetaData = files;
        }

        /// <summary>
        /// Resolves the store root from BaseFilePath, or the current directory when that is empty,
        /// and requires both Path.Combine and plain concatenation of folder and name to land under
        /// it, since deletion builds paths one way and conversion the other.
        /// </summary>
        private bool IsInUploadFolder(string folder, string fileName)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(fileName)) return false;
            try
            {
                var basePath = FileStorePaths.BaseFilePath;
                var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                // Example: folder D:\Store\w\l\g\ with name ..\..\..\..\x resolves to D:\x and
                // fails; a rooted name replaces the folder in Path.Combine and fails likewise.
                var combined = Path.GetFullPath(Path.Combine(folder, fileName));
                var joined = Path.GetFullPath(folder + fileName);
                return combined.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && joined.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path error, such as invalid characters, counts as outside, so the file is
                // neither converted nor deleted but still stays in the list.
                return false;
            }
        }


    }
}
