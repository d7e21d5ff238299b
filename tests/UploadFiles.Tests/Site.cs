/*
 * Runs the example site for the tests as an xUnit class fixture. The constructor binds port 0 on
 * loopback to learn a free port and starts example/start.sh with PORT set. It reads the script's
 * output for the site URL, the upload folder and the upload base URL, and polls Settings.aspx
 * until it answers. For derived fixtures it then adds a column through the settings form. Get and
 * Submit return a Page, which parses the form into the name-to-value map that Submit posts back. A
 * test therefore reads a page, changes values with Set, and submits it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UploadFiles.Tests
{
    /// <summary>
    /// The example site, started with its start command on a free loopback port, and stopped at the end.
    /// </summary>
    public class Site : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Url is the site root, with the trailing Settings.aspx removed, so page names can be
        /// appended to it.
        /// </summary>
        public readonly string Url;
        public readonly string UploadFolder;
        public readonly string UploadUrl;
        /// <summary>
        /// A request may take up to five minutes before the client gives up, instead of
        /// HttpClient's default of 100 seconds.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// xUnit builds class fixtures through a public parameterless constructor. SettingsTests
        /// uses this one for a site with no column.
        /// </summary>
        public Site() : this(null, null) { }

        /// <summary>Starts the site and, when a column name is given, adds that Upload Files column.</summary>
        protected Site(string column, string uploadMethod)
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once so that
            // start.sh can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "example", "start.sh"))) root = Path.GetDirectoryName(root);
            var start = new ProcessStartInfo("bash", Path.Combine(root, "example", "start.sh")) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["PORT"] = port.ToString();
            process = Process.Start(start);
            try
            {
                string line;
                while (UploadUrl == null && (line = process.StandardOutput.ReadLine()) != null)
                {
                    // The Substring offsets 6, 15 and 17 are the lengths of the three prefixes.
                    if (line.StartsWith("Site: ")) Url = line.Substring(6).Replace("Settings.aspx", "");
                    if (line.StartsWith("Upload folder: ")) UploadFolder = line.Substring(15);
                    if (line.StartsWith("Upload base URL: ")) UploadUrl = line.Substring(17);
                }
                Assert.NotNull(UploadUrl);
                // Polls once a second, and the assertion fails after 60 failed tries.
                for (int tries = 0; !Answers(Url + "Settings.aspx"); tries++)
                {
                    Assert.True(tries < 60, "the site did not answer");
                    Thread.Sleep(1000);
                }
                // Wait blocks because a constructor cannot await. A failure in AddColumn arrives
                // wrapped in AggregateException and, like any other failure, goes to the catch,
                // which stops the process before rethrowing.
                if (column != null) AddColumn(column, uploadMethod).Wait();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private bool Answers(string url)
        {
            try
            {
                // Connection failures and timeouts come out of Result as AggregateException and
                // count as no answer, as error statuses do.
                return Client.GetAsync(url).Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>Adds an Upload Files column on the settings page, with the site's upload folder.</summary>
        private async Task AddColumn(string name, string uploadMethod)
        {
            var page = await Get("Settings.aspx");
            page.Set("ColumnName", name).Set("txtSiteURL", UploadFolder).Set("txtIISBaseURL", UploadUrl).Set("uploadTypeDDList", uploadMethod).Set("Ok", "OK");
            // A stored column makes the settings page redirect to a URL ending in field= and the
            // column name, and the response's final URL shows that.
            Assert.EndsWith("field=" + name, (await Submit(page)).Url.ToString());
        }

        public async Task<Page> Get(string path)
        {
            // A path starting with http is used as given, and any other path is taken relative to
            // the site root. Page gets the URI of the last request, so after a redirect it holds
            // the URL redirected to, such as one ending in ?ID=.
            var response = await Client.GetAsync(path.StartsWith("http") ? path : Url + path);
            return new Page(response.RequestMessage.RequestUri, await response.Content.ReadAsStringAsync());
        }

        /// <summary>Submits the page's form as a browser does, with the given files (field name suffix, file name, bytes).</summary>
        public async Task<Page> Submit(Page page, params Tuple<string, string, byte[]>[] files)
        {
            var content = new MultipartFormDataContent();
            // Every value in Fields becomes a part, so a button counts as pressed only if a test
            // put it there with Set.
            foreach (var field in page.Fields) content.Add(new StringContent(field.Value), field.Key);
            // Each file part is named by the full field name that Page.Name finds for the suffix.
            foreach (var file in files) content.Add(new ByteArrayContent(file.Item3), page.Name(file.Item1), file.Item2);
            var response = await Client.PostAsync(page.Url, content);
            return new Page(response.RequestMessage.RequestUri, await response.Content.ReadAsStringAsync());
        }

        public void Dispose()
        {
            // Sends the default signal of kill to the started process, then waits up to 60 seconds
            // for it to exit.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(60000);
        }
    }

    /// <summary>
    /// A page the site answered, and the values its form posts (text, hidden, checked, selected).
    /// </summary>
    public sealed class Page
    {
        public readonly Uri Url;
        public readonly string Html;
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();

        public Page(Uri url, string html)
        {
            Url = url;
            Html = html;
            foreach (Match input in Regex.Matches(html, "<input([^>]*)>"))
            {
                // Attribute values are HTML-decoded, and a tag with no type counts as text.
                var attributes = Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>()
                    .ToDictionary(a => a.Groups[1].Value, a => HttpUtility.HtmlDecode(a.Groups[2].Value));
                string type = attributes.ContainsKey("type") ? attributes["type"] : "text";
                // Unnamed, submit and file inputs post nothing here. Buttons are added with Set,
                // and files go through Submit.
                if (!attributes.ContainsKey("name") || type == "submit" || type == "file") continue;
                // A radio button or checkbox posts only when the word checked appears anywhere in
                // its tag.
                if ((type == "radio" || type == "checkbox") && !input.Value.Contains("checked")) continue;
                // A missing value gives an empty string for text inputs and "on" for other types.
                // For example, <input type="checkbox" name="a$chk" checked="checked"> yields "on"
                // for a$chk.
                Fields[attributes["name"]] = attributes.ContainsKey("value") ? attributes["value"] : type == "text" ? "" : "on";
            }
            // Only select tags whose first attribute is name are found. Each posts its option
            // marked selected="selected", or else its first option, with the value HTML-decoded.
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var option = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success) option = Regex.Match(select.Groups[2].Value, "<option value=\"([^\"]*)\"");
                Fields[select.Groups[1].Value] = HttpUtility.HtmlDecode(option.Groups[1].Value);
            }
        }

        /// <summary>The full name of the field whose name is, or ends with "$", the given one.</summary>
        public string Name(string name)
        {
            // The optional group takes any prefix ending in $, the separator in ASP.NET unique
            // names. So Name("Save") on name="ctl00$Main$Save" gives ctl00$Main$Save, and the
            // first match in the page wins.
            var match = Regex.Match(Html, "name=\"([^\"]*\\$)?" + Regex.Escape(name) + "\"");
            Assert.True(match.Success, "no field " + name);
            return match.Groups[1].Value + name;
        }

        public Page Set(string name, string value)
        {
            // Because Set goes through Name, it can add a field that Page did not parse, such as a
            // submit button. It fails the test if the page has no such name.
            Fields[Name(name)] = value;
            return this;
        }
    }
}
