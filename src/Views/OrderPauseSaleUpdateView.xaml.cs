using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class OrderPauseSaleUpdateView : UserControl
    {
        public OrderPauseSaleUpdateView()
        {
            InitializeComponent();
        }
    }
}
