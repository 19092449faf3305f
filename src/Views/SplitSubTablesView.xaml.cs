using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class SplitSubTablesView : UserControl
    {
        public SplitSubTablesView()
        {
            InitializeComponent();
        }
    }
}
