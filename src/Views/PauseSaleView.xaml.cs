using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PauseSaleView : UserControl
    {
        public PauseSaleView()
        {
            InitializeComponent();
        }
    }
}
