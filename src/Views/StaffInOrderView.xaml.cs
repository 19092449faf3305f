using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class StaffInOrderView : UserControl
    {
        public StaffInOrderView()
        {
            InitializeComponent();
        }
    }
}
