// Stand-in for WpfScreenHelper: WindowHelper.SetWindowPosition, places a window at a position and
// size given in pixels.
using System.Windows;
using System.Windows.Media;

namespace WpfScreenHelper
{
    public static class WindowHelper
    {
        public static void SetWindowPosition(Window window, int x, int y, int width, int height)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(window);
            window.Left = x / dpi.DpiScaleX;
            window.Top = y / dpi.DpiScaleY;
            window.Width = width / dpi.DpiScaleX;
            window.Height = height / dpi.DpiScaleY;
        }
    }
}
