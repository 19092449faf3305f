using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for OrderStickerSettingsView.xaml
    /// </summary>
    public partial class OrderStickerSettingsView : UserControl
    {
        public OrderStickerSettingsView()
        {
            InitializeComponent();
            // The font comes from the Fonts folder embedded in the OBLAREX assembly, and the
            // family name is taken from user settings.
            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }


        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed fragment that holds a non-digit, so minus signs and decimal points
            // are refused as well.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                // Selecting all on focus means a typed value replaces the old one instead of being
                // appended to it.
                textBox.SelectAll();
            }
        }

        private void DisplayZoomHelpButton_Click(object sender, RoutedEventArgs e)
        {
            Helper.Utility.OpenUrl("https://www.youtube.com/watch?v=9wbnLkCLRFo");
        }
    }
}
