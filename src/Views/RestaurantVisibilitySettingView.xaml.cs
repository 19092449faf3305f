using solbeto.Views;
using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class RestaurantVisibilitySettingView : UserControl
    {
        public RestaurantVisibilitySettingView()
        {
            InitializeComponent();
            // Loads the face named in settings from the Fonts folder of the OBLAREX assembly, so
            // the font follows the configured setting.
            FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
