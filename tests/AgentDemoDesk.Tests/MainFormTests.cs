using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AgentDemoDesk.Bridge;
using AgentDemoDesk.Forms;
using AgentDemoDesk.Utils;
using Xunit;
using Timer = System.Windows.Forms.Timer;

// Each test starts MainForm as Program does, with a config of its own, against pages served here
// on 127.0.0.1. What reaches the page's script is read from the WebView2 stand-in's output.
public class MainFormTests : IDisposable
{
    private const string DefaultTitle = "研海寻踪桌面端";
    private const string Home = "<title>工作台</title><a href=\"/second\">站内</a><a href=\"/second\" target=\"_blank\">站内新窗口</a>" +
        "<a href=\"http://outside.test/\" target=\"_blank\">站外新窗口</a><a href=\"/report.txt\" download>下载</a>";

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "AgentDemoDesk.Tests", Guid.NewGuid().ToString("N"));
    private readonly string _baseUrl;
    private readonly HttpListener _site = new HttpListener();
    private readonly List<string> _requests = new List<string>();
    private readonly StringWriter _out = new StringWriter();
    private readonly Queue<object> _answers = new Queue<object>();
    private readonly List<string> _dialogs = new List<string>();
    private readonly Timer _answerer = new Timer { Interval = 50 };
    private Form _answered;
    private MainForm _form;

    public MainFormTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _baseUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        _site.Prefixes.Add(_baseUrl);
        Console.SetOut(_out);
        _answerer.Tick += AnswerDialog;
    }

    public void Dispose()
    {
        _answerer.Dispose();
        if (_form != null) _form.Dispose();
        _site.Close();
    }

    private string ConfigPath { get { return Path.Combine(_dir, "config", "AgentDemoDesk", "config.json"); } }

    private Panel Overlay { get { return _form.Controls.OfType<Panel>().Single(); } }

    private string OverlayText { get { return string.Join(" ", Overlay.Controls.OfType<Label>().Select(l => l.Text)); } }

    private Button OverlayButton(string text)
    {
        return Overlay.Controls.OfType<FlowLayoutPanel>().Single().Controls[0].Controls.OfType<Button>().Single(b => b.Text == text);
    }

    private void StartSite()
    {
        _site.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _site.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    lock (_requests) _requests.Add(path + " " + context.Request.Headers["Cookie"]);
                    context.Response.AppendHeader("Set-Cookie", "session=1; Path=/");
                    context.Response.Close(Encoding.UTF8.GetBytes(path == "/" ? Home : path == "/second" ? "<title></title>" : "报告"), false);
                }
            }
            catch (Exception) { } // the listener was closed
        }) { IsBackground = true }.Start();
    }

    private void WriteConfig(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, json);
    }

    private MainForm Open(string extraSettings = "")
    {
        WriteConfig("{\"baseUrl\":\"" + _baseUrl + "\"" + extraSettings + "}");
        _answerer.Start();
        _form = new MainForm();
        _form.Show();
        return _form;
    }

    private void OpenHome()
    {
        StartSite();
        Open();
        WaitFor(() => _form.Text == "工作台");
    }

    private static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private bool Toasted(string text)
    {
        return _out.ToString().Contains("window.__agentToast(\"" + text);
    }

    // Answers the modal dialog on screen with the next answer: a path for a file dialog, a result
    // for a message box; one not expected is cancelled. Its text is kept for the test to read.
    private void AnswerDialog(object sender, EventArgs e)
    {
        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
        if (dialog == null || dialog == _answered) return;
        _answered = dialog;
        object answer = _answers.Count > 0 ? _answers.Dequeue() : DialogResult.Cancel;
        IEnumerable<object> fields = dialog.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(dialog)).OfType<string>();
        _dialogs.Add(dialog.Text + "|" + dialog.ActiveControl.Text + "|" + string.Join(" ", fields));
        if (!(answer is string)) { dialog.DialogResult = (DialogResult)answer; return; }
        dialog.ActiveControl.Text = (string)answer;
        ((Button)dialog.AcceptButton).PerformClick();
    }

    private void Click(string linkText)
    {
        LinkLabel link = _form.webView.Controls[0].Controls.OfType<LinkLabel>().Single(l => l.Text == linkText);
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    private ToolStripItemCollection OpenContextMenu()
    {
        ContextMenuStrip menu = _form.webView.Controls[0].ContextMenuStrip;
        menu.Show(_form.webView, Point.Empty);
        WaitFor(() => menu.Visible);
        return menu.Items;
    }

    [Fact]
    public void Start_LoadsBaseUrlBehindOverlayInConfiguredWindow()
    {
        StartSite();
        Open(",\"windowWidth\":1000,\"windowHeight\":600,\"userDataFolder\":\"" + _dir + "/profile\"");
        Assert.True(Overlay.Visible);
        Assert.Contains("正在连接研海寻踪", OverlayText);
        WaitFor(() => _form.Text == "工作台");
        Assert.False(Overlay.Visible);
        // The height is raised to the 640 minimum.
        Assert.Equal(new Size(1000, 640), _form.Size);
        Assert.True(Directory.Exists(_dir + "/profile"));
        Assert.Contains("added to every document: // Added to every page", _out.ToString());
    }

    [Fact]
    public void Settings_UnreadableOrMissingFileGivesDefaults()
    {
        WriteConfig("{ not json");
        _form = new MainForm();
        Assert.Equal("https://workbench.example/", _form.BaseUrl);
        Assert.Equal(new Size(1280, 800), _form.Size);
        File.Delete(ConfigPath);
        Assert.Equal("https://workbench.example/", new MainForm().BaseUrl);
        Assert.Contains("\"baseUrl\": \"https://workbench.example/\"", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void Placement_SavedOnCloseRestoredOnlyOnAScreen()
    {
        Open().Bounds = new Rectangle(50, 60, 1100, 700);
        _form.Close();
        _form = new MainForm();
        Assert.Equal(FormStartPosition.Manual, _form.StartPosition);
        Assert.Equal(new Rectangle(50, 60, 1100, 700), _form.Bounds);
        WriteConfig("{\"windowLeft\":-9000,\"windowTop\":-9000,\"startMaximized\":true}");
        _form = new MainForm();
        Assert.Equal(FormStartPosition.CenterScreen, _form.StartPosition);
        Assert.Equal(FormWindowState.Maximized, _form.WindowState);
    }

    [Fact]
    public void ErrorScreen_ShowsReasonOffersBrowserAndRetryLoads()
    {
        Open();
        WaitFor(() => OverlayText.Contains("无法连接到研海寻踪服务器"));
        Assert.Contains("CannotConnect", OverlayText);
        Assert.Contains("config.json 中的 baseUrl", OverlayText);
        OverlayButton("在浏览器中打开").PerformClick();
        Assert.Contains("无法打开浏览器", _dialogs.Single());
        StartSite();
        OverlayButton("重试").PerformClick();
        WaitFor(() => _form.Text == "工作台");
        Assert.False(Overlay.Visible);

        // A user-data folder that cannot be created stops the browser from being created.
        _form.Dispose();
        File.WriteAllText(_dir + "/file", "");
        Open(",\"userDataFolder\":\"" + _dir + "/file/profile\"");
        Assert.Contains("WebView2 初始化失败", OverlayText);
        // Once the folder can be made, a retry creates the browser and loads the page.
        File.Delete(_dir + "/file");
        OverlayButton("重试").PerformClick();
        WaitFor(() => _form.Text == "工作台");
        Assert.False(Overlay.Visible);
    }

    [Fact]
    public void Title_FollowsPageAndEmptyGivesDefault()
    {
        OpenHome();
        _form.Navigate(_baseUrl + "second");
        WaitFor(() => _form.Text == DefaultTitle);
    }

    [Fact]
    public void Navigation_OutsideGoesToBrowserOtherSchemesDroppedInternalStays()
    {
        OpenHome();
        _form.Navigate("http://outside.test/page");
        WaitFor(() => _dialogs.Count == 1);
        Assert.Contains("无法打开浏览器", _dialogs[0]);
        Assert.Equal(_baseUrl, _form.webView.CoreWebView2.Source);
        Assert.False(Overlay.Visible);
        _form.Navigate("ftp://outside.test/file");
        _form.Navigate("about:blank");
        WaitFor(() => _form.Text == DefaultTitle);
        Assert.Single(_dialogs);
    }

    [Fact]
    public void NewWindow_AppLinkLoadsInMainViewOtherGoesToBrowser()
    {
        OpenHome();
        Click("站外新窗口");
        Assert.Contains("无法打开浏览器", _dialogs.Single());
        Click("站内新窗口");
        WaitFor(() => _form.Text == DefaultTitle);
        Assert.StartsWith("/second", _requests.Last());
    }

    [Fact]
    public void Download_SavesWhereChosenDismissCancelsFailureInterrupts()
    {
        OpenHome();
        string saved = Path.Combine(_dir, "saved.txt");
        _answers.Enqueue(DialogResult.Cancel);
        Click("下载");
        _answers.Enqueue(saved);
        Click("下载");
        Assert.Contains("|report.txt|", _dialogs[1]);
        WaitFor(() => Toasted("下载完成：" + saved));
        Assert.True(Toasted("开始下载 saved.txt"));
        Assert.Equal("报告", File.ReadAllText(saved));
        Assert.Single(_requests, r => r.StartsWith("/report.txt"));

        _site.Stop();
        _answers.Enqueue(Path.Combine(_dir, "again.txt"));
        Click("下载");
        WaitFor(() => Toasted("下载中断：NetworkFailed\",\"error\""));
    }

    [Fact]
    public void ContextMenu_AddsTheDesktopCommands()
    {
        OpenHome();
        Assert.Equal(new[] { "", "导出本页为 PDF（Ctrl+Shift+E）", "复制当前地址", "在浏览器中打开", "刷新", "", "退出登录（清除本站会话）", "关于（F1）" },
            OpenContextMenu().Cast<ToolStripItem>().Select(i => i.Text));
    }

    [Fact]
    public void CopyAddress_PutsCurrentAddressOnClipboard()
    {
        OpenHome();
        _form.Navigate(_baseUrl + "second");
        WaitFor(() => _form.Text == DefaultTitle);
        OpenContextMenu().Cast<ToolStripItem>().Single(i => i.Text == "复制当前地址").PerformClick();
        Assert.Equal(_baseUrl + "second", Clipboard.GetText());
        Assert.True(Toasted("已复制地址"));
    }

    [Fact]
    public void ExportPdf_PrintsToChosenFileAndShowsItsFolder()
    {
        OpenHome();
        string pdf = Path.Combine(_dir, "page.pdf");
        _answers.Enqueue(pdf);
        _answers.Enqueue(DialogResult.Yes);
        _form.ExportPdf();
        Assert.Matches("\\|研海寻踪-\\d{8}-\\d{6}\\.pdf\\|", _dialogs[0]);
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        Assert.Contains(_baseUrl, File.ReadAllText(pdf));
        Assert.True(Toasted("已导出：" + pdf));
        Assert.StartsWith("导出完成", _dialogs[1]);
        // explorer.exe was found and started: no failure toast.
        Assert.False(Toasted("导出 PDF 失败"));
    }

    [Fact]
    public void SignOut_AfterYesClearsStorageAndCookiesThenReturnsHome()
    {
        OpenHome();
        _form.Navigate(_baseUrl + "second");
        WaitFor(() => _form.Text == DefaultTitle);
        Assert.Equal("/second session=1", _requests.Last());
        _answers.Enqueue(DialogResult.No);
        _form.SignOut();
        Assert.False(Toasted("已清除本站登录状态"));
        _answers.Enqueue(DialogResult.Yes);
        _form.SignOut();
        WaitFor(() => _form.Text == "工作台");
        Assert.Contains("localStorage.clear();sessionStorage.clear();", _out.ToString());
        Assert.True(Toasted("已清除本站登录状态"));
        Assert.Equal("/ ", _requests.Last());
    }

    [Fact]
    public void About_ShowsVersionAddressConfigAndScreens()
    {
        OpenHome();
        _form.ShowAboutDialog();
        string about = _dialogs.Single();
        Assert.Contains("研海寻踪桌面端  v1.0.0", about);
        Assert.Contains("工作台：" + _baseUrl, about);
        Assert.Contains("配置文件：" + ConfigPath, about);
        Assert.Contains("显示器数量：1\n当前显示器（主显示器）：" + Screen.PrimaryScreen.Bounds.Width + "×" + Screen.PrimaryScreen.Bounds.Height, about);
    }

    [Fact]
    public void Toast_BeforeBrowserWaitsForFirstLoadOnlyLatestKept()
    {
        StartSite();
        WriteConfig("{\"baseUrl\":\"" + _baseUrl + "\"}");
        _form = new MainForm();
        _form.Toast("第一条");
        _form.Toast("第二条");
        _form.Show();
        WaitFor(() => Toasted("第二条"));
        Assert.Equal("工作台", _form.Text);
        Assert.False(Toasted("第一条"));
    }

    [Fact]
    public void Crash_ToastsAndReloadsAfterYes()
    {
        OpenHome();
        _answers.Enqueue(DialogResult.Yes);
        _form.Navigate("edge://kill");
        WaitFor(() => _requests.Count == 2);
        Assert.True(Toasted("渲染进程异常：RenderProcessExited\",\"error\""));
        Assert.Contains("渲染进程异常结束", _dialogs.Single());
    }

    [Fact]
    public void Bridge_PageCallsReachTheForm()
    {
        OpenHome();
        JsBridge bridge = new JsBridge(_form);
        Assert.Equal(_baseUrl, bridge.BaseUrl);
        Assert.Contains("stand-in", bridge.WebViewVersion);
        bridge.SetWindowTitle("桥接标题");
        Assert.Equal("桥接标题", _form.Text);
        bridge.Toast("来自页面", "error");
        Assert.True(Toasted("来自页面\",\"error\""));
        bridge.Navigate(_baseUrl + "second");
        WaitFor(() => _form.Text == DefaultTitle);
        // A dialog opened by the page comes after the page's call has returned.
        bridge.ShowAboutDialog();
        Assert.Empty(_dialogs);
        WaitFor(() => _dialogs.Count == 1);
    }

    [Fact]
    public void HostRules_OnlyWorkbenchAndConfiguredHostsStayInApp()
    {
        WriteConfig("{\"baseUrl\":\"http://127.0.0.1:1/\"}");
        Assert.True(StoreInfo.IsInAppHost(new Uri("https://workbench.example/a")));
        Assert.True(StoreInfo.IsInAppHost(new Uri("https://api.workbench.example/")));
        Assert.True(StoreInfo.IsInAppHost(new Uri("http://127.0.0.1:9/")));
        Assert.False(StoreInfo.IsInAppHost(new Uri("https://outside.test/")));
        Assert.False(StoreInfo.IsInAppHost(new Uri("https://workbench.example.evil.test/")));
        Assert.False(StoreInfo.IsInAppHost(new Uri("https://evilworkbench.example/")));
        Assert.False(StoreInfo.IsInAppHost(new Uri("ftp://workbench.example/")));
        Assert.True(StoreInfo.IsBrowserInternal(new Uri("edge://kill")));
        Assert.False(StoreInfo.IsBrowserInternal(new Uri("file:///tmp/page.html")));
    }
}
