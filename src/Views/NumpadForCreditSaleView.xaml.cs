using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class NumpadForCreditSaleView : UserControl
    {
        public NumpadForCreditSaleView()
        {
            InitializeComponent();
        }
    }
}
