/*
 * Shows barcode scan settings in the configured font and limits typed input to digits.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    public partial class ScanBarcodetSettingsView : UserControl
    {
        public ScanBarcodetSettingsView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily); ;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            // The pattern matches any run of non-digits, so Handled becomes true and the typed
            // text is dropped; "12" passes, "1a" is blocked.
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
