using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class SettingNameRestaurantTableView : UserControl
    {
        public SettingNameRestaurantTableView()
        {
            InitializeComponent();
        }
    }
}
