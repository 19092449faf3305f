using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class SplitOrderView : UserControl
    {
        public SplitOrderView()
        {
            InitializeComponent();
        }
    }
}
