using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class CCTVSettingsView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the view's markup. No other logic runs here.
        /// </summary>
        public CCTVSettingsView()
        {
            InitializeComponent();
        }
    }
}
