/*
 * STAND-IN for Microsoft Edge WebView2 (NuGet Microsoft.Web.WebView2), which exists only on
 * Windows. Same namespaces, only the members AppWindow uses. It is no renderer: it fetches a page
 * over HTTP, takes Source and DocumentTitle from it, raises NavigationStarting (Cancel honoured),
 * DocumentTitleChanged and NavigationCompleted (a refused connection gives CannotConnect), follows
 * a meta refresh, and draws the address, the title and the page's text. It has no script engine:
 * ExecuteScriptAsync answers "null", so NewWindowRequested and WebMessageReceived never fire.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, ConnectionAborted, ConnectionReset, ServerUnreachable, Timeout, OperationCanceled }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Gives a fixed string in this stub, unlike WebView2, which reports the version of the
        /// WebView2 runtime installed on the PC.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return "0.0.0.0 (stand-in)"; }

        /// <summary>
        /// Ignores the browser folder and the options in this stub and starts no browser process;
        /// it only makes the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2Deferral { public void Complete() { } }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        internal string Message;
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 view;
        string html = "";
        Timer refresh;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool IsMuted { get; set; }
        /// <summary>
        /// Always false in this stub, which shows no page content that could go full screen.
        /// </summary>
        public bool ContainsFullScreenElement { get { return false; } }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        /// <summary>The page's text without markup, drawn by the view.</summary>
        internal string Text { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        /// <summary>
        /// In this stub, handlers added to these three events are dropped, so they never fire;
        /// WebView2 raises them from the page.
        /// </summary>
        public event EventHandler<object> ContainsFullScreenElementChanged { add { } remove { } }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived { add { } remove { } }

        public void Navigate(string uri) { Load(uri, null); }

        public void NavigateToString(string htmlContent) { Load("about:blank", htmlContent); }

        public void Reload() { if (Source != "about:blank") Load(Source, null); else Show("about:blank", html, true, 0); }

        /// <summary>
        /// Runs no script in this stub and always answers "null", unlike WebView2, which returns
        /// the script's result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        /// <summary>Runs on the UI thread: the download is awaited, so the events come back on it.</summary>
        async void Load(string uri, string content)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, start);
            if (start.Cancel) return;
            if (refresh != null) { refresh.Dispose(); refresh = null; }
            if (content != null) { Show(uri, content, true, 0); return; }
            string body = "";
            var status = CoreWebView2WebErrorStatus.Unknown;
            bool ok = false;
            try { body = await Task.Run(() => Fetch(uri)); ok = true; }
            catch (WebException ex)
            {
                if (ex.Response != null) using (var r = new StreamReader(ex.Response.GetResponseStream())) body = r.ReadToEnd();
                status = ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                    : ex.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                    : ex.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.ServerUnreachable
                    : ex.Status == WebExceptionStatus.ConnectionClosed ? CoreWebView2WebErrorStatus.ConnectionAborted
                    : ex.Status == WebExceptionStatus.ReceiveFailure ? CoreWebView2WebErrorStatus.ConnectionReset
                    : CoreWebView2WebErrorStatus.Unknown;
                if (status != CoreWebView2WebErrorStatus.Unknown) body = "<title>Can't reach this page</title>" + uri + " " + ex.Message;
            }
            catch (Exception ex) { body = "<title>Can't reach this page</title>" + uri + " " + ex.Message; }
            Show(uri, body, ok, status);
        }

        string Fetch(string uri)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.UserAgent = Settings.UserAgent;
            req.Timeout = 30000;
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream())) return r.ReadToEnd();
        }

        void Show(string uri, string content, bool ok, CoreWebView2WebErrorStatus status)
        {
            html = content;
            Source = uri;
            var t = Regex.Match(content, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string title = t.Success ? WebUtility.HtmlDecode(t.Groups[1].Value).Trim() : "";
            string text = Regex.Replace(content, "<(style|script|title)[^>]*>.*?</\\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " ")), "\\s+", " ").Trim();
            if (title != DocumentTitle) { DocumentTitle = title; if (DocumentTitleChanged != null) DocumentTitleChanged(this, null); }
            view.Invalidate();
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = status });
            var m = Regex.Match(content, "http-equiv=['\"]refresh['\"]\\s+content=['\"](\\d+);\\s*url=([^'\"]+)", RegexOptions.IgnoreCase);
            if (refresh != null) { refresh.Dispose(); refresh = null; }
            if (m.Success && !view.IsDisposed)
            {
                string next = WebUtility.HtmlDecode(m.Groups[2].Value);
                refresh = new Timer { Interval = Math.Max(1, int.Parse(m.Groups[1].Value) * 1000) };
                refresh.Tick += (s, e) => { ((Timer)s).Dispose(); if (refresh == s) refresh = null; if (!view.IsDisposed) Navigate(next); };
                refresh.Start();
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        double zoom = 1.0;

        public WebView2() { DoubleBuffered = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public event EventHandler ZoomFactorChanged;

        public double ZoomFactor
        {
            get { return zoom; }
            set
            {
                if (value == zoom) return;
                zoom = value;
                Invalidate();
                if (ZoomFactorChanged != null) ZoomFactorChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Completes at once in this stub and ignores the environment; WebView2 starts its browser
        /// process first and completes once that is ready.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        /// <summary>Address on top, the title large below it, then the page's text.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            using (var small = new Font(FontFamily.GenericSansSerif, (float)(9 * zoom)))
            using (var big = new Font(FontFamily.GenericSansSerif, (float)(18 * zoom), FontStyle.Bold))
            {
                var fore = BackColor.GetBrightness() < 0.5 ? Color.White : Color.Black;
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, small, new Point(8, 8), Color.Gray);
                TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle, big, new Point(8, 8 + small.Height * 2), fore);
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Text, small, new Rectangle(8, 16 + small.Height * 2 + big.Height, Width - 16, Height),
                    fore, TextFormatFlags.WordBreak);
            }
        }
    }
}
