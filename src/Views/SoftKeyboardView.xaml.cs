using System.Windows;
using System.Windows.Controls;
using solbeto.Helper;

namespace solbeto.Views
{
    /// <summary>
    /// On-screen keyboard window that SoftKeyboardManager shows and hides. Its keys type into the
    /// editable that SoftKeyboardManager tracks; the window itself never takes focus.
    /// </summary>
    public partial class SoftKeyboardView : Window
    {
        public SoftKeyboardView()
        {
            InitializeComponent();
        }

        private void Key_Click(object sender, RoutedEventArgs e)
        {
            SoftKeyboardManager.Insert((string)((Button)sender).Content);
        }

        private void Space_Click(object sender, RoutedEventArgs e)
        {
            SoftKeyboardManager.Insert(" ");
        }

        private void Backspace_Click(object sender, RoutedEventArgs e)
        {
            SoftKeyboardManager.Backspace();
        }

        private void Enter_Click(object sender, RoutedEventArgs e)
        {
            SoftKeyboardManager.Enter();
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            SoftKeyboardManager.Hide();
        }
    }
}
