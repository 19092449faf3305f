using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class OrderItemEditView : UserControl
    {
        public OrderItemEditView()
        {
            InitializeComponent();
        }
    }
}
