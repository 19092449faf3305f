using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Full (tax invoice) receipt that ReceiptFullViewModel renders for printing and sharing.
    /// </summary>
    public partial class ReceiptFullTemplateView : UserControl
    {
        public ReceiptFullTemplateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gives the view model a reference to this view; it captures "RootReceipt" from it.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ViewModels.ReceiptFullViewModel receiptFullViewModel)
            {
                receiptFullViewModel._ReceiptFullTemplateView = this;
            }
        }
    }
}
