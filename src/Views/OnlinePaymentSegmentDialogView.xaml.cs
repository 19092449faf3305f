using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class OnlinePaymentSegmentDialogView : UserControl
    {
        public OnlinePaymentSegmentDialogView()
        {
            InitializeComponent();
        }
    }
}
