/*
 * Code-behind for the merchant credentials dialog. It loads the settings font and puts the caret
 * in the merchant ID box once the view has loaded. Pressing Enter in the API key box submits
 * through the view model's OK command.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class BeamCredentialsDialogView : UserControl
    {
        public BeamCredentialsDialogView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
            this.Loaded += BeamCredentialsDialogView_Loaded;
        }

        private void BeamCredentialsDialogView_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus on merchant ID text box when loaded
            MerchantIdTextBox.Focus();
            // Selecting the existing text lets the user overwrite a prefilled merchant ID by
            // simply typing.
            MerchantIdTextBox.SelectAll();
        }

        private void ApiKeyTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var viewModel = this.DataContext as BeamCredentialsDialogViewModel;
                if (viewModel != null && viewModel.OKCommand.CanExecute())
                {
                    viewModel.OKCommand.Execute();
                }
                // Enter is marked handled even when the command cannot run, so the key does not
                // travel further up the element tree.
                e.Handled = true;
            }
        }
    }
}
