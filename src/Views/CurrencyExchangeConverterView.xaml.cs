/*
 * Code-behind for an exchange-rate entry control. It restricts typed text to digits, dots and
 * minus signs. Once loaded, it gives the submit button keyboard focus. Return or Tab in a text box
 * calls the view model's submit method directly, without going through a command.
 */
using solbeto.ViewModels;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CurrencyExchangeConverterView.xaml
    /// </summary>
    public partial class CurrencyExchangeConverterView : UserControl
    {
        public CurrencyExchangeConverterView()
        {
            InitializeComponent();

            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Any run of characters outside 0-9, '.' and '-' marks the input as handled, which
            // drops it, so "1.5" passes but "1,5" is stopped at the comma.
            Regex regex = new Regex("[^0-9.-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(submitPaymentButton);
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The key is not marked handled, so after submitting, Tab still moves focus as usual.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (this.DataContext is CurrencyExchangeConverterViewModel)
                {
                    var viewModel = this.DataContext as CurrencyExchangeConverterViewModel;
                    if (viewModel == null) return;
                    viewModel.OnSubmitExchangeRate();
                }
            }
        }
    }
}
