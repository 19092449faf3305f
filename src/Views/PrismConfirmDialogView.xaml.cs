/*
 * Code-behind for a confirm dialog that adds keyboard, right-click and timed dismissal to
 * PrismConfirmDialogViewModel. On load it hooks preview input events on the host window. Outside
 * kiosk mode it also starts a one-second timer that counts down from 300 into the view model's
 * CountdownText. Escape, a right click or the countdown reaching zero run NoCommand, and the Y key
 * runs YesCommand, each only when that command can execute. Unload detaches the window handlers
 * and tears down the timer that load created.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Properties;
using solbeto.ViewModels;

namespace solbeto.Views
{
    public partial class PrismConfirmDialogView : UserControl
    {
        /// <summary>
        /// Countdown length in seconds, which is five minutes at one tick per second.
        /// </summary>
        private const int AutoDismissSeconds = 300;

        /// <summary>
        /// Window whose preview events are hooked, kept so that OnUnloaded can unhook the same
        /// instance.
        /// </summary>
        private Window _hostWindow;
        private DispatcherTimer _autoDismissTimer;
        /// <summary>
        /// Seconds left before auto-dismiss, decremented once per tick.
        /// </summary>
        private int _remainingSeconds;

        public PrismConfirmDialogView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Settings.Default.FontFamily}");
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow != null)
            {
                // Preview events on the window fire before the focused control sees the key or
                // click, so the dialog shortcuts work wherever focus sits.
                _hostWindow.PreviewKeyDown += OnHostWindowPreviewKeyDown;
                _hostWindow.PreviewMouseRightButtonDown += OnHostWindowPreviewMouseRightButtonDown;
            }

            // Disable 5-minute auto-close in kiosk mode so the confirm dialog (e.g. CashMoneyIn)
            // stays visible until the user explicitly confirms or cancels.
            if (!Utility.Instance.isKioskMode)
            {
                _remainingSeconds = AutoDismissSeconds;
                // Shows the full count at once instead of waiting for the first tick.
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
        }

        private void OnAutoDismissTick(object sender, EventArgs e)
        {
            // The count drops before it is displayed, so ticks show 299 down to 1; on tick 300 the
            // value reaches 0, the text is cleared and the dialog answers No.
            _remainingSeconds--;
            UpdateCountdownText();

            if (_remainingSeconds > 0)
            {
                return;
            }

            if (_autoDismissTimer != null)
            {
                // Stopping here means NoCommand is attempted only once; the timer object itself is
                // released in OnUnloaded.
                _autoDismissTimer.Stop();
            }

            var viewModel = DataContext as PrismConfirmDialogViewModel;
            if (viewModel != null && viewModel.NoCommand.CanExecute())
            {
                viewModel.NoCommand.Execute();
            }
        }

        private void UpdateCountdownText()
        {
            var viewModel = DataContext as PrismConfirmDialogViewModel;
            if (viewModel != null)
            {
                // A zero count clears the text, so the countdown line is empty once dismissal
                // starts.
                viewModel.CountdownText = _remainingSeconds > 0
                    ? string.Format("AutoClosingInSeconds".Translate(), _remainingSeconds)
                    : null;
            }
        }

        private void OnHostWindowPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as PrismConfirmDialogViewModel;
            if (viewModel != null && viewModel.NoCommand.CanExecute())
            {
                viewModel.NoCommand.Execute();
                e.Handled = true;
            }
        }

        private void OnHostWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as PrismConfirmDialogViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Handled is set only when a command actually ran, so input the dialog cannot act on
            // still reaches its controls.
            if (e.Key == Key.Escape)
            {
                if (viewModel.NoCommand.CanExecute())
                {
                    viewModel.NoCommand.Execute();
                    e.Handled = true;
                }
                return;
            }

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
