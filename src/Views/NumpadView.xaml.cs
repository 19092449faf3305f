using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class NumpadView : UserControl
    {
        public NumpadView()
        {
            InitializeComponent();
        }
    }
}
