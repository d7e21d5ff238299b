/*
 * Unit tests that call the field's classes in process, without the example site. They serialize
 * and read back the two XML formats and check which argument errors each reader raises. They also
 * follow how the UploadFiles column stores its three settings and picks its rendering control from
 * the UploadMethod custom property, and they save and reload an RBL's view state.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Xunit;

namespace UploadFiles.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ExternalFilesMetadataRoundTrips()
        {
            // UpdatePrimaryInformation and each file's flags and link must survive Serialize
            // followed by Deserialize.
            var metadata = new ExternalFilesMetadata { UpdatePrimaryInformation = true };
            metadata.Files.Add(new ExternalFileInfo { FileName = "a.txt", IsPrimary = true, IsInLocalFileStore = true, ClientLink = "http://x/a.txt" });

            var back = ExternalFilesMetadata.Deserialize(ExternalFilesMetadata.Serialize(metadata));

            Assert.True(back.UpdatePrimaryInformation);
            Assert.Equal("a.txt", back.Files[0].FileName);
            Assert.True(back.Files[0].IsPrimary);
            Assert.Equal("http://x/a.txt", back.Files[0].ClientLink);
        }

        [Fact]
        public void ExternalFilesMetadataRejectsMissingOrForeignInput()
        {
            Assert.Throws<ArgumentNullException>(() => ExternalFilesMetadata.Serialize(null));
            Assert.Throws<ArgumentNullException>(() => ExternalFilesMetadata.Deserialize(null));
            // Here an empty string gives ArgumentException, while FileXml.Deserialize below gives
            // ArgumentNullException for it. A document whose root belongs to the other class is
            // refused too.
            Assert.Throws<ArgumentException>(() => ExternalFilesMetadata.Deserialize(""));
            Assert.Throws<ArgumentException>(() => ExternalFilesMetadata.Deserialize("<FileXml/>"));
        }

        [Fact]
        public void FileXmlRoundTripsWithoutItsByteOrderMark()
        {
            // The constructor takes the server path and the client URL, which come back as
            // ServerPath and ClientUrl.
            var xml = new FileXml(@"C:\up\", "http://x/up/");
            // The ampersand and the angle brackets in the name must be escaped in the XML and
            // restored on reading.
            xml.Files.Add(new FileData { FileName = "Q&A <1>.mp4", IsPrimary = true, FileType = FileType.Reference, FileAction = FileAction.Delete });

            string text = FileXml.Serialize(xml);
            var back = FileXml.Deserialize(text);

            // The text must begin with the XML declaration itself, with no byte order mark in
            // front of it.
            Assert.StartsWith("<?xml", text);
            Assert.Equal(@"C:\up\", back.ServerPath);
            Assert.Equal("http://x/up/", back.ClientUrl);
            Assert.Equal("Q&A <1>.mp4", back.Files[0].FileName);
            Assert.Equal(FileType.Reference, back.Files[0].FileType);
            Assert.Equal(FileAction.Delete, back.Files[0].FileAction);
        }

        [Fact]
        public void FileXmlRejectsMissingOrForeignInput()
        {
            Assert.Throws<ArgumentNullException>(() => FileXml.Serialize(null));
            Assert.Throws<ArgumentNullException>(() => FileXml.Deserialize(null));
            Assert.Throws<ArgumentNullException>(() => FileXml.Deserialize(""));
            // xUnit's Throws matches the exact type, so these must be plain Exception. The message
            // must hold the root written as <ExternalFilesMetadata />, with a space that the input
            // did not have.
            var error = Assert.Throws<Exception>(() => FileXml.Deserialize("<ExternalFilesMetadata/>"));
            Assert.Contains("<ExternalFilesMetadata />", error.Message);
            Assert.Throws<Exception>(() => FileXml.Deserialize("not xml"));
        }

        [Fact]
        public void UpdateStoresTheThreeSettingsOnlyWhenAllAreGiven()
        {
            var field = new UploadFiles(new SPFieldCollection(), "UploadFiles", "Files");
            // UploadLocation packs the folder, the base URL and the upload method into one string
            // split by ###. Update stores them as the Upload Location URI, IIS Base URL and
            // UploadMethod custom properties.
            field.UploadLocation = @"C:\up\###http://x/###Silverlight upload";
            field.Update();

            Assert.Equal(@"C:\up\", field.GetCustomProperty("Upload Location URI"));
            Assert.Equal("http://x/", field.GetCustomProperty("IIS Base URL"));
            Assert.Equal("Silverlight upload", field.GetCustomProperty("UploadMethod"));

            // A value with only two parts leaves the stored folder as it was.
            field.UploadLocation = @"D:\other\###http://y/";
            field.Update();
            Assert.Equal(@"C:\up\", field.GetCustomProperty("Upload Location URI"));

            // A value given through UpdateUploadLocation is stored by the next Update.
            field.UpdateUploadLocation(@"D:\new\###http://z/###HTTP Post upload");
            field.Update();
            Assert.Equal(@"D:\new\", field.GetCustomProperty("Upload Location URI"));
        }

        [Fact]
        public void FieldRenderingControlFollowsTheUploadMethod()
        {
            var field = new UploadFiles(new SPFieldCollection(), "Files");
            Assert.IsType<HttpUploadFilesFieldControl>(field.FieldRenderingControl);
            // The control is chosen anew on each read of FieldRenderingControl, so changing the
            // property changes the next control. The Silverlight control comes with a DisplaySize
            // of 8000.
            field.SetCustomProperty("UploadMethod", "Silverlight upload");
            Assert.Equal(8000, Assert.IsType<SilverlightUploadFieldControl>(field.FieldRenderingControl).DisplaySize);
            field.SetCustomProperty("UploadMethod", "HTTP Post upload");
            Assert.IsType<HttpUploadFilesFieldControl>(field.FieldRenderingControl);
        }

        [Fact]
        public void DisplayModeFollowsTheUploadMethod()
        {
            var field = new UploadFiles(new SPFieldCollection(), "Files");
            field.SetCustomProperty("UploadMethod", "Silverlight upload");
            var control = new SilverlightUploadFieldControl { Field = field, ControlMode = Microsoft.SharePoint.WebControls.SPControlMode.Display };
            // DisplayMode follows the field's UploadMethod at each read, not the control's class.
            // A SilverlightUploadFieldControl reports HttpUpload once the property says HTTP Post
            // upload.
            Assert.Equal(UploadFilesFieldControl.UploadDisplayMode.Silverlight, control.DisplayMode);
            field.SetCustomProperty("UploadMethod", "HTTP Post upload");
            Assert.Equal(UploadFilesFieldControl.UploadDisplayMode.HttpUpload, control.DisplayMode);
        }

        /// <summary>
        /// TrackViewState is protected on Control, so this subclass calls it at construction,
        /// before the test adds any items. ASP.NET list controls save in view state only what
        /// changes while tracking is on.
        /// </summary>
        private class TrackedRBL : RBL
        {
            public TrackedRBL()
            {
                TrackViewState();
            }
        }

        [Fact]
        public void RBLViewStateRestoresItsItems()
        {
            var saved = new TrackedRBL();
            saved.Items.Add(new ListItem("first", "1"));
            saved.Items.Add(new ListItem("second", "2"));

            var loaded = new TrackedRBL();
            // The output of one instance's MySaveViewState is loaded into a fresh instance, the
            // way a postback restores it.
            loaded.MyLoadViewState(saved.MySaveViewState());

            Assert.Equal(2, loaded.Items.Count);
            Assert.Equal("second", loaded.Items[1].Text);
            Assert.Equal("2", loaded.Items[1].Value);
        }
    }
}
