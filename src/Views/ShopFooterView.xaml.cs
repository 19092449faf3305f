/*
 * Footer code-behind that opens the history menu popup when transaction history is clicked, and
 * closes it when a history menu item is clicked.
 */
using solbeto.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace solbeto.Views
{
    public partial class ShopFooterView : UserControl
    {
        public ShopFooterView()
        {
            InitializeComponent();
        }

        private void TransactionHistory_Click(object sender, RoutedEventArgs e)
        {
            HistoryMenuPopup.IsOpen = true;
        }

        private void HistoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            HistoryMenuPopup.IsOpen = false;
        }
    }
}
