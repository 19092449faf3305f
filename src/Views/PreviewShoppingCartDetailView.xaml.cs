using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PreviewShoppingCartDetailView : UserControl
    {
        public PreviewShoppingCartDetailView()
        {
            InitializeComponent();
        }
    }
}
