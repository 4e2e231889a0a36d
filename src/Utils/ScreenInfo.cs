using System;
using System.Drawing;
using System.Windows.Forms;

namespace AgentDemoDesk.Utils
{
    // Display lines for the About box.
    public static class ScreenInfo
    {
        public static string Describe(IntPtr handle)
        {
            Screen screen = Screen.FromHandle(handle);
            float dpi;
            using (Graphics graphics = Graphics.FromHwnd(handle)) dpi = graphics.DpiX;
            return "显示器数量：" + Screen.AllScreens.Length + "\n" +
                "当前显示器" + (screen.Primary ? "（主显示器）" : "") + "：" + screen.Bounds.Width + "×" + screen.Bounds.Height +
                "，工作区 " + screen.WorkingArea.Width + "×" + screen.WorkingArea.Height +
                "，缩放 " + Math.Round(dpi * 100 / 96) + "%";
        }
    }
}
