using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Receipt preview of the transaction that TransactionViewModel shows and prints.
    /// </summary>
    public partial class PreviewReceiptTemplateView : UserControl
    {
        public PreviewReceiptTemplateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gives the view model a reference to this view; it captures "RootReceipt" from it.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ViewModels.TransactionViewModel transactionViewModel)
            {
                transactionViewModel._PreviewReceiptTemplateView = this;
            }
        }
    }
}
