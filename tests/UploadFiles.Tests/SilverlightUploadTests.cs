/*
 * Tests the Silverlight upload mode of the Media column without a Silverlight client. The tests
 * read the FileXml that the form carries in its hidden field, post chunks to
 * ClientBin/UploadHandler.aspx in the client's name=value body format, and submit an edited
 * FileXml to save the item. The saved item's FileXml is read back from the edit form. This lets
 * the file names, their order, the primary flag and the files on disk be compared after conversion
 * and deletion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace UploadFiles.Tests
{
    public class SilverlightSite : Site
    {
        public SilverlightSite() : base("Media", "Silverlight upload") { }
    }

    public class SilverlightUploadTests : IClassFixture<SilverlightSite>
    {
        private readonly Site site;

        public SilverlightUploadTests(SilverlightSite site)
        {
            this.site = site;
        }

        /// <summary>Posts to the upload handler as the Silverlight client does.</summary>
        private async Task<string> Handler(string query, string body)
        {
            var content = new StringContent(body);
            // The body is name=value pairs joined by &, sent as written. The answer is the
            // response text, such as success=true&nextOffset=3.
            content.Headers.ContentType = new MediaTypeHeaderValue("text/SilverlightUpload");
            var response = await site.Client.PostAsync(site.Url + "ClientBin/UploadHandler.aspx" + query, content);
            return await response.Content.ReadAsStringAsync();
        }

        private Task<string> Chunk(string path, byte[] data, int offset, bool isEof)
        {
            // Each chunk carries the target path, its bytes in Base64, the offset they start at,
            // isEof as lowercase true or false, and overwrite=false.
            return Handler("", "fileName=" + path + "&data=" + Convert.ToBase64String(data) + "&offset=" + offset + "&isEof=" + isEof.ToString().ToLower() + "&overwrite=false");
        }

        private static FileXml HiddenFileXml(Page page)
        {
            // Page has already decoded the attribute once, but the XML inside is HTML-encoded
            // again. So a second decode is needed here, and the submits below encode the XML the
            // same way.
            return FileXml.Deserialize(HttpUtility.HtmlDecode(page.Fields[page.Name("FilesHiddenField")]));
        }

        [Fact]
        public async Task NewFormCarriesTheFileXmlTheUploaderAndAScriptManager()
        {
            var page = await site.Get("Item.aspx");

            var xml = HiddenFileXml(page);
            // ServerPath lies in the upload folder and uses a backslash separator. A new form
            // lists no files.
            Assert.StartsWith(site.UploadFolder + "\\", xml.ServerPath);
            Assert.StartsWith(site.UploadUrl, xml.ClientUrl);
            Assert.Empty(xml.Files);
            // initParams points the plug-in at the handler and at the hidden field's client ID,
            // and the next line checks that this ID exists.
            Assert.Contains("<param name=\"initParams\" value=\"uploadPage=/ClientBin/UploadHandler.aspx,filesTextField=field0_FilesHiddenField\">", page.Html);
            Assert.Contains("id=\"field0_FilesHiddenField\"", page.Html);
            Assert.Contains("Sys.WebForms.PageRequestManager", page.Html);

            xml.Files.Add(new FileData { FileName = "http://127.0.0.1/x", FileType = FileType.Reference, IsPrimary = true });
            // A reference file whose name is a URL is saved as the primary. The edit form's
            // FileXml must still carry a ServerPath in the upload folder.
            page = await site.Submit(page.Set("FilesHiddenField", HttpUtility.HtmlEncode(FileXml.Serialize(xml))).Set("Save", "Save"));
            Assert.StartsWith(site.UploadFolder + "\\", HiddenFileXml(await site.Get(page.Url.ToString().Replace("?ID=", "?mode=Edit&ID="))).ServerPath);
        }

        [Fact]
        public async Task HandlerJoinsChunksListsFilesAndRefusesABadRequest()
        {
            string folder = HiddenFileXml(await site.Get("Item.aspx")).ServerPath;

            // While a.txt is incomplete, getFiles lists nothing. The second chunk starts at the
            // returned offset 3 and ends the file at 5 bytes.
            Assert.Equal("success=true&nextOffset=3", await Chunk(folder + "a.txt", Encoding.ASCII.GetBytes("abc"), 0, false));
            Assert.Equal("", await Handler("?action=getFiles&path=" + Uri.EscapeDataString(folder), ""));
            Assert.Equal("success=true&nextOffset=5", await Chunk(folder + "a.txt", Encoding.ASCII.GetBytes("de"), 3, true));

            // Once the file is complete, getFiles returns its server path with backslashes, which
            // the test turns into slashes to open it.
            string listed = await Handler("?action=getFiles&path=" + Uri.EscapeDataString(folder), "");
            Assert.EndsWith("a.txt", listed);
            Assert.Equal("abcde", File.ReadAllText(listed.Replace('\\', '/')));
            // A chunk with no offset and no overwrite is refused with success=false and an error.
            Assert.StartsWith("success=false&error=", await Handler("", "fileName=" + folder + "b.txt&data=AA==&isEof=true"));
            // With overwrite=true, a chunk at offset 0 replaces a.txt, so the file reads xyz and
            // the next offset is 3.
            Assert.Equal("success=true&nextOffset=3", await Handler("", "fileName=" + folder + "a.txt&data=" + Convert.ToBase64String(Encoding.ASCII.GetBytes("xyz")) + "&offset=0&isEof=true&overwrite=true"));
            Assert.Equal("xyz", File.ReadAllText(listed.Replace('\\', '/')));
        }

        [Fact]
        public async Task SubmitConvertsMediaAndDeletesOnlyInsideTheUploadFolder()
        {
            var page = await site.Get("Item.aspx");
            var xml = HiddenFileXml(page);
            string inside = Path.Combine(site.UploadFolder, "source.mp4");
            // ffmpeg, which must be on the PATH, makes a one-second 160x120 test clip with a tone.
            // The clip is saved in the upload folder itself, outside the item's folder.
            Process.Start("ffmpeg", "-nostdin -loglevel error -f lavfi -i testsrc=size=160x120:duration=1 -f lavfi -i sine=duration=1 -shortest " + inside).WaitForExit();
            // The uploads are a real clip, a .ppt, a text file, a .mov that is not a movie, and an
            // .mp4 whose name holds quotes.
            await Chunk(xml.ServerPath + "clip.mp4", File.ReadAllBytes(inside), 0, true);
            await Chunk(xml.ServerPath + "deck.ppt", Encoding.ASCII.GetBytes("slides"), 0, true);
            await Chunk(xml.ServerPath + "notes.txt", Encoding.ASCII.GetBytes("notes"), 0, true);
            await Chunk(xml.ServerPath + "broken.mov", Encoding.ASCII.GetBytes("not a movie"), 0, true);
            await Chunk(xml.ServerPath + "say\"hi\".mp4", Encoding.ASCII.GetBytes("kept as it is"), 0, true);
            string outside = Path.GetTempFileName();
            xml.Files.Add(new FileData { FileName = "clip.mp4", IsPrimary = true });
            xml.Files.Add(new FileData { FileName = "deck.ppt" });
            xml.Files.Add(new FileData { FileName = "notes.txt" });
            xml.Files.Add(new FileData { FileName = "broken.mov" });
            xml.Files.Add(new FileData { FileName = "say\"hi\".mp4" });
            // Two names are marked for deletion: a relative one that climbs from the item's folder
            // to source.mp4 in the upload folder, and an absolute temp file path outside the
            // upload folder.
            xml.Files.Add(new FileData { FileName = "../../../source.mp4", FileAction = FileAction.Delete });
            xml.Files.Add(new FileData { FileName = outside, FileAction = FileAction.Delete });

            page.Set("FilesHiddenField", HttpUtility.HtmlEncode(FileXml.Serialize(xml))).Set("Save", "Save");
            page = await site.Submit(page);
            string edit = page.Url.ToString().Replace("?ID=", "?mode=Edit&ID=");
            page = await site.Get(edit);
            var stored = HiddenFileXml(page);

            // clip.mp4 and deck.ppt come back as .wmv files and the others are unchanged. They
            // keep the posted order with the primary still first, and the two Delete entries are
            // gone from the list.
            Assert.Equal(new[] { "clip.wmv", "deck.wmv", "notes.txt", "broken.mov", "say\"hi\".mp4" }, stored.Files.ConvertAll(file => file.FileName));
            Assert.True(stored.Files[0].IsPrimary);
            string folder = xml.ServerPath.Replace('\\', '/');
            // On disk the item's folder holds only those five files, so the sources of the
            // converted files are gone too.
            Assert.Equal(new[] { "broken.mov", "clip.wmv", "deck.wmv", "notes.txt", "say\"hi\".mp4" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            // The file inside the upload folder was deleted, and the one outside it was kept.
            Assert.False(File.Exists(inside));
            Assert.True(File.Exists(outside));
            File.Delete(outside);

            // Marking every stored file for deletion and saving must empty both the item's list
            // and its folder.
            stored.Files.ForEach(file => file.FileAction = FileAction.Delete);
            await site.Submit(page.Set("FilesHiddenField", HttpUtility.HtmlEncode(FileXml.Serialize(stored))).Set("Save", "Save"));
            Assert.Empty(HiddenFileXml(await site.Get(edit)).Files);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
