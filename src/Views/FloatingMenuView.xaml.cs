/*
 * Code-behind for the floating kiosk menu, which hides a debug gate behind rapid taps. Both the
 * debug button and the version hint feed one tap counter. Seven taps within seven seconds of the
 * first tap open the hidden menu, and a number beside the version text counts down the taps still
 * needed. Two DispatcherTimers share this state: one ends the counting window, and the other hides
 * the countdown a second after the last tap. Every menu action forwards to the view model and then
 * hides the hidden menu.
 */
using solbeto.Helper;
using solbeto.Services;
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for FloatingMenuView.xaml
    /// </summary>
    public partial class FloatingMenuView : UserControl
    {
        /// <summary>
        /// Number of taps counted in the current window; 0 means no window is open.
        /// </summary>
        int activedCount = 0;
        /// <summary>
        /// One-shot timer started on the first tap; if it fires before the target is reached, the
        /// count resets to zero.
        /// </summary>
        DispatcherTimer debugClickTimer;
        /// <summary>
        /// Restarted on every tap, so the countdown hides one second after the most recent tap.
        /// </summary>
        DispatcherTimer countdownDisplayTimer;

        // Configuration for debug toggle
        private const int DebugClickTarget = 7;
        private const int DebugClickTimeoutSeconds = 7;

        public FloatingMenuView()
        {
            InitializeComponent();

            // Initialize timers
            debugClickTimer = new DispatcherTimer();
            debugClickTimer.Interval = TimeSpan.FromSeconds(DebugClickTimeoutSeconds);
            debugClickTimer.Tick += DebugClickTimer_Tick;

            countdownDisplayTimer = new DispatcherTimer();
            countdownDisplayTimer.Interval = TimeSpan.FromSeconds(1); // Show for 1 second after each click
            countdownDisplayTimer.Tick += CountdownDisplayTimer_Tick;

            // Stopping both timers on unload keeps them from firing after the view leaves the
            // tree.
            this.Unloaded += FloatingMenuView_Unloaded;
        }

        private void FloatingMenuView_Unloaded(object sender, RoutedEventArgs e)
        {
            debugClickTimer.Stop();
            countdownDisplayTimer.Stop();
        }

        private void Button_DebugClick(object sender, RoutedEventArgs e)
        {
            // Simple debug button click - just toggle debug mode
            ProcessDebugTap();
        }

        private void VersionHint_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ProcessDebugTap();
        }

        /// <summary>
        /// Common logic for debug toggle via rapid clicks
        /// </summary>
        private void ProcessDebugTap()
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                // When already in debug mode, each tap opens the hidden menu directly and no
                // counting takes place.
                if (Utility.Instance.isDebuggingKioskMode == true)
                {
                    // If already in debug mode, show hidden menu right away
                    vm.showHiddenMenu(true);
                }
                else
                {
                    // Normal debug toggle via rapid clicking
                    if (activedCount == 0)
                    {
                        // Stop and then Start restarts the seven-second window from this first
                        // tap.
                        debugClickTimer.Stop();
                        debugClickTimer.Start();
                    }

                    activedCount++;

                    // Display countdown number near Version text
                    int clicksRemaining = DebugClickTarget - activedCount;
                    CountdownText.Text = clicksRemaining.ToString();
                    CountdownText.Visibility = Visibility.Visible;

                    // Reset display timer
                    countdownDisplayTimer.Stop();
                    countdownDisplayTimer.Start();

                    // On the seventh tap everything resets and the hidden menu opens, so the next
                    // tap starts a new count.
                    if (activedCount >= DebugClickTarget)
                    {
                        debugClickTimer.Stop();
                        countdownDisplayTimer.Stop();
                        activedCount = 0;
                        CountdownText.Visibility = Visibility.Collapsed;
                        vm.showHiddenMenu(true);
                    }
                }
            }
        }

        private void DebugClickTimer_Tick(object sender, System.EventArgs e)
        {
            // Stopping here makes the timer fire only once per window.
            debugClickTimer.Stop();
            activedCount = 0;
            CountdownText.Visibility = Visibility.Collapsed;
        }

        private void CountdownDisplayTimer_Tick(object sender, System.EventArgs e)
        {
            countdownDisplayTimer.Stop();
            CountdownText.Visibility = Visibility.Collapsed;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            // The handler does anything only in kiosk mode and when the DataContext is a
            // FloatingMenuViewModel.
            if (Helper.Utility.Instance.isKioskMode)
            {
                var vm = this.DataContext as FloatingMenuViewModel;
                if (vm is not null)
                {
                    // At opacity 0 the button is invisible but WPF still delivers its clicks, so
                    // it keeps working as a hidden tap target.
                    DebugButton.Opacity = Helper.Utility.Instance.isDebuggingKioskMode ? 1 : 0;

                    // Each showing starts a fresh count and refreshes the version hint, and hiding
                    // the menu cancels any count in progress.
                    if ((bool)e.NewValue)
                    {
                        // Reset clicks when menu becomes visible
                        activedCount = 0;
                        debugClickTimer.Stop();
                        countdownDisplayTimer.Stop();
                        CountdownText.Visibility = Visibility.Collapsed;

                        // Update version text and show hint
                        VersionHintText.Text = "v" + Helper.Utility.Instance.Version;
                        VersionHintContainer.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Reset timers when menu becomes hidden
                        debugClickTimer.Stop();
                        countdownDisplayTimer.Stop();
                        CountdownText.Visibility = Visibility.Collapsed;
                        VersionHintContainer.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Each action handler below calls one view model action and then closes the hidden menu.
        /// </summary>
        private void ButtonClicked_Reload(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnReloadKiosk();

                vm.showHiddenMenu(false);
            }
        }

        private void ButtonClicked_OpenShop(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnOpenShop();

                vm.showHiddenMenu(false);
            }
        }

        private void ButtonClicked_Exit(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnExitKiosk();

                vm.showHiddenMenu(false);
            }
        }

        private void ButtonClicked_OpenTransactionHistory(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnShowTransaction();

                vm.showHiddenMenu(false);
            }
        }

        private void GoHome_ButtonClicked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnGotoKioskHome();

                vm.showHiddenMenu(false);
            }
        }

        private void KioskSetting_ButtonClicked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnKioskSetting();

                vm.showHiddenMenu(false);
            }
        }

        private void ShopSetting_ButtonClicked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnShopSetting();

                vm.showHiddenMenu(false);
            }
        }

        private void TempPauseSaleSetting_ButtonClicked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnTempPauseSaleSetting();

                vm.showHiddenMenu(false);
            }
        }

        private void BannerSetting_ButtonClicked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnBannerSetting();

                vm.showHiddenMenu(false);
            }
        }

        private void PLUPad_ButtonClicked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                vm.OnOpenPLUPad();

                vm.showHiddenMenu(false);
            }
        }

        private void Help_ButtonClicked(object sender, RoutedEventArgs e)
        {
            // open HELP page
            var vm = this.DataContext as FloatingMenuViewModel;
            if (vm is not null)
            {
                // Help first runs the same exit action as the Exit button.
                vm.OnExitKiosk();

                vm.showHiddenMenu(false);
            }
            // The help page opens even when no view model is attached.
            Utility.OpenUrl("https://www.youtube.com/watch?v=dGTVbg9RcC0&list=PLLY3S2Fbhi2CstgMiR7vOwfzmZTMCxpEb");
        }
    }
}
