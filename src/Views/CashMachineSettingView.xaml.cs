/*
 * Code-behind for a settings view. It applies the user-configured font, lets typed text through
 * only if it is all digits, and opens a tutorial page when the tutorial text is clicked. On load,
 * it shows the default configuration template picker only when a debugger is attached or the app's
 * debug mode is on.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CashMachineSettingView.xaml
    /// </summary>
    public partial class CashMachineSettingView : UserControl
    {
        public CashMachineSettingView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Only the newly typed chunk is tested, not the resulting field text. Any non-digit
            // character in it blocks the input, so typing "a" after "12" is rejected.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TextBlock_ClickedTutorial(object sender, MouseButtonEventArgs e)
        {
            TextBlock text = sender as TextBlock;
            if (text != null)
            {
                Helper.Utility.OpenUrl("https://www.youtube.com/playlist?list=PLLY3S2Fbhi2BeEC0tekPqP2OrKD6KBE60");
            }
        }

        /// <summary>
        /// Read again each time it is used, so the picker's visibility reflects the state at the
        /// moment the view loads.
        /// </summary>
        private static bool IsPresetPickerVisible =>
            System.Diagnostics.Debugger.IsAttached || Helper.Utility.Instance.isDebugMode;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DefaultConfigurationTemplate.Visibility = IsPresetPickerVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
