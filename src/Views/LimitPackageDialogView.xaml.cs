using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class LimitPackageDialogView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the view's markup. No other logic runs here.
        /// </summary>
        public LimitPackageDialogView()
        {
            InitializeComponent();
        }
    }
}
