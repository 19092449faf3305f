using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class VerifyPinCodeView : UserControl
    {
        public VerifyPinCodeView()
        {
            InitializeComponent();
        }
    }
}
