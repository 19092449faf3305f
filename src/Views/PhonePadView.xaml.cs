using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PhonePadView : UserControl
    {
        public PhonePadView()
        {
            InitializeComponent();
        }
    }
}
