using System.Windows.Controls;
using System.Windows.Input;
using solbeto.ViewModels;

namespace solbeto.Views
{
    public partial class MQTTPingMessageView : UserControl
    {
        public MQTTPingMessageView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A click outside the boxes moves focus to RootLayout and commits the typed note and
        /// favourite note (the favourite is saved), as the note views do.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RootLayout.Focus();

            if (this.DataContext is MQTTPingMessageViewModel vm)
            {
                vm.OnAddNoteForClickOutside();
                vm.OnAddNoteFavoriteForClickOutside();
            }
        }
    }
}
