// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2) and its Edge runtime, which run only on
// Windows. It holds only the types and members that MainForm calls, with the package's signatures.
// There is no renderer and no script engine: a page is fetched, and its title and links are shown
// as plain controls; scripts are only written to standard output.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
        {
            // The engine keeps its profile in the user-data folder; one that cannot be created fails the start.
            Directory.CreateDirectory(CreationProperties.UserDataFolder);
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2ControllerOptions { }

    public class CoreWebView2PrintSettings { }

    public enum CoreWebView2ContextMenuItemKind { Command, Separator }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2DownloadInterruptReason { None, FileFailed, NetworkFailed }

    public enum CoreWebView2ProcessFailedKind { RenderProcessExited }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString { get { return "WebView2 stand-in (no Edge runtime)"; } }

        public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream iconStream, CoreWebView2ContextMenuItemKind kind)
        {
            return new CoreWebView2ContextMenuItem { Label = label, Kind = kind };
        }
    }

    public class CoreWebView2CookieManager
    {
        internal CookieContainer Cookies = new CookieContainer();

        public void DeleteAllCookies() { Cookies = new CookieContainer(); }
    }

    public class CoreWebView2ContextMenuItem
    {
        public string Label { get; internal set; }
        public CoreWebView2ContextMenuItemKind Kind { get; internal set; }
        public event EventHandler<object> CustomItemSelected;

        internal void Select() { CustomItemSelected?.Invoke(this, null); }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action _complete;

        internal CoreWebView2Deferral(Action complete) { _complete = complete; }

        public void Complete() { _complete(); }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        internal Action Show;
        internal bool Deferred;

        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();

        public CoreWebView2Deferral GetDeferral()
        {
            Deferred = true;
            return new CoreWebView2Deferral(Show);
        }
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

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
        public event EventHandler<object> StateChanged;

        internal void RaiseStateChanged() { StateChanged?.Invoke(this, null); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }

        // The path the handler chooses is the one the operation writes to.
        public string ResultFilePath
        {
            get { return DownloadOperation.ResultFilePath; }
            set { DownloadOperation.ResultFilePath = value; }
        }
    }

    public class CoreWebView2
    {
        private static readonly Regex TitleTag = new Regex("<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex AnchorTag = new Regex("<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly Control _view;
        private readonly FlowLayoutPanel _page;
        private readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();
        private int _navigation;
        private int _scripts;
        private bool _menuReady;

        internal CoreWebView2(Control view)
        {
            _view = view;
            var menu = new ContextMenuStrip();
            menu.Opening += OnMenuOpening;
            _page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, ContextMenuStrip = menu };
            _view.Controls.Add(_page);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;

        public void Navigate(string uri)
        {
            int id = ++_navigation;
            // Events come from the message loop after the call returns, as they do from the real engine.
            Later(() =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { Fail(CoreWebView2WebErrorStatus.OperationCanceled); return; }
                // In Edge this address ends the renderer.
                if (uri.StartsWith("edge://kill")) { ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()); return; }
                Source = uri;
                if (uri.StartsWith("about:") || uri.StartsWith("data:")) { Show(""); return; }
                Task.Run(() =>
                {
                    using (WebResponse response = Request(uri))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        return reader.ReadToEnd();
                }).ContinueWith(t => Later(() =>
                {
                    // A newer navigation has replaced this one.
                    if (id != _navigation) return;
                    if (t.Exception == null) Show(t.Result);
                    else Fail(StatusOf(t.Exception.InnerException));
                }));
            });
        }

        public void Reload() { Navigate(Source); }

        public void AddHostObjectToScript(string name, object rawObject) { _hostObjects[name] = rawObject; }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Console.WriteLine("[WebView2 stand-in] added to every document: " + OneLine(javaScript));
            return Task.FromResult((++_scripts).ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("[WebView2 stand-in] script: " + OneLine(javaScript));
            return Task.FromResult("null");
        }

        public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings)
        {
            // One A4 page that names the address, since there is no rendered page to print.
            string text = "BT /F1 12 Tf 40 800 Td (" + Source.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append(i + 1 + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            pdf.Append(xref + "trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + pdf.Length + "\n%%EOF\n");
            try { File.WriteAllText(ResultFilePath, pdf.ToString(), Encoding.ASCII); }
            catch (Exception) { return Task.FromResult(false); }
            return Task.FromResult(true);
        }

        private void Later(Action action) { _view.BeginInvoke(action); }

        private static string OneLine(string script)
        {
            string line = Regex.Replace(script, "\\s+", " ");
            return line.Length > 200 ? line.Substring(0, 200) : line;
        }

        private WebResponse Request(string uri)
        {
            WebRequest request = WebRequest.Create(uri);
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) http.CookieContainer = CookieManager.Cookies;
            return request.GetResponse();
        }

        private static CoreWebView2WebErrorStatus StatusOf(Exception ex)
        {
            WebException web = ex as WebException;
            if (web == null) return CoreWebView2WebErrorStatus.Unknown;
            if (web.Status == WebExceptionStatus.ConnectFailure) return CoreWebView2WebErrorStatus.CannotConnect;
            if (web.Status == WebExceptionStatus.NameResolutionFailure) return CoreWebView2WebErrorStatus.HostNameNotResolved;
            if (web.Status == WebExceptionStatus.Timeout) return CoreWebView2WebErrorStatus.Timeout;
            return CoreWebView2WebErrorStatus.Unknown;
        }

        private void Fail(CoreWebView2WebErrorStatus status)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = status });
        }

        // Shows the page's title and one link per <a href>, then reports the load.
        private void Show(string html)
        {
            string title = WebUtility.HtmlDecode(TitleTag.Match(html).Groups[1].Value.Trim());
            while (_page.Controls.Count > 0) _page.Controls[0].Dispose();
            _page.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(_page.Font, FontStyle.Bold), ContextMenuStrip = _page.ContextMenuStrip });
            foreach (Match anchor in AnchorTag.Matches(html))
            {
                string attributes = anchor.Groups[1].Value;
                string href = Attribute(attributes, "href");
                Uri target;
                if (href == null || !Uri.TryCreate(new Uri(Source), href, out target)) continue;
                var link = new LinkLabel { Text = WebUtility.HtmlDecode(Regex.Replace(anchor.Groups[2].Value, "<[^>]*>", "").Trim()), AutoSize = true, ContextMenuStrip = _page.ContextMenuStrip };
                link.LinkClicked += (s, e) => Click(target.AbsoluteUri, Attribute(attributes, "target"), Attribute(attributes, "download"));
                _page.Controls.Add(link);
            }
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        // The attribute's value, "" when it has none, null when it is absent.
        private static string Attribute(string attributes, string name)
        {
            Match match = Regex.Match(attributes, "(?:^|\\s)" + name + "(?:\\s*=\\s*\"([^\"]*)\")?(?=\\s|/|$)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        private void Click(string uri, string target, string download)
        {
            if (download != null) StartDownload(uri, download);
            else if (target == "_blank") NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
            else Navigate(uri);
        }

        private void StartDownload(string uri, string name)
        {
            if (name == "") name = Path.GetFileName(new Uri(uri).LocalPath);
            string downloads = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
            var operation = new CoreWebView2DownloadOperation { ResultFilePath = Path.Combine(downloads, name) };
            var args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation };
            DownloadStarting?.Invoke(this, args);
            if (args.Cancel) return;
            Task.Run(() =>
            {
                try
                {
                    using (WebResponse response = Request(uri))
                    using (Stream file = File.Create(operation.ResultFilePath))
                        response.GetResponseStream().CopyTo(file);
                    operation.State = CoreWebView2DownloadState.Completed;
                }
                catch (Exception ex)
                {
                    operation.State = CoreWebView2DownloadState.Interrupted;
                    operation.InterruptReason = ex is WebException ? CoreWebView2DownloadInterruptReason.NetworkFailed : CoreWebView2DownloadInterruptReason.FileFailed;
                }
                Later(operation.RaiseStateChanged);
            });
        }

        // Right-click: the menu opens with what the handler put into MenuItems once its deferral is
        // completed, or at once when it took none.
        private void OnMenuOpening(object sender, CancelEventArgs e)
        {
            if (_menuReady) { _menuReady = false; return; }
            e.Cancel = true;
            var menu = (ContextMenuStrip)sender;
            Point at = Cursor.Position;
            var args = new CoreWebView2ContextMenuRequestedEventArgs();
            args.Show = () => Later(() =>
            {
                menu.Items.Clear();
                foreach (CoreWebView2ContextMenuItem item in args.MenuItems)
                {
                    if (item.Kind == CoreWebView2ContextMenuItemKind.Separator) menu.Items.Add(new ToolStripSeparator());
                    else menu.Items.Add(item.Label, null, (s, a) => item.Select());
                }
                _menuReady = menu.Items.Count > 0;
                if (_menuReady) menu.Show(at);
            });
            ContextMenuRequested?.Invoke(this, args);
            if (!args.Deferred) args.Show();
        }
    }
}
