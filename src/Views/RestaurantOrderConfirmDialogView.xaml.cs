using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class RestaurantOrderConfirmDialogView : UserControl
    {
        public RestaurantOrderConfirmDialogView()
        {
            InitializeComponent();
        }
    }
}
