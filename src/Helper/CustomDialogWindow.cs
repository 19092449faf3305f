/*
 * Hosts Prism dialogs in a WPF window that places itself next to the main window and manages its
 * own owner. OnSourceInitialized records the screen that shows the application's main window and
 * switches to manual placement. OnContentRendered then uses the rendered size to center the dialog
 * in that screen's working area, so the screen field is the state the two methods share, and it is
 * set before rendering. When shown modally with no owner, the dialog picks the topmost visible
 * window from this assembly as owner and closes itself once that owner starts closing. Customer,
 * restaurant and queue display views are left out of both owner choice and placement.
 */
using Prism.Services.Dialogs;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfScreenHelper;

namespace solbeto.Helper
{
    public class CustomDialogWindow : Window, IDialogWindow
    {
        /// <summary>
        /// Stays null when the content is a display view or the main window is missing, hidden,
        /// unloaded or this dialog itself; OnContentRendered then leaves WPF's own placement in
        /// place.
        /// </summary>
        Screen _mainWindowScreen;

        /// <summary>
        /// Used only by AssignTopmostOwner; the callback returns false to stop enumeration early.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        public IDialogResult Result { get; set; }

        public CustomDialogWindow()
        {

            Icon = new BitmapImage(new Uri("pack://application:,,,/OBLAREX;component/Images/ic_logo.ico"));

        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Returning here leaves _mainWindowScreen null, so display views keep the placement
            // they set themselves.
            if (IsSecondaryDisplayView(Content)) return;
            var owner = Application.Current.MainWindow;
            if (owner == null || owner == this || !owner.IsLoaded || !owner.IsVisible) return;
            // First screen should be the one where the MainWindow is displayed
            _mainWindowScreen = Screen.FromWindow(owner);

            // IMPORTANT : location algorithm is applied in this OnContentRendered method because it use
            // the dialog's height and width so it need to wait the UI rendering end to work correctly.
            WindowStartupLocation = WindowStartupLocation.Manual;

        }

        /// <summary>
        /// Modal entry point used through the interface. The owner is resolved before ShowDialog
        /// because that call blocks until the dialog closes.
        /// </summary>
        bool? IDialogWindow.ShowDialog()
        {
            if (Owner == null && !IsSecondaryDisplayView(Content)) AssignTopmostOwner();
            var owner = Owner;
            // No suitable owner was found, so the dialog is shown unowned and no closing hook is
            // needed.
            if (owner == null) return ShowDialog();
            var staleOwnerCloser = new CancelEventHandler((sender, e) =>
            {
                // e.Cancel set by an earlier handler means the owner is not actually closing, so
                // the dialog stays; a hidden dialog has nothing left to close.
                if (e.Cancel || !IsVisible) return;
                Serilog.Log.Information("[DIALOG-OWNER] owner {Owner} is closing while {Content} is still open => closing it first",
                    owner is CustomDialogWindow ? owner.Content?.GetType().Name : owner.GetType().Name, Content?.GetType().Name);
                Close();
            });
            // Unsubscribed in finally so the owner holds no handler for this dialog once
            // ShowDialog returns, whether it returns normally or by exception.
            owner.Closing += staleOwnerCloser;
            try { return ShowDialog(); }
            finally { owner.Closing -= staleOwnerCloser; }
        }

        /// <summary>
        /// Collects candidate windows by native handle, then walks top-level windows from the top
        /// of the Z-order and takes the first handle found in that map. Any exception is logged and
        /// swallowed, and the dialog is then shown unowned.
        /// </summary>
        private void AssignTopmostOwner()
        {
            try
            {
                var candidates = new Dictionary<IntPtr, Window>();
                foreach (Window w in Application.Current.Windows)
                {
                    if (w == this) continue;
                    if (!w.IsVisible || w.WindowState == WindowState.Minimized) continue;
                    // Only windows whose type is defined in this class's assembly qualify, so
                    // windows typed in other assemblies are never picked as owner.
                    if (w.GetType().Assembly != typeof(CustomDialogWindow).Assembly) continue;
                    if (IsSecondaryDisplayView(w.Content)) continue;
                    var hwnd = new WindowInteropHelper(w).Handle;
                    // A window with no native handle yet cannot appear in EnumWindows, so it is
                    // skipped.
                    if (hwnd != IntPtr.Zero) candidates[hwnd] = w;
                }
                if (candidates.Count == 0) return;
                Window topmost = null;
                // EnumWindows คืน top-level ตาม Z-order แรกสุดเสมอ → หน้าต่างแรกที่ตรงได้รู้ทันที
                EnumWindows((hWnd, lParam) =>
                {
                    Window w;
                    // Returning true moves on to the next window lower in the Z-order.
                    if (!candidates.TryGetValue(hWnd, out w)) return true;
                    topmost = w;
                    return false;
                }, IntPtr.Zero);
                // Null when none of the enumerated handles was a candidate.
                if (topmost == null) return;
                Owner = topmost;
                Serilog.Log.Information("[DIALOG-OWNER] {Content} opened with no active window => owner set to {Owner}",
                    Content?.GetType().Name, topmost is CustomDialogWindow ? topmost.Content?.GetType().Name : topmost.GetType().Name);
            }
            catch (Exception ex)
            {
                // The inner try keeps a failure inside logging from escaping the catch.
                try { Serilog.Log.Warning(ex, "[DIALOG-OWNER] could not assign owner"); } catch { }
            }
        }

        /// <summary>
        /// True for the three display view types; their windows never get an owner assigned, never
        /// serve as an owner and are not repositioned.
        /// </summary>
        static bool IsSecondaryDisplayView(object content)
        {
            return content is CustomerDisplayFullView
                || content is RestaurantDisplayView
                || content is QueueDisplayView;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Null here means OnSourceInitialized skipped setup, so the dialog is not moved.
            if (_mainWindowScreen == null) return;
            // IMPORTANT : Here dialog content has been fully rendered so we can now calculate
            // the the top and left position of the dialog using the dialog's height and width
            // Les coordonnées sont exprimée en Dips donc pas besoin de faire des calculs pour définir le DPI
            var screenSize = _mainWindowScreen.WpfWorkingArea;

            if (WindowState == WindowState.Maximized)
            {
                // Because of a bug in WPF, the ActualHeight and ActualWidth properties are not actually
                // representing the visible ones when the window has its WindowState property set to Maximized.
                // https://stackoverflow.com/questions/5521701/wpf-maximizing-a-window-gets-it-wrong-by-if-the-window-has-been-moved-after-i?answertab=votes#tab-top
                // The trick that works is that to make the WindowState property set to Normal, then calculate the top
                // and left property, and after change the WindowState property back to Maximized so we ensure that it
                // will use the correct screen size
                WindowState = WindowState.Normal;
                // Placing the normal-state window 50 DIPs inside the target working area puts it
                // on that screen, so the following maximize fills that screen rather than another
                // one.
                Left = screenSize.Left + 50;
                Top = screenSize.Top + 50;
                WindowState = WindowState.Maximized;
            }
            else
            {
                // For example, a working area at Left 1920 with Width 1920 and ActualWidth 800
                // gives Left = 1920 + (1920 - 800) / 2 = 2480.
                Left = screenSize.Left + ((screenSize.Width - ActualWidth) / 2);
                Top = screenSize.Top + ((screenSize.Height - ActualHeight) / 2);
            }

            // Runs after positioning so the logged Left and Top are the final values.
            LogMultiMonitorDiagnostic();
        }

        void LogMultiMonitorDiagnostic()
        {
            try
            {
                var screens = Screen.AllScreens.ToArray();
                // With fewer than two screens there is no placement question, so nothing is
                // logged.
                if (screens.Length < 2) return;
                var owner = Application.Current?.MainWindow;
                if (owner == null || owner == this) return;
                var mainScreen = _mainWindowScreen;
                var dialogScreen = Screen.FromWindow(this);
                // Each screen is logged as its index, a star if primary, its device name and its
                // bounds in DIPs.
                var screenMap = string.Join(" | ", screens.Select((s, i) =>
                    $"#{i}{(s.Primary ? "*" : "")}:{s.DeviceName}({s.WpfBounds.Left},{s.WpfBounds.Top} {s.WpfBounds.Width}x{s.WpfBounds.Height})"));
                Serilog.Log.Information("[DIALOG-POS] content={Content} mw=({MwL},{MwT} {MwW}x{MwH}/{MwState})@{MwScreen} dialog=({DL},{DT} {DW}x{DH})@{DScreen} screens=[{Screens}]",
                    Content?.GetType().Name, owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight, owner.WindowState, mainScreen?.DeviceName ?? "null",
                    Left, Top, ActualWidth, ActualHeight, dialogScreen?.DeviceName ?? "null", screenMap);
            }
            catch (Exception ex) { try { Serilog.Log.Warning(ex, "[DIALOG-POS] diag failed"); } catch { } }
        }

        /// <summary>
        /// Makes the window borderless with a transparent background in kiosk mode; false leaves
        /// the current settings untouched. WPF does not allow AllowsTransparency to change after a
        /// window has been shown, so this must run before Show or ShowDialog.
        /// </summary>
        public void ApplyCustomStyle(bool isKiosk)
        {
            if (isKiosk)
            {
                this.AllowsTransparency = true;
                this.Background = Brushes.Transparent;
                this.WindowStyle = WindowStyle.None;
            }
        }

        #region Implement facade methods which are mostly use by the PrismDialogService class

        /// <summary>
        /// The explicit interface members below forward straight to the matching Window members, so
        /// Prism's dialog service drives this class as an ordinary Window.
        /// </summary>
        void IDialogWindow.Close()
        {
            Close();
        }

        Window IDialogWindow.Owner
        {
            get
            {
                return this.Owner;
            }
            set
            {
                this.Owner = value;
            }
        }

        void IDialogWindow.Show()
        {
            this.Show();
        }

        object IDialogWindow.DataContext
        {
            get
            {
                return DataContext;
            }

            set
            {
                DataContext = value;
            }
        }

        event RoutedEventHandler IDialogWindow.Loaded
        {
            add
            {
                Loaded += value;
            }

            remove
            {
                Loaded -= value;
            }
        }

        event EventHandler IDialogWindow.Closed
        {
            add
            {
                this.Closed += value;
            }

            remove
            {
                this.Closed -= value;
            }
        }

        event CancelEventHandler IDialogWindow.Closing
        {
            add
            {
                this.Closing += value;
            }

            remove
            {
                this.Closing -= value;
            }
        }
        Style IDialogWindow.Style
        {
            get
            {
                return this.Style;
            }
            set
            {
                this.Style = value;
            }
        }
        #endregion
    }
}
