/*
 * Code-behind for the banner settings view. It loads the configured font, enables the theme
 * section only for eligible accounts, and keeps the parent window centred on the primary screen.
 * It also filters and normalizes the brand colour hex text box. Each edit goes to the view model's
 * ValidateBrandColor, and on losing focus the text is either rewritten to canonical #RRGGBB form
 * or reset to #02A3EC.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using solbeto.Helper;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for BannerSettingsView.xaml
    /// </summary>
    public partial class BannerSettingsView : System.Windows.Controls.UserControl
    {
        public BannerSettingsView()
        {
            InitializeComponent();
            // The font is read from the Fonts folder inside the OBLAREX resources, using the
            // family name stored in the user settings.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }


        public void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSetting();
        }

        /// <summary>
        /// Waits one second, disables ThemeSection, then re-enables it only when the view model's
        /// package info has oblarex_extra_enable set or the account is a demo. With no view model
        /// or no PackageBalance, the section stays disabled.
        /// </summary>
        private async void LoadSetting()
        {
            await Task.Delay(1000);

            ThemeSection.IsEnabled = false;
            var ViewModel = this.DataContext as BannerSettingsViewModel;
            if (ViewModel != null && ViewModel.PackageBalance != null)
            {
                if (ViewModel.PackageBalance.package_info.oblarex_extra_enable || Utility.Instance.isDemoAccount())
                {
                    ThemeSection.IsEnabled = true;
                }
            }
        }

        public void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            var primaryMonitorWidth = SystemParameters.PrimaryScreenWidth;
            var primaryMonitorHeight = SystemParameters.PrimaryScreenHeight;
            // Centres the parent window on the primary screen. For example, a 1920-wide screen and
            // an 800-wide window give Left = (1920 - 800) / 2 = 560.
            parentWindow.Left = (primaryMonitorWidth - parentWindow.ActualWidth) / 2;
            parentWindow.Top = (primaryMonitorHeight - parentWindow.ActualHeight) / 2;
        }

        private void HexColorValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Allow only hex digits (0-9, A-F, a-f) and # symbol
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9A-Fa-f#]");
            // Setting Handled to true drops the typed text whenever it contains any character
            // other than a hex digit or '#'.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void HexColorTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox == null) return;

            var vm = this.DataContext as BannerSettingsViewModel;
            if (vm != null)
            {
                // Every edit sends the raw, unnormalized text to the view model.
                vm.ValidateBrandColor(textBox.Text);
            }
        }

        private void HexColorTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox == null) return;

            // Empty input, a malformed value and white all fall back to the same default colour.
            string colorValue = textBox.Text.Trim();
            
            // If empty, set to default
            if (string.IsNullOrEmpty(colorValue))
            {
                textBox.Text = "#02A3EC";
                return;
            }

            // Ensure it starts with # (should already be there, but just in case)
            if (!colorValue.StartsWith("#"))
            {
                // Adding the prefix lets a value typed as "abc" still pass the format check below.
                colorValue = "#" + colorValue;
            }

            // Validate hex color format
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$");
            // Only 3 or 6 hex digits are accepted. "#ABCD" or "#12345" fails and is reset to the
            // default.
            if (!regex.IsMatch(colorValue))
            {
                // Invalid hex color, set to default
                textBox.Text = "#02A3EC";
                return;
            }

            // Reject white color
            string normalizedColor = colorValue.ToUpper();
            // The comparison uses the uppercased copy, so "#fff" and "#ffffff" are rejected as
            // well.
            if (normalizedColor == "#FFF" || normalizedColor == "#FFFFFF")
            {
                textBox.Text = "#02A3EC";
                return;
            }

            // Normalize to uppercase with # prefix and expand 3-char hex to 6-char format
            if (colorValue.Length == 4) // 3-char hex like #ABC -> #AABBCC
            {
                // Each digit is doubled, so "#a1c" becomes "#aa11cc" and then "#AA11CC" on the
                // next line.
                colorValue = $"#{colorValue[1]}{colorValue[1]}{colorValue[2]}{colorValue[2]}{colorValue[3]}{colorValue[3]}";
            }
            // When this value differs from the current text, TextChanged fires again, so the view
            // model also validates the normalized form.
            textBox.Text = colorValue.ToUpper();
        }
    }
}
