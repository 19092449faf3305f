/*
 * Wires the dashboard view to its DashboardViewModel and its host window. Construction times and
 * logs the XAML load; on Loaded the view queues CefSharp initialisation at background priority,
 * subscribes to the host window's move and resize events and asks the view model to load data.
 * Each move or resize checks whether the screen under the window is taller than it is wide and
 * stores the answer on the view model. Unloaded detaches those handlers from the window that was
 * remembered at load time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using solbeto.ViewModels;
using Serilog;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for DashboardView.xaml
    /// </summary>
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Window whose events were subscribed in UserControl_Loaded; it is kept so
        /// UserControl_Unloaded detaches from that same window, even after the control has left its
        /// visual tree.
        /// </summary>
        private Window _hostWindow;

        public DashboardView()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Log.Information("DashboardView: ctor (XAML init) start");
            try
            {
                InitializeComponent();
                sw.Stop();
                Log.Information("DashboardView: ctor (XAML init) finished in {Ms} ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                Log.Error(ex, "DashboardView: InitializeComponent THREW after {Ms} ms — {Msg}", sw.ElapsedMilliseconds, ex.Message);
                // A bare throw rethrows the original exception with its stack trace, after the
                // failure and the elapsed time have been logged.
                throw;
            }
        }
        void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Log.Information("DashboardView: UserControl_Loaded fired");
            // CefSharp pre-init.
            Application.Current.Dispatcher.InvokeAsync(
                App.EnsureCefSharpInitialized,
                DispatcherPriority.Background);

            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Removing before adding keeps a single subscription per event when Loaded fires
                // more than once for the same window.
                window.LocationChanged -= OnWindowMoved;
                window.SizeChanged -= OnWindowMoved;
                window.LocationChanged += OnWindowMoved;
                window.SizeChanged += OnWindowMoved;
                _hostWindow = window;
            }

            if (this.DataContext is DashboardViewModel)
            {
                DashboardViewModel viewModel = this.DataContext as DashboardViewModel;
                if (viewModel == null)
                {
                    return;
                }

                Log.Information("DashboardView: invoking viewModel.OnLoadData()");
                viewModel.OnLoadData();
            }
        }

        private void OnWindowMoved(object sender, EventArgs e)
        {
            var window = sender as Window;
            if (window == null)
            {
                return;
            }

            var screen = WpfScreenHelper.Screen.FromWindow(window);

            // The screen bounds are compared, not the window size: a 1080 x 1920 screen gives
            // isSizeVertical true and a 1920 x 1080 screen gives false; a square screen counts as
            // landscape.
            double actualWidth = screen.Bounds.Width;
            double actualHeight = screen.Bounds.Height;

            bool isSizeVertical = actualHeight > actualWidth;
            if (this.DataContext is DashboardViewModel)
            {
                DashboardViewModel viewModel = this.DataContext as DashboardViewModel;
                if (viewModel == null)
                {
                    return;
                }
                viewModel.isPortrait = isSizeVertical;
            }
        }

        void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.LocationChanged -= OnWindowMoved;
                _hostWindow.SizeChanged -= OnWindowMoved;
                _hostWindow = null;
            }
        }


    }
}
