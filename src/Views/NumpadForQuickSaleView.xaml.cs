using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class NumpadForQuickSaleView : UserControl
    {
        public NumpadForQuickSaleView()
        {
            InitializeComponent();
        }
    }
}
