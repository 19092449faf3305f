using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class SuccessDialogView : UserControl
    {
        public SuccessDialogView()
        {
            InitializeComponent();
        }
    }
}
