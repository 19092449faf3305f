/*
 * Code-behind for a full-screen confirm dialog bound to PrismConfirmFullScreenDialogViewModel. On
 * load it hooks preview key and right-click events on the host window. Outside kiosk mode it
 * counts down 300 seconds into CountdownText and then runs NoCommand. Holding the header with
 * mouse or touch for 700 ms flips IsActionButtonsVisible, and releasing earlier cancels the flip.
 * Unload unhooks the window, disposes the countdown timer and stops any pending long press.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.ViewModels;

namespace solbeto.Views
{
    public partial class PrismConfirmFullScreenDialogView : UserControl
    {
        private const int AutoDismissSeconds = 300;
        /// <summary>
        /// How long the header must be held, in milliseconds, before the buttons toggle.
        /// </summary>
        private const int LongPressMilliseconds = 700;

        private Window _hostWindow;
        private DispatcherTimer _autoDismissTimer;
        private int _remainingSeconds;
        /// <summary>
        /// Non-null only while a press on the header is pending.
        /// </summary>
        private DispatcherTimer _longPressTimer;

        public PrismConfirmFullScreenDialogView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Properties.Settings.Default.FontFamily}");
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow != null)
            {
                // Preview events on the window run before focused controls handle the input, so
                // the shortcuts work regardless of focus.
                _hostWindow.PreviewKeyDown += OnHostWindowPreviewKeyDown;
                _hostWindow.PreviewMouseRightButtonDown += OnHostWindowPreviewMouseRightButtonDown;
            }

            // Disable 5-minute auto-close in kiosk mode so the confirm dialog (e.g. CashMoneyIn)
            // stays visible until the user explicitly confirms or cancels.
            if (!Utility.Instance.isKioskMode)
            {
                // Starts at 300 and shows that value at once, before the first one-second tick.
                _remainingSeconds = AutoDismissSeconds;
                UpdateCountdownText();

                _autoDismissTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _autoDismissTimer.Tick += OnAutoDismissTick;
                _autoDismissTimer.Start();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= OnHostWindowPreviewKeyDown;
                _hostWindow.PreviewMouseRightButtonDown -= OnHostWindowPreviewMouseRightButtonDown;
                _hostWindow = null;
            }

            if (!Utility.Instance.isKioskMode && _autoDismissTimer != null)
            {
                _autoDismissTimer.Stop();
                _autoDismissTimer.Tick -= OnAutoDismissTick;
                _autoDismissTimer = null;
            }

            // A press still held when the view unloads must not fire a toggle afterwards.
            StopLongPressTimer();
        }

        /// <summary>Long-press on the header text toggles the YES/NO action buttons.</summary>
        private void HeaderTextBlock_LongPressStart(object sender, MouseButtonEventArgs e)
        {
            StartLongPressTimer();
        }

        private void HeaderTextBlock_LongPressCancel(object sender, MouseEventArgs e)
        {
            // Stops a pending long press, so a press that ends before 700 ms toggles nothing.
            StopLongPressTimer();
        }

        private void HeaderTextBlock_TouchLongPressStart(object sender, TouchEventArgs e)
        {
            StartLongPressTimer();
        }

        private void HeaderTextBlock_TouchLongPressCancel(object sender, TouchEventArgs e)
        {
            StopLongPressTimer();
        }

        private void StartLongPressTimer()
        {
            // Any earlier timer is cleared first so repeated presses never leave two timers
            // running; each press restarts the full 700 ms.
            StopLongPressTimer();
            _longPressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LongPressMilliseconds) };
            _longPressTimer.Tick += OnLongPressTick;
            _longPressTimer.Start();
        }

        private void StopLongPressTimer()
        {
            if (_longPressTimer != null)
            {
                _longPressTimer.Stop();
                _longPressTimer.Tick -= OnLongPressTick;
                _longPressTimer = null;
            }
        }

        private void OnLongPressTick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes the timer one-shot, so one long press toggles once
            // even if the finger stays down.
            StopLongPressTimer();
            var viewModel = DataContext as PrismConfirmFullScreenDialogViewModel;
            if (viewModel != null)
            {
                // The value is toggled rather than set, so a second long press hides the buttons
                // that the first one showed.
                viewModel.IsActionButtonsVisible = !viewModel.IsActionButtonsVisible;
            }
        }

        private void OnAutoDismissTick(object sender, EventArgs e)
        {
            // Tick 1 shows 299; tick 300 brings the count to 0, clears the text, stops the timer
            // and answers No if NoCommand can execute.
            _remainingSeconds--;
            UpdateCountdownText();

            if (_remainingSeconds > 0)
            {
                return;
            }

            if (_autoDismissTimer != null)
            {
                _autoDismissTimer.Stop();
            }

            var viewModel = DataContext as PrismConfirmFullScreenDialogViewModel;
            if (viewModel != null && viewModel.NoCommand.CanExecute())
            {
                viewModel.NoCommand.Execute();
            }
        }

        private void UpdateCountdownText()
        {
            var viewModel = DataContext as PrismConfirmFullScreenDialogViewModel;
            if (viewModel != null)
            {
                viewModel.CountdownText = _remainingSeconds > 0
                    ? string.Format("AutoClosingInSeconds".Translate(), _remainingSeconds)
                    : null;
            }
        }

        private void OnHostWindowPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ignore pen/stylus-promoted mouse events (e.g. stylus barrel button click) -
            // treat them as left-click / finger touches so the dialog stays open.
            if (e.StylusDevice != null)
            {
                return;
            }

            var viewModel = DataContext as PrismConfirmFullScreenDialogViewModel;
            if (viewModel != null && viewModel.NoCommand.CanExecute())
            {
                // Handled is set only when NoCommand ran, so a right click the dialog cannot act
                // on reaches its controls.
                viewModel.NoCommand.Execute();
                e.Handled = true;
            }
        }

        private void OnHostWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as PrismConfirmFullScreenDialogViewModel;
            if (viewModel == null)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                if (viewModel.NoCommand.CanExecute())
                {
                    viewModel.NoCommand.Execute();
                    e.Handled = true;
                }
                return;
            }

            // Y confirms from the keyboard, and any other key passes through untouched.
            if (e.Key == Key.Y)
            {
                if (viewModel.YesCommand.CanExecute())
                {
                    viewModel.YesCommand.Execute();
                    e.Handled = true;
                }
            }
        }
    }
}
