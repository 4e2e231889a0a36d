// Added to every page before it loads. In WebView2 the page has the keyboard, so the desktop
// shortcuts are caught here and passed to the host's bridge.
(function () {
  var webview = window.chrome && window.chrome.webview;
  var bridge = webview && webview.hostObjects && webview.hostObjects.bridge;
  if (!bridge) return;
  window.addEventListener('keydown', function (e) {
    var key = (e.key || '').toUpperCase();
    var action = key === 'F1' ? 'ShowAboutDialog'
      : e.ctrlKey && e.shiftKey && key === 'E' ? 'ExportPdf'
      : e.ctrlKey && e.shiftKey && key === 'L' ? 'SignOut'
      : null;
    if (!action) return;
    e.preventDefault();
    bridge[action]();
  }, true);
})();
