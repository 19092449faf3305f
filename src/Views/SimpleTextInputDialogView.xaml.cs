/*
 * Code-behind for a single-line text input dialog. Once loaded, it focuses the text box and
 * selects its contents, and pressing Return runs the view model's OK command only when the command
 * can currently execute.
 */
using solbeto.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using solbeto.Services;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Net.Http;
using System;
using System.Net.WebSockets;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for SimpleTextInputDialogView.xaml
    /// </summary>
    public partial class SimpleTextInputDialogView : UserControl
    {
        public SimpleTextInputDialogView()
        {
            InitializeComponent();

            this.FontFamily = new FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), ("./Fonts/#" + Properties.Settings.Default.FontFamily));

            this.Loaded += SimpleTextInputDialogView_Loaded;
        }

        private void SimpleTextInputDialogView_Loaded(object sender, RoutedEventArgs e)
        {
            // Done in Loaded rather than the constructor so the box is in the visual tree when it
            // takes focus, and selecting all lets typing replace any preset text.
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        }

        private void InputTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                var vm = DataContext as SimpleTextInputDialogViewModel;

                if (vm != null)
                {
                    if (vm.OKCommand.CanExecute())
                    {
                        vm.OKCommand.Execute();
                    }
                }

                // Return is marked handled even when there is no view model or the command cannot
                // run, so the key goes no further.
                e.Handled = true;
            }
        }
    }
}
