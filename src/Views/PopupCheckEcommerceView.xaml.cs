using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PopupCheckEcommerceView : UserControl
    {
        public PopupCheckEcommerceView()
        {
            InitializeComponent();
        }
    }
}
