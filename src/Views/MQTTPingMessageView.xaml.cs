using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class MQTTPingMessageView : UserControl
    {
        public MQTTPingMessageView()
        {
            InitializeComponent();
        }
    }
}
