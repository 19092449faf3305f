using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class ManagePauseSaleGroupView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the view's markup. No other logic runs here.
        /// </summary>
        public ManagePauseSaleGroupView()
        {
            InitializeComponent();
        }
    }
}
