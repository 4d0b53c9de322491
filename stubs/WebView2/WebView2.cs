// Plain stand-in for the WebView2 embedded browser, a renderer this machine cannot run: only the
// members MidaNex.Viewer uses. It renders no page; it shows the address it was sent to, the HTTP
// status, and the <title> of the page it fetched there (or of the HTML it was given).
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2CreationProperties
    {
        public string? UserDataFolder { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, object? options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2
    {
        private readonly Action _changed;

        internal CoreWebView2(Action changed)
        {
            _changed = changed;
        }

        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        /// <summary>The status line of the last fetch, e.g. "200 OK".</summary>
        public string Status { get; private set; } = "";

        /// <summary>
        /// Fetches the address in the background and shows its status and title when it answers.
        /// </summary>
        public void Navigate(string uri)
        {
            Source = uri;
            DocumentTitle = "";
            Status = "loading…";
            _changed();
            Task.Run(() =>
            {
                try
                {
                    using (var response = (HttpWebResponse)WebRequest.Create(uri).GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        Show((int)response.StatusCode + " " + response.StatusDescription, reader.ReadToEnd());
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse failed)
                {
                    Show((int)failed.StatusCode + " " + failed.StatusDescription, "");
                }
                catch (Exception ex)
                {
                    Show(ex.Message, "");
                }
            });
        }

        internal void Show(string status, string html)
        {
            // A page without <title> is named by its first heading.
            var match = Regex.Match(html, @"<(title|h1)[^>]*>(.*?)</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = match.Success ? WebUtility.HtmlDecode(match.Groups[2].Value.Trim()) : "";
            Status = status;
            _changed();
        }

        internal void ShowString(string html)
        {
            Source = "about:blank";
            Show("", html);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2CreationProperties? CreationProperties { get; set; }
        /// <summary>Null until EnsureCoreWebView2Async completes.</summary>
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(() =>
            {
                if (IsHandleCreated) BeginInvoke(new Action(Invalidate));
            });
            return Task.FromResult(0);
        }

        public void NavigateToString(string htmlContent)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            CoreWebView2.ShowString(htmlContent);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var page = CoreWebView2;
            var text = page == null
                ? "Browser stand-in: not initialized"
                : $"Browser stand-in (renders no page)\n\nAddress: {page.Source}\nStatus: {page.Status}\nTitle: {page.DocumentTitle}";
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
