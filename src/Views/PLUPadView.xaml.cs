using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PLUPadView : UserControl
    {
        public PLUPadView()
        {
            InitializeComponent();
        }
    }
}
