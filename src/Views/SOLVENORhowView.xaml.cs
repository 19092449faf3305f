using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class SOLVENORhowView : UserControl
    {
        public SOLVENORhowView()
        {
            InitializeComponent();
        }
    }
}
