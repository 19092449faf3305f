/*
 * Code-behind for a panel that works against a ShopTabsViewModel data context. When it loads, it
 * hands its dropdown popup to the view model, and two buttons open the dropdown and total-weight
 * popups. The popup handlers do nothing under any other data context type. A text-input filter
 * keeps typed characters to digits, dots and minus signs.
 */
using solbeto.Helper;
using solbeto.Model;
using solbeto.ViewModels;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    public partial class OrderTotalPaidView : UserControl
    {
        public OrderTotalPaidView()
        {
            InitializeComponent();
        }

        private void OrderTotalPaidView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ShopTabsViewModel)
            {
                var dataContext = this.DataContext as ShopTabsViewModel;

                if (dataContext is null)
                    return;

                // Passes the XAML popup to the view model so view-model code can reach the same
                // element.
                dataContext.DropdownMenuPopup = DropdownMenuPopup;
            }
        }

        private void DropdownMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ShopTabsViewModel)
            {
                var dataContext = this.DataContext as ShopTabsViewModel;

                if (dataContext is null)
                    return;

                try
                {
                    DropdownMenuPopup.PlacementTarget = sender as UIElement; // attach popup
                    // Closing before opening makes an already open popup reopen and place itself
                    // against the newly clicked button instead of staying where it was.
                    DropdownMenuPopup.IsOpen = false;
                    DropdownMenuPopup.IsOpen = true;
                }
                catch (Win32Exception)
                {
                    //do nothing when clicking to fast on popup
                }
            }
        }

        private void TotalWeightButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ShopTabsViewModel)
            {
                var dataContext = this.DataContext as ShopTabsViewModel;

                if (dataContext is null)
                    return;

                try
                {
                    // Shuts the dropdown so only the weight popup shows, and the false-then-true
                    // toggle reopens it fresh even if it was already open.
                    DropdownMenuPopup.IsOpen = false;
                    TotalWeightPopup.IsOpen = false;
                    TotalWeightPopup.IsOpen = true;
                }
                catch (Win32Exception)
                {
                    //do nothing when clicking to fast on popup
                }
            }
        }

        #region Update Total Weight Based

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of characters other than digits, dot and minus, and a match sets
            // Handled and drops the input: "5" or "." goes through while "a" is blocked. Only the
            // characters are checked, not how many dots there are or where the minus falls.
            Regex regex = new Regex("[^0-9.-]+");
            bool result = regex.IsMatch(e.Text);
            var resultWithDot = e.Text.Equals(".");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void ShippingPerKilogramTextBox_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void PackagingPriceTextBox_KeyUp(object sender, KeyEventArgs e)
        {
        }

        #endregion
    }
}
