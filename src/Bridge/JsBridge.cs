using System;
using System.Runtime.InteropServices;
using AgentDemoDesk.Forms;

namespace AgentDemoDesk.Bridge
{
    // The host object the page reaches as chrome.webview.hostObjects.bridge; WebView2 needs it COM-visible.
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsBridge
    {
        private readonly MainForm _form;

        public JsBridge(MainForm form)
        {
            _form = form;
        }

        public string BaseUrl { get { return _form.BaseUrl; } }

        public string WebViewVersion { get { return _form.WebViewVersion; } }

        public void Reload() { _form.Reload(); }

        public void Navigate(string url) { _form.Navigate(url); }

        public void OpenInBrowser(string url) { MainForm.OpenInBrowser(url); }

        public void SetWindowTitle(string text) { _form.SetWindowTitle(text); }

        public void Toast(string message, string kind) { _form.Toast(message, kind); }

        // These open modal dialogs, so they run later and the page's call returns first.
        public void ExportPdf() { _form.BeginInvoke((Action)_form.ExportPdf); }

        public void SignOut() { _form.BeginInvoke((Action)_form.SignOut); }

        public void ShowAboutDialog() { _form.BeginInvoke((Action)_form.ShowAboutDialog); }
    }
}
