/*
 * Separates short and long presses on the kiosk home button with a timer. A press starts a
 * three-second timer. If it fires, the view model refreshes its data; a release before it fires
 * goes to the kiosk home instead. The constructor registers one app-wide soft-keyboard focus
 * handler, guarded by a shared flag. The payment button hides the keyboard, clears the search term
 * and moves focus away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using solbeto.Helper;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for OrderKioskPaymentView.xaml
    /// </summary>
    public partial class OrderKioskPaymentView : UserControl
    {
        /// <summary>
        /// A new timer is created on each press rather than reused.
        /// </summary>
        private DispatcherTimer longPressTimer;
        /// <summary>
        /// Reset on each press and set by Tick, so a release after a long press does not also count
        /// as a short press.
        /// </summary>
        private bool isLongPressTriggered = false;

        public OrderKioskPaymentView()
        {
            InitializeComponent();
            // A class handler fires for every TextBoxBase in the app, so registering it again
            // would run the handler repeatedly on each focus.
            if (!Utility.Instance.isInitialSoftKeyboardEventRegistered)
            {
                EventManager.RegisterClassHandler(typeof(TextBoxBase), TextBoxBase.GotFocusEvent, new RoutedEventHandler(SoftKeyboardManager.OnAnyTextBoxFocused));
                Utility.Instance.isInitialSoftKeyboardEventRegistered = true;
            }
        }

        private void LongPressButton_PreviewMouseLeftButtonDown_KioskHomeButton(object sender, MouseButtonEventArgs e)
        {
            isLongPressTriggered = false;
            longPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3) // Long press duration
            };
            longPressTimer.Tick += (s, args) =>
            {
                // Stopped first so the action fires only once per press.
                longPressTimer.Stop();
                isLongPressTriggered = true;
                OnLongPress(); // Trigger long press action
            };
            longPressTimer.Start();
        }

        private void LongPressButton_PreviewMouseLeftButtonUp_KioskHomeButton(object sender, MouseButtonEventArgs e)
        {
            // Null if no press has happened on this button yet.
            if (longPressTimer != null)
            {
                longPressTimer.Stop();
                // MouseLeave only stops the timer and leaves the flag false, so a later release on
                // this button still counts as a short press.
                if (!isLongPressTriggered)
                {
                    OnShortPress();
                }
            }
        }

        private void LongPressButton_MouseLeave_KioskHomeButton(object sender, MouseEventArgs e)
        {
            longPressTimer?.Stop();
        }

        private void OnLongPress()
        {
            // Any other DataContext type yields null, and nothing happens.
            ShopTabsViewModel vm = this.DataContext as ShopTabsViewModel;
            if (vm != null)
            {
                vm.RefreshDataCommand.Execute();
            }
        }

        private void OnShortPress()
        {
            ShopTabsViewModel vm = this.DataContext as ShopTabsViewModel;
            if (vm != null)
            {
                vm.GotoKioskHomeCommand.Execute();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void PaymentButton_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions from any of these steps are caught and ignored, so the click never
            // throws.
            try
            {
                SoftKeyboardManager.Hide();

                ShopTabsViewModel vm = this.DataContext as ShopTabsViewModel;
                if (vm != null)
                {
                    vm.SearchTerm = "";
                }

                // Focusing the window pulls keyboard focus off the text box. If there is no host
                // window, focus is cleared instead.
                Window win = Window.GetWindow(this);
                if (win != null)
                {
                    win.Focus();
                }
                else
                {
                    Keyboard.ClearFocus();
                }
            }
            catch { }
        }
    }
}
