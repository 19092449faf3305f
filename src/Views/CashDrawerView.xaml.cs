using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class CashDrawerView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the view's markup. No other logic runs here.
        /// </summary>
        public CashDrawerView()
        {
            InitializeComponent();
        }
    }
}
