using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class QueueNumPadView : UserControl
    {
        public QueueNumPadView()
        {
            InitializeComponent();
        }
    }
}
