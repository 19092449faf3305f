/*
 * Header bar code-behind for the shop view, bound to a ShopTabsViewModel. It hands its four popups
 * to the view model when loaded, reopens a popup for each header button click and opens the
 * webview actions popup box. Holding the refresh button for three seconds runs the view model's
 * web bundle re-download. Pressing starts a timer, releasing or leaving the button stops it, and a
 * release after the timer has fired swallows the normal click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using solbeto.Services;
using solbeto.Views.ItemViews;
using solbeto.ViewModels;
using solbeto.Views.Widgets;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShopHeaderView.xaml
    /// </summary>
    public partial class ShopHeaderView : UserControl
    {
        #region Long Press Refresh Widget

        /// <summary>
        /// A new timer is created on each press; the field holds only the latest one, and the up
        /// and leave handlers stop only that one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer refreshLongPressTimer;
        private bool isRefreshLongPressTriggered;

        private void RefreshButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The flag is cleared on every press, so only a timer that fires during this hold can
            // cause the next release to be swallowed.
            isRefreshLongPressTriggered = false;
            refreshLongPressTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // The timer is stopped inside Tick so the long-press action runs once per hold rather
            // than every three seconds.
            refreshLongPressTimer.Tick += (s, args) =>
            {
                refreshLongPressTimer.Stop();
                isRefreshLongPressTriggered = true;
                OnRefreshLongPress();
            };
            refreshLongPressTimer.Start();
        }

        private void RefreshButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (refreshLongPressTimer != null)
            {
                // Releasing before three seconds stops the timer with the flag still false, so the
                // button's normal click goes ahead.
                refreshLongPressTimer.Stop();
                // Consume the click if it was a long press so it doesn't trigger the default Click Execute action
                if (isRefreshLongPressTriggered)
                {
                    e.Handled = true;
                }
            }
        }

        private void RefreshButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Moving the pointer off the button cancels a pending long press; if it already fired,
            // the flag stays set until the next press.
            refreshLongPressTimer?.Stop();
        }

        private void OnRefreshLongPress()
        {
            // Nothing runs unless the DataContext is a ShopTabsViewModel.
            if (this.DataContext is not ShopTabsViewModel viewModel)
                return;
            viewModel.RedownloadWebBundleCommand.Execute();
        }

        #endregion

        public ShopHeaderView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            if (DataContext is ShopTabsViewModel)
            {
                if (this.DataContext is not ShopTabsViewModel viewModel)
                    return;
                try
                {
                    // Setting IsOpen to false first makes the click reopen the popup even when it
                    // is already open; a Win32Exception raised meanwhile is caught and ignored.
                    StaffDetailPopup.IsOpen = false;
                    StaffDetailPopup.IsOpen = true;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {

                }
            }
        }
        private void Button_Click_WeightReceipt(object sender, RoutedEventArgs e)
        {

            if (DataContext is ShopTabsViewModel)
            {
                if (this.DataContext is not ShopTabsViewModel viewModel)
                    return;
                try
                {
                    WeightReceiptPopup.IsOpen = false;
                    WeightReceiptPopup.IsOpen = true;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {

                }
            }
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            if (DataContext is ShopTabsViewModel)
            {
                if (this.DataContext is not ShopTabsViewModel viewModel)
                    return;
                // The view model gets the popup instances only when Loaded runs with a
                // ShopTabsViewModel DataContext; otherwise its popup properties are left
                // unchanged.
                viewModel.StaffDetailPopup = StaffDetailPopup;
                viewModel.BranchDetailPopup = BranchDetailPopup;
                viewModel.NotificationDetailPopup = NotificationDetailPopup;
                viewModel.WeightReceiptPopup = WeightReceiptPopup;
            }
        }

        private void SwitchBranchImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ShopTabsViewModel)
            {
                if (this.DataContext is not ShopTabsViewModel viewModel)
                    return;
                try
                {
                    // Closing then opening again reopens the popup in place, and a Win32Exception
                    // during the toggle is ignored.
                    BranchDetailPopup.IsOpen = false;
                    BranchDetailPopup.IsOpen = true;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {

                }
            }
        }

        private void NotificationButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ShopTabsViewModel)
            {
                if (this.DataContext is not ShopTabsViewModel viewModel)
                    return;
                try
                {
                    // The same close-then-open toggle as the other header popups, with any
                    // Win32Exception caught and dropped.
                    NotificationDetailPopup.IsOpen = false;
                    NotificationDetailPopup.IsOpen = true;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {

                }
            }
        }

        private void WebviewNavButton_Click(object sender, RoutedEventArgs e)
        {
            // Opening is queued at Background priority, so it happens only after the dispatcher
            // finishes higher-priority work, including the rest of this click's input handling.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                WebviewActionsPopupBox.IsPopupOpen = true;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
