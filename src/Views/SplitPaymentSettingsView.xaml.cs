using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class SplitPaymentSettingsView : UserControl
    {
        public SplitPaymentSettingsView()
        {
            InitializeComponent();
        }
    }
}
