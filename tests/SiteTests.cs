/*
 * Runs the site end to end. A shared Site fixture starts it through start.sh on a free local port
 * and stops it when the class is done. The tests post forms and uploads over HTTP with the
 * fixture's client and check both the answers and the files written under the web folder. The last
 * test drives a headless Chromium through the DevTools protocol to type and upload inside the
 * editor frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace Drasanix.Editor.Tests
{
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// Resolves the web folder four levels above the test output directory; upload checks read
        /// files from here.
        /// </summary>
        public readonly string Web = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../web"));
        public readonly HttpClient Client = new HttpClient();
        readonly Process start;

        public Site()
        {
            // Binding to port 0 lets the OS choose a free port, which is released at once so
            // start.sh can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            start = Process.Start("bash", Path.Combine(Web, "../start.sh") + " " + port);
            Client.BaseAddress = new Uri("http://127.0.0.1:" + port);
            // Polls Default.aspx up to 240 times, 500 ms apart, for about two minutes; connection
            // errors surface as AggregateException from .Result and are ignored until the site
            // answers.
            for (int i = 0; i < 240; i++)
            {
                try
                {
                    if (Client.GetAsync("/Default.aspx").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException) { }
                Thread.Sleep(500);
            }
            // Stops the started process before throwing so a failed start does not leave it
            // running.
            Dispose();
            throw new TimeoutException("start.sh did not answer");
        }

        public void Dispose()
        {
            // Sends TERM to the start.sh process, then waits up to 30 seconds for it to exit.
            Process.Start("kill", "-TERM " + start.Id).WaitForExit();
            start.WaitForExit(30000);
        }
    }

    public class SiteTests : IClassFixture<Site>
    {
        /// <summary>
        /// Base64 bytes that the upload tests send as a GIF image.
        /// </summary>
        const string Gif = "R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7";
        readonly Site site;

        public SiteTests(Site site)
        {
            this.site = site;
        }

        /// <summary>
        /// Returns the value attribute that directly follows the given id, or an empty string when
        /// nothing matches.
        /// </summary>
        static string Hidden(string page, string name)
        {
            return Regex.Match(page, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public async Task PostBackShowsTheNewHtmlInTheReadOnlyEditor()
        {
            string page = await site.Client.GetStringAsync("/Default.aspx");
            const string html = "<h1>Title</h1><p>One <b>two</b></p>";
            // View state and event validation are taken from the GET page and HTML-decoded,
            // because they appear attribute-encoded; without them the post would not count as a
            // valid post-back.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                { "__VIEWSTATE", HttpUtility.HtmlDecode(Hidden(page, "__VIEWSTATE")) },
                { "__EVENTVALIDATION", HttpUtility.HtmlDecode(Hidden(page, "__EVENTVALIDATION")) },
                { "Content", html },
                { "Save", "Save" } });
            string answer = await (await site.Client.PostAsync("/Default.aspx", form)).Content.ReadAsStringAsync();
            // The name passed in carries the name attribute, so the pattern matches the Shown
            // hidden field rendered as id, name, value.
            Assert.Equal(HttpUtility.HtmlEncode(html), Hidden(answer, "Shown\" name=\"Shown"));
        }

        [Fact]
        public async Task UploadSavesTheImageAndViewFileServesIt()
        {
            byte[] gif = Convert.FromBase64String(Gif);
            // Uploads are filed under a folder named for the current date in yyyyMMdd form, e.g.
            // 20240131.
            string day = DateTime.Now.ToString("yyyyMMdd");
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(gif), "fileload", "Photo.GIF");
            string answer = await (await site.Client.PostAsync("/editor/UploadFile.aspx", form)).Content.ReadAsStringAsync();
            // Group 1 is the viewfile URL and group 2 the numeric file name; the extension is
            // expected in lower case although Photo.GIF was sent.
            Match url = Regex.Match(answer, @"parent\.filesucceed\('(/Admin/Mail/viewfile\.aspx\?f=/upload/" + day + @"/(\d+\.gif))'\)");
            Assert.True(url.Success, answer);
            Assert.Equal(gif, File.ReadAllBytes(Path.Combine(site.Web, "upload", day, url.Groups[2].Value)));
            Assert.Equal(gif, await site.Client.GetByteArrayAsync(url.Groups[1].Value));
            // A path outside the upload folder must get 404 from viewfile.
            Assert.Equal(HttpStatusCode.NotFound, (await site.Client.GetAsync("/Admin/Mail/viewfile.aspx?f=/web.config")).StatusCode);
        }

        [Fact]
        public async Task UploadWithoutAFileAnswersFilerror()
        {
            var form = new MultipartFormDataContent();
            // The form carries only an unrelated field, so there is no fileload part.
            form.Add(new StringContent("x"), "other");
            string answer = await (await site.Client.PostAsync("/editor/UploadFile.aspx", form)).Content.ReadAsStringAsync();
            Assert.Contains("parent.filerror();", answer);
        }

        [Fact]
        public async Task EditorPageWritesTypedTextAndUploadedImageIntoTheField()
        {
            string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // With debugging port 0, Chromium picks a port and writes it on the first line of
            // DevToolsActivePort in the profile folder.
            var browser = Process.Start("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --remote-debugging-port=0 --user-data-dir=" + profile + " " + site.Client.BaseAddress + "Default.aspx");
            try
            {
                string port = null;
                // Retries up to 100 times, 200 ms apart, while the port file cannot be read yet.
                for (int i = 0; port == null && i < 100; i++) try { port = File.ReadAllLines(Path.Combine(profile, "DevToolsActivePort"))[0]; } catch (IOException) { await Task.Delay(200); }
                string pages = await site.Client.GetStringAsync("http://127.0.0.1:" + port + "/json/list");
                var socket = new ClientWebSocket();
                // Connects to the first page target listed by the DevTools endpoint.
                await socket.ConnectAsync(new Uri(Regex.Match(pages, "\"webSocketDebuggerUrl\": \"([^\"]+)").Groups[1].Value), CancellationToken.None);
                // Waits for both frames to load, types into the content frame, sets a file on its
                // fileload input and fires change, then waits for the uploaded image to load; it
                // returns the Content field value, the image width and the Shown area's editable
                // flag, joined by bars.
                const string script = @"(async () => {
                    const until = async f => { for (let i = 0; i < 200 && !f(); i++) await new Promise(r => setTimeout(r, 100)); return f(); };
                    const frame = n => (document.getElementById(n) || {}).contentWindow || {};
                    await until(() => frame('iframeContent').form && frame('iframeShown').area);
                    const w = frame('iframeContent'), area = w.document.getElementById('area');
                    area.focus();
                    w.document.execCommand('insertText', false, 'Typed');
                    const files = new w.DataTransfer();
                    files.items.add(new w.File([Uint8Array.from(atob('" + Gif + @"'), c => c.charCodeAt(0))], 'Photo.gif'));
                    w.form.fileload.files = files.files;
                    w.form.fileload.dispatchEvent(new w.Event('change'));
                    const image = await until(() => area.querySelector('img[src*=viewfile]'));
                    await until(() => image.naturalWidth);
                    return [document.getElementById('Content').value, image.naturalWidth, frame('iframeShown').area.isContentEditable].join('|');
                })()";
                // JavaScriptStringEncode with true adds the surrounding quotes, so the script
                // becomes a JSON string; awaitPromise and returnByValue make the reply carry the
                // script's final result.
                string call = "{\"id\":1,\"method\":\"Runtime.evaluate\",\"params\":{\"expression\":" + HttpUtility.JavaScriptStringEncode(script, true) + ",\"awaitPromise\":true,\"returnByValue\":true}}";
                var answer = new StringBuilder();
                var buffer = new byte[65536];
                // Repeats the evaluation, up to 20 times, while the reply has no value field; each
                // reply is read in fragments until EndOfMessage.
                for (int i = 0; i < 20 && !answer.ToString().Contains("\"value\":"); i++)
                {
                    answer.Clear();
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(call)), WebSocketMessageType.Text, true, CancellationToken.None);
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        answer.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                    } while (!received.EndOfMessage);
                }
                // Expects the typed text, then the uploaded image, then Hello in the field, a
                // width of 1 and a non-editable Shown area.
                Assert.Matches(@"""value"":""<p>Typed<img src=\\""/Admin/Mail/viewfile\.aspx\?f=/upload/\d{8}/\d+\.gif\\"">Hello</p>\|1\|false""", answer.ToString());
            }
            finally
            {
                // The browser is stopped whether or not the test passed.
                browser.Kill();
                browser.WaitForExit();
            }
        }
    }
}
