/*
 * Code-behind for the lock screen. It turns key presses into passcode input on
 * LockScreenViewModel, submits a six-character server passcode automatically and records which
 * staff text box was last clicked. It also cancels window closing while the view model's
 * canCloseDialog is false. When the ExtraSettings auto-dim flag is on at load, a DispatcherTimer
 * shows DimOverlay after 10 seconds with no mouse, key, touch or stylus input; any such input
 * hides the overlay and restarts the count. Unloaded stops the timer and removes the idle handlers
 * added in OnLoaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using solbeto.Helper;
using solbeto.Model;
using solbeto.ViewModels;

namespace solbeto.Views
{
    public partial class LockScreenView : UserControl
    {
        // Fixed threshold — no dependency on auto-lock timeout.
        private static readonly TimeSpan AutoDimIdleThreshold = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Created only in OnLoaded when auto-dim is enabled and set back to null on unload; null
        /// means auto-dim is off, and both ResetAutoDimIdle and the unload handler check for it.
        /// </summary>
        private DispatcherTimer _autoDimTimer;

        public LockScreenView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
            // Subscribed in the constructor, so the teardown runs on every unload of this
            // instance; a later Loaded creates a new timer through OnLoaded.
            this.Unloaded += LockScreenView_Unloaded;
        }

        private void ResetAutoDimIdle()
        {
            if (DimOverlay != null && DimOverlay.Visibility == Visibility.Visible)
            {
                DimOverlay.Visibility = Visibility.Collapsed;
            }

            if (_autoDimTimer != null)
            {
                // Stop followed by Start restarts the interval from now, so the overlay appears 10
                // seconds after the latest interaction, not after the first one.
                _autoDimTimer.Stop();
                _autoDimTimer.Start();
            }
        }

        private void OnAutoDimTimerTick(object sender, EventArgs e)
        {
            // Stopping the timer makes the dim happen once: the overlay stays visible until the
            // next interaction restarts the timer.
            _autoDimTimer.Stop();
            if (DimOverlay != null)
            {
                DimOverlay.Visibility = Visibility.Visible;
            }
        }

        private void OnUserInteraction(object sender, EventArgs e)
        {
            ResetAutoDimIdle();
        }

        private void LockScreenView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_autoDimTimer != null)
            {
                _autoDimTimer.Stop();
                _autoDimTimer.Tick -= OnAutoDimTimerTick;
                _autoDimTimer = null;
            }

            this.PreviewMouseDown -= OnUserInteraction;
            this.PreviewKeyDown -= OnUserInteraction;
            this.PreviewTouchDown -= OnUserInteraction;
            this.PreviewStylusDown -= OnUserInteraction;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(DataContext is LockScreenViewModel))
            {
                return;
            }

            var viewModel = DataContext as LockScreenViewModel;

            if (viewModel == null)
            {
                return;
            }

            // Backspace and Delete both remove a passcode character and skip the character mapping
            // below.
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                viewModel.OnDeleteKeyPassCode();
                return;
            }

            // KeyToChar maps the key to a character. Only the digits '0' to '9' are forwarded as
            // passcode input, Enter is sent as the command parameter "Enter", and every other key
            // is ignored here.
            char keyChar = KeyboardHelper.KeyToChar(e.Key);

            switch (keyChar)
            {
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    viewModel.ClickPassCodeCommand.Execute(KeyboardHelper.KeyToChar(e.Key).ToString());
                    break;
                default:
                    if (e.Key == Key.Enter)
                    {
                        viewModel.ClickPassCodeCommand.Execute("Enter");
                    }
                    break;
            }
        }
        void TextBox_GotBackSpacePressed(object sender, KeyEventArgs e)
        {
            if (this.DataContext is LockScreenViewModel)
            {
                var viewModel = this.DataContext as LockScreenViewModel;
                if (viewModel == null)
                {
                    return;
                }

                // Acts only while the server passcode box is in use and only on a key press; Back
                // and Delete remove a character, and the check below handles Return.
                if (viewModel.isServerPasscode == true && e.IsDown == true)
                {
                    if (e.Key == System.Windows.Input.Key.Delete
                        || e.Key == System.Windows.Input.Key.Back)
                    {
                        viewModel.OnDeleteKeyPassCode();
                    }
                }

                // While the server passcode is being entered, Enter submits it.
                if (viewModel.isServerPasscode == true && e.IsDown == true
                    && e.Key == System.Windows.Input.Key.Return)
                {
                    viewModel.OnSubmitServerPassCode();
                }
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Focus();
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.Closing += LockScreenView_Closing;
            }

            if(this.DataContext is LockScreenViewModel)
            {
                var viewModel = this.DataContext as LockScreenViewModel;
                if (viewModel == null)
                {
                    return;
                }

                if (viewModel.isServerPasscode == true)
                {
                    // Clears any server passcode left in the box, so OnPasswordChanged counts from
                    // an empty password.
                    StaffServerPinTextBox.Password = "";
                    
                }
            }

            // Auto-lock dim: event-driven idle reset with its own fixed threshold.
            // Only runs when ExtraSettings.isEnableAutoDimLockScreen = true.
            var settings = solbeto.Helper.Utility.Instance.SolveNorettings;
            // The setting is read once per load, so changing the flag later has no effect on the
            // timer until the view loads again.
            if (settings != null && settings.ExtraSettingsObj != null && settings.ExtraSettingsObj.isEnableAutoDimLockScreen)
            {
                _autoDimTimer = new DispatcherTimer
                {
                    Interval = AutoDimIdleThreshold
                };
                _autoDimTimer.Tick += OnAutoDimTimerTick;

                // Preview events tunnel down from the root, so input anywhere inside this view
                // resets the idle count before child controls handle it.
                this.PreviewMouseDown += OnUserInteraction;
                this.PreviewKeyDown += OnUserInteraction;
                this.PreviewTouchDown += OnUserInteraction;
                this.PreviewStylusDown += OnUserInteraction;

                _autoDimTimer.Start();
            }
        }

        private void LockScreenView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.DataContext is LockScreenViewModel)
            {
                var viewModel = this.DataContext as LockScreenViewModel;
                if (viewModel == null)
                {
                    return;
                }

                // Setting Cancel keeps the host window open; when the data context is not a
                // LockScreenViewModel, closing goes ahead.
                if (viewModel.canCloseDialog == false)
                {
                    e.Cancel = true;
                }
            }
        }


        void StaffCode_TextBox_GotFocus(object sender, MouseButtonEventArgs e)
        {
            // Marking the mouse event handled stops it from reaching later handlers on the route.
            e.Handled = true;
            if (this.DataContext is LockScreenViewModel)
            {
                var viewModel = this.DataContext as LockScreenViewModel;
                if (viewModel == null)
                {
                    return;
                }

                // The two focus flags are kept mutually exclusive: clicking one box sets its flag
                // and clears the other, and Background_GotFocus clears both.
                viewModel.isStaffPinTextBoxFocused = false;
                viewModel.isStaffCodeTextBoxFocused = true;
            }
        }
        void StaffPin_TextBox_GotFocus(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (this.DataContext is LockScreenViewModel)
            {
                var viewModel = this.DataContext as LockScreenViewModel;
                if (viewModel == null)
                {
                    return;
                }

                viewModel.isStaffPinTextBoxFocused = true;
                viewModel.isStaffCodeTextBoxFocused = false;
            }

        }
        void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is LockScreenViewModel)
            {
                var viewModel = this.DataContext as LockScreenViewModel;
                if (viewModel == null)
                {
                    return;
                }

                if (viewModel.isServerPasscode == true)
                {
                    // Submits only when the length is exactly 6: typing the sixth character
                    // triggers a submit once, while a seventh character gives a length of 7 and
                    // does not.
                    if(StaffServerPinTextBox.Password.Length == 6)
                    {
                        viewModel.OnSubmitServerPassCode();
                    }
                }
            }
        }
        void Background_GotFocus(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is LockScreenViewModel)
            {
                var viewModel = this.DataContext as LockScreenViewModel;
                if (viewModel == null)
                {
                    return;
                }

                viewModel.isStaffPinTextBoxFocused = false;
                viewModel.isStaffCodeTextBoxFocused = false;
            }

        }
    }
}
