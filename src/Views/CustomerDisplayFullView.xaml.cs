using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class CustomerDisplayFullView : UserControl
    {
        public CustomerDisplayFullView()
        {
            InitializeComponent();
        }
    }
}
