using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class NoteReceiptView : UserControl
    {
        public NoteReceiptView()
        {
            InitializeComponent();
        }
    }
}
