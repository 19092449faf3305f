/*
 * Code-behind for the printer settings view that applies the configured embedded font and filters
 * or swallows input, scroll and touch events raised from the markup.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PrinterSettingsView.xaml
    /// </summary>
    public partial class PrinterSettingsView : UserControl
    {
        public PrinterSettingsView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
        }

        /// <summary>
        /// The pattern matches any run of non-digits, so typed text such as "7" passes while "a" or
        /// "-" is blocked by marking the event handled.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Handled so that focusing a combo box does not scroll its container to it.
        /// </summary>
        private void ComboBox_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
