using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PaymentHistorySellOnCreditView : UserControl
    {
        public PaymentHistorySellOnCreditView()
        {
            InitializeComponent();
        }
    }
}
