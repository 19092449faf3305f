using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class NoteInOrderView : UserControl
    {
        public NoteInOrderView()
        {
            InitializeComponent();
        }
    }
}
