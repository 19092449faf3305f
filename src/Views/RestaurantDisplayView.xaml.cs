/*
 * Handles the code-behind for a display whose DataContext is expected to be a
 * RestaurantDisplayViewModel. On load it moves its window to the screen named in the view model's
 * settings. The first time the list resizes while the pause-sale list has items, it centres the
 * window held in the window property. Four buttons change cell width and height: a short click
 * runs the matching view model command once, and holding past 500 ms starts a 100 ms repeat that
 * runs it until release or until the pointer leaves. Each button keeps its own pair of timers and
 * a flag that tells the release handler whether the hold has already acted.
 */
namespace solbeto.Views
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using WpfScreenHelper;

    public partial class RestaurantDisplayView : UserControl
    {
        private DispatcherTimer longPressTimer;
        private bool isLongPressTriggered = false;
        /// <summary>
        /// Set once the window has been centred, so later list size changes do not centre it again.
        /// </summary>
        private bool isInitialCenter = false;

        /// <summary>
        /// CenterWindow positions this property rather than Window.GetWindow(this), so centring
        /// does nothing while it is null.
        /// </summary>
        public Window window { set; get; }

        #region DecreaseCellWidthLongPress
        /// <summary>
        /// The press-delay timer is created on each press, and when it fires after 500 ms it marks
        /// the press as long and starts the repeat timer.
        /// </summary>
        private DispatcherTimer decreaseCellWidthLongPressTimer;
        /// <summary>
        /// Runs the decrease-width command every 100 ms for as long as a long press lasts.
        /// </summary>
        private DispatcherTimer decreaseCellWidthContinuousTimer;
        /// <summary>
        /// Read on release: true means the hold has already changed the width, so the release must
        /// not add one more step.
        /// </summary>
        private bool isDecreaseCellWidthLongPressTriggered = false;
        private int decreaseCellWidthStepsRemaining = 0;
        #endregion

        #region IncreaseCellWidthLongPress
        /// <summary>
        /// The increase-width button uses the same trio of delay timer, repeat timer and flag,
        /// driving IncreaseCellWidthCommand.
        /// </summary>
        private DispatcherTimer increaseCellWidthLongPressTimer;
        private DispatcherTimer increaseCellWidthContinuousTimer;
        private bool isIncreaseCellWidthLongPressTriggered = false;
        private int increaseCellWidthStepsRemaining = 0;
        #endregion

        #region DecreaseCellHeightLongPress
        /// <summary>
        /// The decrease-height button uses the same trio, driving DecreaseCellHeightCommand.
        /// </summary>
        private DispatcherTimer decreaseCellHeightLongPressTimer;
        private DispatcherTimer decreaseCellHeightContinuousTimer;
        private bool isDecreaseCellHeightLongPressTriggered = false;
        private int decreaseCellHeightStepsRemaining = 0;
        #endregion

        #region IncreaseCellHeightLongPress
        /// <summary>
        /// The increase-height button uses the same trio, driving IncreaseCellHeightCommand.
        /// </summary>
        private DispatcherTimer increaseCellHeightLongPressTimer;
        private DispatcherTimer increaseCellHeightContinuousTimer;
        private bool isIncreaseCellHeightLongPressTriggered = false;
        private int increaseCellHeightStepsRemaining = 0;
        #endregion

        #region Contrustor
        public RestaurantDisplayView()
        {
            InitializeComponent();
            // The text after '#' is a font family name looked up in the font files packed under
            // Fonts in the OBLAREX assembly, so the setting must hold a family name rather than a
            // file name.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
        #endregion

        /// <summary>
        /// Unlike the queue display, there is no fallback screen here: if the saved name matches no
        /// attached screen, the window stays where it is.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ViewModels.RestaurantDisplayViewModel)
            {
                var vm = this.DataContext as ViewModels.RestaurantDisplayViewModel;
                if (vm == null) return;

                var settings = vm.SolveNorettings;
                var screenName = settings.RestaurantDisplayScreenName;

                var screen = Screen.AllScreens.Where(s => s.DeviceName.Equals(screenName)).FirstOrDefault();
                if (screen != null)
                {
                    // The window is found from the sender, which is this control, and not from the
                    // window property that CenterWindow uses.
                    var windowWpfWindow = Window.GetWindow((UserControl)sender);
                    WindowHelper.SetWindowPosition(windowWpfWindow, (int)screen.Bounds.X, (int)screen.Bounds.Y, (int)screen.Bounds.Width, (int)screen.Bounds.Height);
                }
            }
        }

        /// <summary>
        /// Centres the window within the working area of the screen it currently sits on. For
        /// example, a working area 1920 wide starting at 0, with a window 1200 wide, gives Left = 0
        /// + (1920 - 1200) / 2 = 360.
        /// </summary>
        private void CenterWindow()
        {
            if (window != null)
            {
                // Forces a layout pass so that ActualWidth and ActualHeight match the current
                // content before they are read.
                window.UpdateLayout();
                var screen = Screen.FromWindow(window);

                if (screen != null)
                {
                    var screenWidth = screen.WpfWorkingArea.Width;
                    var screenHeight = screen.WpfWorkingArea.Height;

                    // ActualWidth is 0 before the first layout pass, and in that case the
                    // requested Width is used instead.
                    var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                    var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

                    window.Left = screen.WpfWorkingArea.Left + (screenWidth - width) / 2;
                    window.Top = screen.WpfWorkingArea.Top + (screenHeight - height) / 2;
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.DataContext is ViewModels.RestaurantDisplayViewModel)
            {
                var vm = this.DataContext as ViewModels.RestaurantDisplayViewModel;

                return;
            }
        }

        /// <summary>
        /// Marking the event handled stops WPF from moving the whole window when a touch pan runs
        /// past the end of the scroll range.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Centring waits until a size change happens while the list already has items, and
        /// isInitialCenter makes it happen only once.
        /// </summary>
        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.DataContext is ViewModels.RestaurantDisplayViewModel)
            {
                var vm = this.DataContext as ViewModels.RestaurantDisplayViewModel;
                if (vm == null) return;

                if (!isInitialCenter && vm.PauseSaleListCollectionView != null && vm.PauseSaleListCollectionView.Count > 0)
                {
                    isInitialCenter = true;
                    CenterWindow();
                }
            }
        }

        #region Cell Width / Height Long Press Handlers
        /// <summary>
        /// Uses the tunnelling Preview event, so it runs before the button handles the press
        /// itself. Each press clears the flag and builds a fresh 500 ms delay timer.
        /// </summary>
        private void DecreaseCellWidthButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDecreaseCellWidthLongPressTriggered = false;
            decreaseCellWidthLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            decreaseCellWidthLongPressTimer.Tick += (s, args) =>
            {
                // Stopping the timer first makes the delay fire once per press, after which the
                // repeat timer takes over.
                decreaseCellWidthLongPressTimer.Stop();
                isDecreaseCellWidthLongPressTriggered = true;
                StartContinuousDecreaseCellWidth();
            };
            decreaseCellWidthLongPressTimer.Start();
        }

        /// <summary>
        /// Both timers stop before the flag is read. A release before 500 ms leaves the flag false
        /// and runs the command once, while a release after a hold adds no extra step.
        /// </summary>
        private void DecreaseCellWidthButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            decreaseCellWidthLongPressTimer?.Stop();
            decreaseCellWidthContinuousTimer?.Stop();

            if (!isDecreaseCellWidthLongPressTriggered)
            {
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.DecreaseCellWidthCommand.Execute();
                }
            }
        }

        /// <summary>
        /// Moving the pointer off the button stops both timers without running the command, so
        /// dragging away ends a hold.
        /// </summary>
        private void DecreaseCellWidthButton_MouseLeave(object sender, MouseEventArgs e)
        {
            decreaseCellWidthLongPressTimer?.Stop();
            decreaseCellWidthContinuousTimer?.Stop();
        }

        /// <summary>
        /// The first repeat runs 100 ms after the hold is recognised, so holding for 1 s gives
        /// about (1000 - 500) / 100 = 5 steps.
        /// </summary>
        private void StartContinuousDecreaseCellWidth()
        {
            decreaseCellWidthContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            decreaseCellWidthContinuousTimer.Tick += (s, args) =>
            {
                // The DataContext is read on every tick, so each step goes to whichever view model
                // is current at that moment.
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.DecreaseCellWidthCommand.Execute();
                }
            };
            decreaseCellWidthContinuousTimer.Start();
        }

        /// <summary>
        /// Uses the same press-and-hold scheme as decreasing width: a fresh 500 ms delay timer and
        /// a cleared flag for each press.
        /// </summary>
        private void IncreaseCellWidthButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isIncreaseCellWidthLongPressTriggered = false;
            increaseCellWidthLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            increaseCellWidthLongPressTimer.Tick += (s, args) =>
            {
                // The delay fires once, then hands over to the 100 ms repeat of
                // IncreaseCellWidthCommand.
                increaseCellWidthLongPressTimer.Stop();
                isIncreaseCellWidthLongPressTriggered = true;
                StartContinuousIncreaseCellWidth();
            };
            increaseCellWidthLongPressTimer.Start();
        }

        /// <summary>
        /// A short click runs IncreaseCellWidthCommand once on release, while a release after a
        /// hold only stops the timers.
        /// </summary>
        private void IncreaseCellWidthButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            increaseCellWidthLongPressTimer?.Stop();
            increaseCellWidthContinuousTimer?.Stop();

            if (!isIncreaseCellWidthLongPressTriggered)
            {
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.IncreaseCellWidthCommand.Execute();
                }
            }
        }

        /// <summary>
        /// Leaving the button ends the hold with no extra step.
        /// </summary>
        private void IncreaseCellWidthButton_MouseLeave(object sender, MouseEventArgs e)
        {
            increaseCellWidthLongPressTimer?.Stop();
            increaseCellWidthContinuousTimer?.Stop();
        }

        /// <summary>
        /// The repeat starts 100 ms after the hold is recognised and runs until release or until
        /// the pointer leaves.
        /// </summary>
        private void StartContinuousIncreaseCellWidth()
        {
            increaseCellWidthContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            increaseCellWidthContinuousTimer.Tick += (s, args) =>
            {
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.IncreaseCellWidthCommand.Execute();
                }
            };
            increaseCellWidthContinuousTimer.Start();
        }

        /// <summary>
        /// Uses the same press-and-hold scheme for decreasing the cell height.
        /// </summary>
        private void DecreaseCellHeightButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDecreaseCellHeightLongPressTriggered = false;
            decreaseCellHeightLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            decreaseCellHeightLongPressTimer.Tick += (s, args) =>
            {
                // After 500 ms the press counts as long, and the repeat timer takes over.
                decreaseCellHeightLongPressTimer.Stop();
                isDecreaseCellHeightLongPressTriggered = true;
                StartContinuousDecreaseCellHeight();
            };
            decreaseCellHeightLongPressTimer.Start();
        }

        /// <summary>
        /// A release before 500 ms runs DecreaseCellHeightCommand once, while a release after a
        /// hold only stops the timers.
        /// </summary>
        private void DecreaseCellHeightButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            decreaseCellHeightLongPressTimer?.Stop();
            decreaseCellHeightContinuousTimer?.Stop();

            if (!isDecreaseCellHeightLongPressTriggered)
            {
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.DecreaseCellHeightCommand.Execute();
                }
            }
        }

        /// <summary>
        /// Leaving the button stops both timers and runs no command.
        /// </summary>
        private void DecreaseCellHeightButton_MouseLeave(object sender, MouseEventArgs e)
        {
            decreaseCellHeightLongPressTimer?.Stop();
            decreaseCellHeightContinuousTimer?.Stop();
        }

        /// <summary>
        /// Runs DecreaseCellHeightCommand every 100 ms until release or until the pointer leaves.
        /// </summary>
        private void StartContinuousDecreaseCellHeight()
        {
            decreaseCellHeightContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            decreaseCellHeightContinuousTimer.Tick += (s, args) =>
            {
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.DecreaseCellHeightCommand.Execute();
                }
            };
            decreaseCellHeightContinuousTimer.Start();
        }

        /// <summary>
        /// Uses the same press-and-hold scheme for increasing the cell height.
        /// </summary>
        private void IncreaseCellHeightButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isIncreaseCellHeightLongPressTriggered = false;
            increaseCellHeightLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            increaseCellHeightLongPressTimer.Tick += (s, args) =>
            {
                // After 500 ms the press counts as long, and the repeat timer takes over.
                increaseCellHeightLongPressTimer.Stop();
                isIncreaseCellHeightLongPressTriggered = true;
                StartContinuousIncreaseCellHeight();
            };
            increaseCellHeightLongPressTimer.Start();
        }

        /// <summary>
        /// A release before 500 ms runs IncreaseCellHeightCommand once, while a release after a
        /// hold only stops the timers.
        /// </summary>
        private void IncreaseCellHeightButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            increaseCellHeightLongPressTimer?.Stop();
            increaseCellHeightContinuousTimer?.Stop();

            if (!isIncreaseCellHeightLongPressTriggered)
            {
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.IncreaseCellHeightCommand.Execute();
                }
            }
        }

        /// <summary>
        /// Leaving the button stops both timers and runs no command.
        /// </summary>
        private void IncreaseCellHeightButton_MouseLeave(object sender, MouseEventArgs e)
        {
            increaseCellHeightLongPressTimer?.Stop();
            increaseCellHeightContinuousTimer?.Stop();
        }

        /// <summary>
        /// Runs IncreaseCellHeightCommand every 100 ms, so a 2 s hold gives about (2000 - 500) /
        /// 100 = 15 steps.
        /// </summary>
        private void StartContinuousIncreaseCellHeight()
        {
            increaseCellHeightContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            increaseCellHeightContinuousTimer.Tick += (s, args) =>
            {
                if (this.DataContext is ViewModels.RestaurantDisplayViewModel vm)
                {
                    vm.IncreaseCellHeightCommand.Execute();
                }
            };
            increaseCellHeightContinuousTimer.Start();
        }
        #endregion
    }
}
