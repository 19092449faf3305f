/*
 * Code-behind for the barcode simulator dialog that only builds the XAML-defined content.
 */
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// BarcodeSimulatorDialogView.xaml 的交互逻辑
    /// </summary>
    public partial class BarcodeSimulatorDialogView : UserControl
    {
        public BarcodeSimulatorDialogView()
        {
            InitializeComponent();
        }
    }
}
