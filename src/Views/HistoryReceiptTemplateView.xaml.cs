using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Receipt of a past transaction that TransactionHistoryViewModel prints again.
    /// </summary>
    public partial class HistoryReceiptTemplateView : UserControl
    {
        public HistoryReceiptTemplateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gives the view model a reference to this view; it captures "RootReceipt" from it.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ViewModels.TransactionHistoryViewModel transactionHistoryViewModel)
            {
                transactionHistoryViewModel._HistoryReceiptTemplateView = this;
            }
        }
    }
}
