using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class KioskSettingsView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the view's markup. No other logic runs here.
        /// </summary>
        public KioskSettingsView()
        {
            InitializeComponent();
        }
    }
}
