using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for OrderStaffView.xaml
    /// </summary>
    public partial class OrderStaffView : UserControl
    {
        public OrderStaffView()
        {
            // No settings font is applied to this view.
            InitializeComponent();
        }
    }
}
