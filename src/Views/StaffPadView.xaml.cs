/*
 * Code-behind for a numeric pad that listens for digits across its whole window. Once loaded, it
 * hooks the hosting window's PreviewKeyDown. Top-row and numpad digits become the strings "0" to
 * "9" for the view model's click command, and Backspace runs its remove command. Keys are only
 * acted on while the DataContext is a StaffPadViewModel.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for StaffPadView.xaml
    /// </summary>
    public partial class StaffPadView : UserControl
    {
        public StaffPadView()
        {
            InitializeComponent();

            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(this);

            // Listening on the window rather than this control catches digits wherever focus is.
            // GetWindow returns null when the control is not hosted in a window, and then no
            // handler is attached.
            Window parentWindow = Window.GetWindow(this);

            if (parentWindow != null)
            {
                parentWindow.PreviewKeyDown += Window_PreviewKeyDown;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = this.DataContext as StaffPadViewModel;
            if (viewModel == null) return;
            // Check if the pressed key is the numpad number key
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                // NumPad0 to NumPad9 are consecutive enum values, so NumPad7 minus NumPad0 is 7,
                // which is sent as "7".
                viewModel.ClickNumpadCommand.Execute((e.Key - Key.NumPad0).ToString());
                // Marking the key handled keeps it from also reaching the focused control.
                e.Handled = true;
            }
            else if (e.Key >= Key.D0 && e.Key <= Key.D9)
            {
                viewModel.ClickNumpadCommand.Execute((e.Key - Key.D0).ToString());
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                viewModel.RemoveNumpadCommand.Execute();
                e.Handled = true;
            }
        }
    }
}
