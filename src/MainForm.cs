/*
 * Hosts a web workbench inside a WinForms window through WebView2 and adds desktop features around
 * it. The constructor loads the config, sizes and places the window, and builds an overlay panel
 * that covers the client area. On Load, InitializeWebView creates the browser behind the overlay,
 * configures it, wires its events, exposes a bridge object and an injected script, then navigates
 * to the configured base URL. Navigation events either hide the overlay or turn it into an error
 * screen with Retry and open-in-browser buttons. Links to hosts outside the app go to the system
 * browser. Commands such as PDF export, sign-out, copy address and reload are reachable from the
 * context menu and from public methods, and Toast passes messages into the page by script; window
 * bounds are saved on close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AgentDemoDesk.Bridge;
using AgentDemoDesk.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace AgentDemoDesk.Forms
{
    public class MainForm : Form
    {
        /// <summary>
        /// Null until the Load handler runs InitializeWebView; Reload may dispose it and create a
        /// replacement when the core never came up.
        /// </summary>
        internal WebView2 webView;
        /// <summary>
        /// Stays null until EnsureCoreWebView2Async succeeds. Most commands test it to decide
        /// whether the browser is usable at all.
        /// </summary>
        private CoreWebView2 _core;
        /// <summary>
        /// Read at startup for size, placement and URLs, and written back and saved in
        /// OnFormClosing.
        /// </summary>
        private readonly AppConfig _config;
        private readonly string _baseDir;

        // Overlay: shown while the first navigation is still loading or when it failed.
        private Panel _overlay;
        private Label _overlayTitle;
        private Label _overlayDetail;
        private Button _retryButton;
        private Button _browserButton;

        // Toast raised before CoreWebView2 was ready.
        private string _pendingToast;

        public MainForm()
        {
            // The config must be loaded first because the size, the placement and the
            // overlay-independent settings below all read it.
            _config = AppConfig.Load();
            _baseDir = AppDomain.CurrentDomain.BaseDirectory;

            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "研海寻踪桌面端";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(_config.WindowWidth, _config.WindowHeight);
            MinimumSize = new Size(960, 640);
            Icon = LoadAppIcon();

            // Runs after Size is set so that saved bounds can replace the default size.
            // BuildOverlay adds the overlay before any browser control exists, so the loading
            // screen is visible from the first paint.
            ApplyInitialWindowState();
            BuildOverlay();

            // Browser creation is deferred to Load, so the window exists before the WebView2
            // control is added to it.
            Load += (s, e) => InitializeWebView();
            FormClosing += OnFormClosing;
        }

        public string BaseUrl { get { return _config.BaseUrl; } }

        public string WebViewVersion
        {
            get
            {
                // Falls back to the placeholder text when the core is missing or reading the
                // version throws.
                try { if (_core != null) return _core.Environment.BrowserVersionString; }
                catch { }
                return "未知";
            }
        }

        /// <summary>
        /// Any missing or unreadable icon file falls back to the stock application icon rather than
        /// failing startup.
        /// </summary>
        private Icon LoadAppIcon()
        {
            try
            {
                string path = Path.Combine(_baseDir, "Assets", "AgentDemoDesk.ico");
                if (File.Exists(path)) return new Icon(path);
            }
            catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Saved bounds are used only when remembering is enabled, both coordinates were stored
        /// (int.MinValue means never saved), and the rectangle overlaps the working area of some
        /// screen. For example, a window saved at left 3000 on a second monitor that is gone no
        /// longer intersects a single 1920-wide screen, so it falls back to centered, maximized if
        /// StartMaximized is set.
        /// </summary>
        private void ApplyInitialWindowState()
        {
            bool placed = false;
            if (_config.RememberWindowState && _config.WindowLeft != int.MinValue && _config.WindowTop != int.MinValue)
            {
                Rectangle wanted = new Rectangle(_config.WindowLeft, _config.WindowTop, _config.WindowWidth, _config.WindowHeight);
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (screen.WorkingArea.IntersectsWith(wanted))
                    {
                        placed = true;
                        break;
                    }
                }
                if (placed)
                {
                    // Manual start position is required, or CenterScreen would move the window
                    // away from the restored Bounds.
                    StartPosition = FormStartPosition.Manual;
                    Bounds = wanted;
                    // Bounds are set before maximizing, so un-maximizing returns the window to the
                    // saved rectangle.
                    if (_config.WindowMaximized) WindowState = FormWindowState.Maximized;
                }
            }
            if (!placed && _config.StartMaximized) WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Builds the loading and error screen. Title is docked at the top, buttons at the bottom,
        /// and the detail text fills what remains.
        /// </summary>
        private void BuildOverlay()
        {
            _overlay = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(242, 240, 235),
                Visible = true,
            };

            _overlayTitle = new Label
            {
                Text = "正在连接研海寻踪…",
                Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 57, 50),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 90,
            };
            _overlayDetail = new Label
            {
                Text = "首次启动需要联网登录；登录状态保存在本机（服务端会话 14 天）。",
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Color.FromArgb(90, 100, 96),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopCenter,
            };

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Dock = DockStyle.Bottom,
                Height = 64,
                Padding = new Padding(0, 8, 0, 18),
                WrapContents = false,
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                WrapContents = false,
            };
            // Both buttons stay hidden while loading and are revealed only by ShowError.
            _retryButton = new Button { Text = "重试", AutoSize = true, MinimumSize = new Size(110, 34), Visible = false };
            _retryButton.Click += (s, e) => Reload();
            _browserButton = new Button { Text = "在浏览器中打开", AutoSize = true, MinimumSize = new Size(140, 34), Visible = false };
            _browserButton.Click += (s, e) => OpenInBrowser(CurrentUrl);
            buttons.Controls.Add(_retryButton);
            buttons.Controls.Add(_browserButton);
            actions.Controls.Add(buttons);

            // The Fill control is added first so it is docked last and takes only the space left
            // by the top and bottom bands.
            _overlay.Controls.Add(_overlayDetail);
            _overlay.Controls.Add(actions);
            _overlay.Controls.Add(_overlayTitle);
            Controls.Add(_overlay);
            // Keeps the overlay above the browser control that is added later in
            // InitializeWebView.
            _overlay.BringToFront();
        }

        /// <summary>
        /// Order matters here. Handlers, the host object and the document-created script are all
        /// set up before the first Navigate, so the first page sees them. Any exception, including
        /// a missing runtime, ends on the error overlay with _core possibly still null, which lets
        /// Retry rebuild everything.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                webView = new WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new CoreWebView2CreationProperties
                    {
                        UserDataFolder = _config.ResolvedUserDataFolder(),
                    },
                };
                Controls.Add(webView);
                // Sending the browser to the back keeps the overlay in front until a navigation
                // succeeds.
                webView.SendToBack();

                await webView.EnsureCoreWebView2Async(null, null);
                _core = webView.CoreWebView2;

                _core.Settings.AreDefaultContextMenusEnabled = true;
                // Developer tools are allowed by config, or automatically when a debugger is
                // attached.
                _core.Settings.AreDevToolsEnabled = _config.AllowDevTools || Debugger.IsAttached;
                _core.Settings.IsStatusBarEnabled = false;
                _core.Settings.IsZoomControlEnabled = false;
                _core.Settings.AreBrowserAcceleratorKeysEnabled = true;
                webView.ZoomFactor = 1.0;

                _core.NewWindowRequested += OnNewWindowRequested;
                _core.NavigationStarting += OnNavigationStarting;
                _core.NavigationCompleted += OnNavigationCompleted;
                _core.DocumentTitleChanged += OnDocumentTitleChanged;
                _core.DownloadStarting += OnDownloadStarting;
                _core.ProcessFailed += OnProcessFailed;
                _core.ContextMenuRequested += OnContextMenuRequested;

                // Exposes a JsBridge bound to this form to page script under the name "bridge".
                _core.AddHostObjectToScript("bridge", new JsBridge(this));
                // Awaited before navigating, because a document-created script applies only to
                // documents created after it is registered.
                await InjectPageScriptAsync();
                _core.Navigate(_config.BaseUrl);
            }
            catch (Exception ex)
            {
                ShowError("WebView2 初始化失败", DescribeWebViewError(ex));
            }
        }

        /// <summary>
        /// A missing file or any read or registration error is ignored, so the page loads without
        /// the extra script.
        /// </summary>
        private async Task InjectPageScriptAsync()
        {
            try
            {
                string scriptPath = Path.Combine(_baseDir, "Assets", "inject.js");
                if (!File.Exists(scriptPath)) return;
                string script = File.ReadAllText(scriptPath, Encoding.UTF8);
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(script);
            }
            catch { }
        }

        /// <summary>
        /// Adds the runtime install hint when the HResult is the Win32 file-not-found code, or when
        /// the message contains "not found" in English or Chinese; otherwise the raw message is
        /// returned unchanged.
        /// </summary>
        private static string DescribeWebViewError(Exception ex)
        {
            string text = ex.Message;
            if (ex.HResult == unchecked((int)0x80070002) || text.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("无法找到", StringComparison.Ordinal) >= 0)
            {
                text += "\n\n本机缺少 WebView2 运行时，请安装后重启本程序：\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703";
            }
            return text;
        }

        // Native context menu for the embedded page (right-click).
        private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // The deferral holds the menu until the custom items are added. It is completed in
            // finally so the menu is released even when adding fails.
            var deferral = e.GetDeferral();
            try
            {
                // Custom items are appended after the page's default entries, separated from them
                // by a leading separator.
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Separator, "", null);
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Command, "导出本页为 PDF（Ctrl+Shift+E）", ExportPdf);
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Command, "复制当前地址", CopyAddress);
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Command, "在浏览器中打开", () => OpenInBrowser(CurrentUrl));
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Command, "刷新", Reload);
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Separator, "", null);
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Command, "退出登录（清除本站会话）", SignOut);
                AddMenuItem(e, CoreWebView2ContextMenuItemKind.Command, "关于（F1）", ShowAboutDialog);
            }
            catch { }
            finally
            {
                try { deferral.Complete(); } catch { }
            }
        }

        /// <summary>
        /// A null label becomes empty. Separators pass a null action and get no handler. Exceptions
        /// from a command are swallowed inside the selection handler, and a failure to create an
        /// item just leaves it out of the menu.
        /// </summary>
        private void AddMenuItem(CoreWebView2ContextMenuRequestedEventArgs e, CoreWebView2ContextMenuItemKind kind, string label, Action action)
        {
            try
            {
                var item = _core.Environment.CreateContextMenuItem(label ?? string.Empty, null, kind);
                if (action != null) item.CustomItemSelected += (s, args) => { try { action(); } catch { } };
                e.MenuItems.Add(item);
            }
            catch { }
        }

        // Only allow the app's own hosts inside the embedded window.
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            // Relative or unparsable URIs are left alone. Browser-internal and in-app URIs
            // proceed, and everything else is cancelled and handed to OpenInBrowser. That method
            // drops any scheme other than http, https or mailto, so such links open nothing.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) return;
            if (StoreInfo.IsBrowserInternal(uri)) return;
            if (StoreInfo.IsInAppHost(uri)) return;
            e.Cancel = true;
            OpenInBrowser(e.Uri);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // On success the overlay is hidden and any toast raised before the core existed is
            // shown once, then cleared.
            if (e.IsSuccess)
            {
                HideOverlay();
                if (!string.IsNullOrEmpty(_pendingToast))
                {
                    string text = _pendingToast;
                    _pendingToast = null;
                    Toast(text);
                }
            }
            else
            {
                // Canceled navigations, such as those redirected to the browser in
                // OnNavigationStarting, are skipped so they do not show the error screen.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                ShowError("无法连接到研海寻踪服务器", "加载失败：" + e.WebErrorStatus + "\n\n请检查网络（校园网/公司网络可能拦截 443），或修改 config.json 中的 baseUrl。");
            }
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening its own popup window. In-app
            // links load in this view instead, and all others go external.
            e.Handled = true;
            Uri uri;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && StoreInfo.IsInAppHost(uri))
            {
                Navigate(e.Uri);
                return;
            }
            OpenInBrowser(e.Uri);
        }

        private void OnDocumentTitleChanged(object sender, object e)
        {
            try
            {
                // An empty or whitespace page title falls back to the application name.
                string title = _core.DocumentTitle;
                SetWindowTitle(string.IsNullOrWhiteSpace(title) ? "研海寻踪桌面端" : title);
            }
            catch { }
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // Every download goes through a save dialog. The suggested name comes from WebView2's
            // proposed path, or "download" when that is empty, and the dialog starts in the user's
            // Downloads folder.
            string suggested = "";
            try { suggested = Path.GetFileName(e.ResultFilePath); } catch { }
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "保存下载文件";
                dlg.FileName = string.IsNullOrWhiteSpace(suggested) ? "download" : suggested;
                dlg.Filter = "所有文件|*.*";
                try { dlg.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); } catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    // Closing the dialog without OK cancels the download entirely.
                    e.Cancel = true;
                    return;
                }
                e.ResultFilePath = dlg.FileName;
                // Handled hides WebView2's built-in download UI, so progress is reported only
                // through the toasts below.
                e.Handled = true;
            }

            Toast("开始下载 " + Path.GetFileName(e.ResultFilePath) + " …");
            var operation = e.DownloadOperation;
            // Only the Completed and Interrupted states produce a toast; other state changes are
            // ignored. Errors from BeginInvoke, such as when the form no longer has a handle, are
            // swallowed.
            operation.StateChanged += delegate(object s, object args)
            {
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        if (operation.State == CoreWebView2DownloadState.Completed)
                            Toast("下载完成：" + operation.ResultFilePath);
                        else if (operation.State == CoreWebView2DownloadState.Interrupted)
                            Toast("下载中断：" + operation.InterruptReason, "error");
                    }));
                }
                catch { }
            };
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Marshalled through BeginInvoke, so the confirmation box is shown from the form's
            // message loop instead of inside the event callback.
            BeginInvoke((Action)(() =>
            {
                Toast("渲染进程异常：" + e.ProcessFailedKind, "error");
                if (MessageBox.Show("渲染进程异常结束，是否重新加载页面？", "研海寻踪桌面端", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    Reload();
                }
            }));
        }

        public void Reload()
        {
            // Without a core the browser was never created, so a retry creates it again. The error
            // screen stays until a page loads or shows the new failure.
            if (_core == null) { if (webView != null) webView.Dispose(); InitializeWebView(); return; }
            // The overlay is hidden before reloading; if the reload fails, OnNavigationCompleted
            // shows the error screen again.
            HideOverlay();
            try { _core.Reload(); }
            catch (Exception ex) { Toast("刷新失败：" + ex.Message, "error"); }
        }

        public void Navigate(string url)
        {
            // Blank URLs, or a browser that was never created, are ignored silently.
            if (string.IsNullOrWhiteSpace(url) || _core == null) return;
            try { HideOverlay(); _core.Navigate(url); }
            catch (Exception ex) { Toast("导航失败：" + ex.Message, "error"); }
        }

        private string CurrentUrl
        {
            get
            {
                // Falls back to the configured base URL when there is no core, the source is
                // empty, or reading it throws.
                try { if (_core != null && !string.IsNullOrWhiteSpace(_core.Source)) return _core.Source; }
                catch { }
                return _config.BaseUrl;
            }
        }

        private void CopyAddress()
        {
            try { Clipboard.SetText(CurrentUrl); Toast("已复制地址"); }
            catch (Exception ex) { Toast("复制失败：" + ex.Message, "error"); }
        }

        /// <summary>
        /// Clears storage only for the origin of the current page, since localStorage and
        /// sessionStorage are per-origin, and then deletes all cookies in the profile. The script
        /// is awaited so storage is gone before cookies are dropped and the base URL reloads. If
        /// any step throws, it stops with an error toast and does not navigate.
        /// </summary>
        public async void SignOut()
        {
            if (MessageBox.Show("将清除本机保存的登录状态并返回工作台，继续？", "研海寻踪桌面端", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                if (_core != null)
                {
                    await _core.ExecuteScriptAsync("try{localStorage.clear();sessionStorage.clear();}catch(e){}");
                    _core.CookieManager.DeleteAllCookies();
                }
            }
            catch (Exception ex) { Toast("清除失败：" + ex.Message, "error"); return; }
            Toast("已清除本站登录状态");
            Navigate(_config.BaseUrl);
        }

        public async void ExportPdf()
        {
            if (_core == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "导出当前页面为 PDF";
                dlg.Filter = "PDF 文件|*.pdf";
                // The default name includes a local timestamp down to seconds, so repeated exports
                // do not collide.
                dlg.FileName = "研海寻踪-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Toast("正在导出 PDF…");
                    // PrintToPdfAsync reports failure by returning false rather than throwing, so
                    // both paths produce an error toast.
                    bool ok = await _core.PrintToPdfAsync(dlg.FileName, null);
                    if (!ok) { Toast("导出 PDF 失败", "error"); return; }
                    Toast("已导出：" + dlg.FileName);
                    if (MessageBox.Show("已导出到：\n" + dlg.FileName + "\n\n是否打开所在文件夹？", "导出完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        // Quoting the path keeps Explorer's /select working for names with spaces,
                        // so the new file is highlighted in its folder.
                        Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
                    }
                }
                catch (Exception ex) { Toast("导出 PDF 失败：" + ex.Message, "error"); }
            }
        }

        public void SetWindowTitle(string text)
        {
            Text = string.IsNullOrWhiteSpace(text) ? "研海寻踪桌面端" : text;
        }

        public void ShowAboutDialog()
        {
            string screens;
            // Screen details come from ScreenInfo for this window's handle; if that fails, a fixed
            // message replaces them.
            try { screens = ScreenInfo.Describe(Handle); }
            catch { screens = "读取显示器信息失败"; }

            MessageBox.Show(
                "研海寻踪桌面端  v" + StoreInfo.Version + "\n\n" +
                "工作台：" + _config.BaseUrl + "\n" +
                "WebView2 运行时：" + WebViewVersion + "\n" +
                "配置文件：" + _config.ConfigFilePath + "\n" +
                "会话数据：" + _config.ResolvedUserDataFolder() + "\n\n" +
                screens + "\n\n" +
                "界面、路由、登录与流式运行结果全部复用 workbench.example 的网页版，网页升级后客户端无需更新。\n" +
                "右键菜单与快捷键：Ctrl+Shift+E 导出 PDF、Ctrl+Shift+L 退出登录、F1 关于。",
                "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Static, so it works even before any form state exists. Only absolute http, https and
        /// mailto URIs are launched; anything else returns silently. A launch failure shows a
        /// warning box.
        /// </summary>
        public static void OpenInBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target)) return;
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeMailto) return;
            try { Process.Start(target.AbsoluteUri); }
            catch (Exception ex) { MessageBox.Show("无法打开浏览器：" + ex.Message, "研海寻踪桌面端", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        internal void Toast(string message, string kind = "info")
        {
            // Calls from other threads are re-posted to the UI thread before touching the core.
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => Toast(message, kind)));
                return;
            }
            // Before the browser exists, the message is kept for the next successful navigation.
            // Only the latest one is kept, because each call overwrites the previous, and the kind
            // is not stored.
            if (_core == null) { _pendingToast = message; return; }
            try
            {
                // JSON serialization turns message and kind into quoted JavaScript string
                // literals, so quotes or newlines in the text cannot break the script.
                string text = JsonConvert.SerializeObject(message ?? string.Empty);
                string level = JsonConvert.SerializeObject(kind ?? "info");
                // The page function is called only if the page defines it. The script result is
                // not awaited, so a missing or failing handler is silent.
                _core.ExecuteScriptAsync("window.__agentToast && window.__agentToast(" + text + "," + level + ");");
            }
            catch { }
        }

        private void HideOverlay()
        {
            if (_overlay != null) _overlay.Visible = false;
        }

        /// <summary>
        /// Reuses the loading overlay as the error screen and reveals the Retry and browser
        /// buttons. It is brought to the front again because the browser control may now sit above
        /// it.
        /// </summary>
        private void ShowError(string title, string detail)
        {
            if (_overlay == null) return;
            _overlayTitle.Text = title;
            _overlayDetail.Text = detail;
            _retryButton.Visible = true;
            _browserButton.Visible = true;
            _overlay.Visible = true;
            _overlay.BringToFront();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_config.RememberWindowState) return;
            // When maximized or minimized, RestoreBounds holds the normal-state rectangle. For
            // example, a window maximized on a 1920x1080 screen that was 1280x800 at 100,100 saves
            // 1280x800 at 100,100 plus Maximized true, which ApplyInitialWindowState restores and
            // then maximizes.
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _config.WindowWidth = bounds.Width;
            _config.WindowHeight = bounds.Height;
            _config.WindowLeft = bounds.Left;
            _config.WindowTop = bounds.Top;
            _config.WindowMaximized = WindowState == FormWindowState.Maximized;
            _config.Save();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && webView != null)
            {
                // Errors while disposing the browser are ignored, so base disposal still runs.
                try { webView.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
