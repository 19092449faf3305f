/*
 * Code-behind for the taxpayer summary dialog; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace solbeto.Views
{

    public partial class TaxpayerSummaryDialogView : UserControl
    {
        public TaxpayerSummaryDialogView()
        {
            InitializeComponent();
        }

    }
}
