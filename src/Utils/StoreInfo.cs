using System;

namespace AgentDemoDesk.Utils
{
    // Which addresses belong to the app, and the app's version.
    public static class StoreInfo
    {
        private const string AppHost = "workbench.example";

        public static string Version
        {
            get { return typeof(StoreInfo).Assembly.GetName().Version.ToString(3); }
        }

        public static bool IsInAppHost(Uri uri)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            if (uri.Host == AppHost || uri.Host.EndsWith("." + AppHost)) return true;
            // The configured baseUrl counts too, so a workbench moved elsewhere stays in the window.
            Uri configured;
            return Uri.TryCreate(AppConfig.Load().BaseUrl, UriKind.Absolute, out configured) && configured.Host == uri.Host;
        }

        // The engine's own pages, which stay in the window.
        public static bool IsBrowserInternal(Uri uri)
        {
            return uri.Scheme == "about" || uri.Scheme == "data" || uri.Scheme == "blob" || uri.Scheme == "edge";
        }
    }
}
