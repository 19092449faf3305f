using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class MQTTClientConnectedListView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the view's markup. No other logic runs here.
        /// </summary>
        public MQTTClientConnectedListView()
        {
            InitializeComponent();
        }
    }
}
