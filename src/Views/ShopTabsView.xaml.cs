/*
 * Code-behind for the main shop screen, which logs how long XAML construction takes. On Loaded it
 * links itself to a ShopTabsViewModel, runs the view model's load command and positions the cart
 * animation canvas in the main window. Unloading runs the matching unload command, so each showing
 * of the view pairs a load with an unload. Mouse clicks refocus the shop grid and pass the
 * embedded web view to the view model, and a kiosk background video loops when it ends and hides
 * itself when playback fails.
 */
using solbeto.Helper;
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    public partial class ShopTabsView : UserControl
    {
        public ShopTabsView()
        {
            // Timed around InitializeComponent so slow or failing XAML loading shows up in the log
            // with its duration.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Serilog.Log.Information("ShopTabsView: ctor (XAML init) start");
            try
            {
                InitializeComponent();
                // Hooks the unload handler so the view model's unload command runs each time the
                // view leaves the tree.
                Unloaded += UserControl_Unloaded;
                sw.Stop();
                Serilog.Log.Information("ShopTabsView: ctor (XAML init) finished in {Ms} ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                Serilog.Log.Error(ex, "ShopTabsView: InitializeComponent THREW after {Ms} ms — {Msg}\n{Stack}", sw.ElapsedMilliseconds, ex.Message, ex.StackTrace);
                // Rethrows after logging so the caller still sees the construction failure.
                throw;
            }
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Moves keyboard focus to the grid on any click inside the view.
            ShopGridView.Focus();

            if (this.DataContext is ShopTabsViewModel)
            {
                var dataContext = this.DataContext as ShopTabsViewModel;

                if (dataContext is null)
                    return;

                // Each click clears the staff-profile flag and hands the web view control to the
                // view model again.
                dataContext.isViewStaffProfile = false;
                dataContext._WebviewView = webviewControl;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Serilog.Log.Information("ShopTabsView: UserControl_Loaded fired");
            try
            {
                if (this.DataContext is ShopTabsViewModel)
                {
                    var dataContext = this.DataContext as ShopTabsViewModel;

                    if (dataContext is null)
                        return;

                    dataContext._ShopView = this;
                    // Every opening loads the sale data, as the other screens run their load
                    // commands on Loaded.
                    dataContext.LoadDataCommand.Execute();
                }

                // Runs whether or not the data context is a ShopTabsViewModel, since canvas
                // placement depends only on the display mode.
                UpdateAnimationCartCanvasMargin();
                Serilog.Log.Information("ShopTabsView: UserControl_Loaded handler finished");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ShopTabsView: UserControl_Loaded THREW — {Msg}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Pairs with the LoadDataCommand run on Loaded, and with a data context of another type
        /// nothing runs.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ShopTabsViewModel)?.UnLoadDataCommand.Execute();
        }

        private void KioskBackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                var me = sender as MediaElement;
                if (me != null && me.Source != null)
                {
                    // seek to start and play again (loop)
                    me.Position = TimeSpan.Zero;
                    me.Play();
                }
            }
            catch { }
        }

        private void KioskBackgroundVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                // hide the video when it cannot be played
                var me = sender as MediaElement;
                if (me != null)
                {
                    me.Visibility = Visibility.Hidden;
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds AnimationCartCanvas by name in the main window's visual tree and anchors it there.
        /// In kiosk or portrait mode it sits bottom-centre with a 100 margin below; otherwise it
        /// sits top-right, inset 300 from the top and right. Width and height are 0 so the canvas
        /// acts as an anchor point, and since Canvas does not clip by default its children still
        /// draw around it.
        /// </summary>
        private void UpdateAnimationCartCanvasMargin()
        {
            try
            {
                // Try to find AnimationCartCanvas in the main window
                var mainWindow = System.Windows.Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // Try to find it in MainWindow's visual tree
                    var animationCartCanvas = FindElementByName(mainWindow, "AnimationCartCanvas");
                    if (animationCartCanvas is System.Windows.Controls.Canvas canvas)
                    {
                        if (Utility.Instance.isKioskMode || Utility.Instance.isPortraitDisplay())
                        {
                            canvas.Margin = new System.Windows.Thickness(0, 0, 0, 100);
                            canvas.Width = 0;
                            canvas.Height = 0;
                            canvas.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                            canvas.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        }
                        else
                        {
                            canvas.Margin = new System.Windows.Thickness(0, 300, 300, 0);
                            canvas.Width = 0;
                            canvas.Height = 0;
                            canvas.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                            canvas.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors, canvas might not be ready yet
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that checks the parent itself before its children, so the
        /// first match in tree order wins. It returns null when nothing matches, and any exception
        /// during the walk also yields null.
        /// </summary>
        private System.Windows.FrameworkElement FindElementByName(System.Windows.DependencyObject parent, string name)
        {
            try
            {
                if (parent is System.Windows.FrameworkElement element && element.Name == name)
                    return element;

                int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childCount; i++)
                {
                    var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                    var result = FindElementByName(child, name);
                    if (result != null)
                        return result;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
