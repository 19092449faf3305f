// Stand-in for WpfScreenHelper: Screen, the displays as Windows Forms reports them
// (System.Windows.Forms.Screen), with their areas also in WPF device-independent units.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace WpfScreenHelper
{
    public class Screen
    {
        private readonly Forms.Screen _screen;

        private Screen(Forms.Screen screen)
        {
            _screen = screen;
        }

        public static IEnumerable<Screen> AllScreens => Forms.Screen.AllScreens.Select(s => new Screen(s)).ToList();

        public static Screen PrimaryScreen => new Screen(Forms.Screen.PrimaryScreen);

        /// <summary>The display that holds the largest part of the window.</summary>
        public static Screen FromWindow(Window window)
        {
            return new Screen(Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle));
        }

        public string DeviceName => _screen.DeviceName;

        public bool Primary => _screen.Primary;

        /// <summary>The display's bounds in pixels.</summary>
        public Rect Bounds => ToRect(_screen.Bounds);

        /// <summary>The display's bounds in device-independent units.</summary>
        public Rect WpfBounds => ToWpf(_screen.Bounds);

        /// <summary>The display's working area (without task bar) in device-independent units.</summary>
        public Rect WpfWorkingArea => ToWpf(_screen.WorkingArea);

        private static Rect ToRect(System.Drawing.Rectangle r) => new Rect(r.X, r.Y, r.Width, r.Height);

        private static Rect ToWpf(System.Drawing.Rectangle r)
        {
            // Pixels per device-independent unit of the system DPI: the primary display's width in
            // pixels over its width as WPF reports it.
            double scale = Forms.Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;
            return new Rect(r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale);
        }
    }
}
