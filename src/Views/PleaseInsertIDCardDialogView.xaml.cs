using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PleaseInsertIDCardDialogView : UserControl
    {
        public PleaseInsertIDCardDialogView()
        {
            InitializeComponent();
        }
    }
}
