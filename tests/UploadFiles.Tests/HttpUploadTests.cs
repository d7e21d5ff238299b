/*
 * Drives the example site's Files column in HTTP Post mode from end to end. A test fills the
 * new-item form, posts it with file parts through Site.Submit, and reads the field's hyperlinks
 * from the page the post lands on. Links turns that page into "text href" strings in display
 * order, which the tests compare with the upload folder on disk and with what it serves over HTTP.
 * The edit tests reach the edit form by putting mode=Edit into the display page's URL, so each of
 * them first saves an item through NewItem.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace UploadFiles.Tests
{
    /// <summary>
    /// xUnit creates one HttpSite for all the tests of HttpUploadTests, so their items share one
    /// running site and one upload folder.
    /// </summary>
    public class HttpSite : Site
    {
        public HttpSite() : base("Files", "HTTP Post upload") { }
    }

    public class HttpUploadTests : IClassFixture<HttpSite>
    {
        private readonly Site site;

        public HttpUploadTests(HttpSite site)
        {
            this.site = site;
        }

        /// <summary>
        /// Builds a file part for Site.Submit: the field name suffix, which Page.Name completes,
        /// the file name, and the UTF-8 bytes of "content of " plus the name, which the first test
        /// reads back over HTTP.
        /// </summary>
        private static Tuple<string, string, byte[]> File(string field, string name)
        {
            return Tuple.Create(field, name, Encoding.UTF8.GetBytes("content of " + name));
        }

        private static string[] Links(Page page)
        {
            return Regex.Matches(page.Html, "<a id=\"field0_hyperlink\\d+\"( href=\"([^\"]*)\")?>([^<]*)</a>").Cast<Match>()
                .Select(link => link.Groups[3].Value + " " + link.Groups[2].Value).ToArray();
        }

        /// <summary>New form: files in rows 1 and 2, a link in row 4, an empty link in row 3, javascript in row 5.</summary>
        private async Task<Page> NewItem()
        {
            var page = await site.Get("Item.aspx");
            page.Set("Row3", "NonHostedContent3").Set("Row4", "NonHostedContent4").Set("NonHostedContentText4", "http://127.0.0.1/x")
                .Set("Row5", "NonHostedContent5").Set("NonHostedContentText5", "javascript:alert(1)").Set("Save", "Save");
            // FileUpload2 is posted before FileUpload1, so first.txt coming first in the display
            // shows that the order is not the order of the posted parts.
            return await site.Submit(page, File("FileUpload2", "second.txt"), File("FileUpload1", "first.txt"));
        }

        [Fact]
        public async Task NewItemStoresFilesAndLinksAndDisplaysThemPrimaryFirst()
        {
            var page = await NewItem();

            var links = Links(page);
            // Four links: the two files, the link and the javascript text. Row 3's empty link adds
            // none.
            Assert.Equal(4, links.Length);
            // The file's URL must be the upload base URL plus three segments of 36 hex digits and
            // hyphens. A mismatch leaves Groups[1] empty, which the next line rejects.
            var folder = Regex.Match(links[0], "^first.txt " + Regex.Escape(site.UploadUrl) + "([-0-9a-f]{36}/[-0-9a-f]{36}/[-0-9a-f]{36}/)first.txt$").Groups[1].Value;
            Assert.NotEqual("", folder);
            Assert.Equal("second.txt " + site.UploadUrl + folder + "second.txt", links[1]);
            Assert.Equal("http://127.0.0.1/x http://127.0.0.1/x", links[2]);
            // The javascript text is shown with no href, so the entry is the text followed by a
            // lone space.
            Assert.Equal("javascript:alert(1) ", links[3]);
            // Both files are in the same folder: one is read over HTTP through the base URL, and
            // the other is checked on disk.
            Assert.Equal("content of first.txt", await site.Client.GetStringAsync(site.UploadUrl + folder + "first.txt"));
            Assert.True(System.IO.File.Exists(Path.Combine(site.UploadFolder, folder, "second.txt")));
        }

        [Fact]
        public async Task EditChangesThePrimaryDeletesAndAddsFiles()
        {
            var display = await NewItem();
            // MakeRelativeUri gives the first file's URL relative to the base URL, such as
            // a/b/c/first.txt. GetDirectoryName then drops the file name, which leaves the item's
            // folder under the upload folder.
            var folder = Path.GetDirectoryName(new Uri(site.UploadUrl).MakeRelativeUri(new Uri(Links(display)[0].Split(' ')[1])).ToString());
            string edit = display.Url.ToString().Replace("?ID=", "?mode=Edit&ID=");
            var page = await site.Get(edit);
            Assert.Contains("value=\"second.txt\"", page.Html);

            string shared = Path.Combine(site.UploadFolder, "shared.txt");
            System.IO.File.WriteAllText(shared, "a file on a share, linked by its path");
            // rbn makes second.txt the primary, and field0_chk_0 marks the first entry for
            // deletion. Row 2 gets a path to a file that is in the upload folder but outside the
            // item's folder.
            page.Set("rbn", "second.txt").Set("field0_chk_0", "on").Set("Row2", "NonHostedContent2").Set("NonHostedContentText2", shared).Set("Save", "Save");
            page = await site.Submit(page, File("FileUpload1", "third.txt"));

            var links = Links(page);
            // After the edit the new primary comes first and the other entries keep their order.
            // The upload and the path are appended after them, in that order.
            Assert.Equal(new[] { "second.txt", "http://127.0.0.1/x", "javascript:alert(1)", "third.txt", shared }, links.Select(link => link.Split(' ')[0]));
            Assert.False(System.IO.File.Exists(Path.Combine(site.UploadFolder, folder, "first.txt")));
            Assert.True(System.IO.File.Exists(Path.Combine(site.UploadFolder, folder, "third.txt")));

            page = await site.Get(edit);
            // field0_chk_4 marks the fifth entry, the shared path. Removing it from the item must
            // leave the linked file on disk.
            page = await site.Submit(page.Set("field0_chk_4", "on").Set("Save", "Save"));
            Assert.Equal(4, Links(page).Length);
            Assert.True(System.IO.File.Exists(shared));
        }

        [Fact]
        public async Task EditPostbackWithoutSaveChangesNothing()
        {
            var display = await NewItem();
            var page = await site.Get(display.Url.ToString().Replace("?ID=", "?mode=Edit&ID="));
            // No Save value is set, so this post is a postback without the Save button. The
            // checked box and the uploaded file must not reach the item.
            page = await site.Submit(page.Set("field0_chk_0", "on"), File("FileUpload1", "other.txt"));

            Assert.Contains("value=\"first.txt\"", page.Html);
            // The display page, fetched again, must list the same links as it did right after the
            // item was saved.
            Assert.Equal(Links(display), Links(await site.Get(display.Url.ToString())));
        }
    }
}
