/*
 * Checks the settings page from end to end on a site with no column. An upload folder that does
 * not exist is refused with a message and creates no column. Valid values create the Files column
 * and redirect to its settings. The stored values are shown again, with separators added, both
 * after a post and on a fresh GET.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace UploadFiles.Tests
{
    public class SettingsTests : IClassFixture<Site>
    {
        private readonly Site site;

        public SettingsTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public async Task ColumnSettingsAreCheckedStoredAndShownAgain()
        {
            var page = await site.Get("Settings.aspx");
            // The folder does not exist, so the page must answer with its check message and must
            // not redirect to field=Lost.
            page.Set("ColumnName", "Lost").Set("txtSiteURL", Path.Combine(site.UploadFolder, "missing"))
                .Set("txtIISBaseURL", site.UploadUrl).Set("uploadTypeDDList", "Silverlight upload").Set("Ok", "OK");
            page = await site.Submit(page);
            Assert.Contains("Check if the UploadLocationURI exists", page.Html);
            Assert.DoesNotContain("field=Lost", page.Html);

            // The refused page keeps the Silverlight choice. The base URL is sent without its
            // trailing slash and must come back equal to UploadUrl, and the folder comes back with
            // a backslash added.
            page.Set("ColumnName", "Files").Set("txtSiteURL", site.UploadFolder).Set("txtIISBaseURL", site.UploadUrl.TrimEnd('/')).Set("Ok", "OK");
            page = await site.Submit(page);
            Assert.EndsWith("Settings.aspx?field=Files", page.Url.ToString());
            Assert.Equal(site.UploadFolder + "\\", page.Fields[page.Name("txtSiteURL")]);
            Assert.Equal(site.UploadUrl, page.Fields[page.Name("txtIISBaseURL")]);
            Assert.Equal("Silverlight upload", page.Fields[page.Name("uploadTypeDDList")]);

            page = await site.Submit(page.Set("uploadTypeDDList", "HTTP Post upload").Set("Ok", "OK"));
            // A fresh GET shows that the new method was stored, not only echoed back by the post.
            page = await site.Get(page.Url.ToString());
            Assert.Equal("HTTP Post upload", page.Fields[page.Name("uploadTypeDDList")]);
            Assert.Equal(site.UploadFolder + "\\", page.Fields[page.Name("txtSiteURL")]);
        }
    }
}
