using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    public partial class NoteInOrderView : UserControl
    {
        public NoteInOrderView()
        {
            InitializeComponent();
        }

        // Return or Tab adds the typed favourite note, as in ProductToppingView.
        private void TextBox_KeyDown_NoteFavorite(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Tab) && DataContext is ViewModels.NoteInOrderViewModel viewModel)
                viewModel.OnAddNoteFavoriteForClickOutside();
        }
    }
}
