/*
 * Code-behind for the product form. It applies the configured font and keeps touch scrolling from
 * bouncing into a parent ScrollViewer. It also accepts typed text only when the field would still
 * read as a decimal number, using the current culture's decimal separator.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CreateProductFormView.xaml
    /// </summary>
    public partial class CreateProductFormView : UserControl
    {
        public CreateProductFormView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // set handled to true to prevent the ScrollViewer from delegating the touch manipulation to the parent ScrollViewer.
            e.Handled = true;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            string decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Allows digits with at most one separator followed by more digits. Empty text and
            // partial numbers like "5." match so entry can continue; with "." as separator, "12.3"
            // passes and "1.2.3" fails.
            string pattern = @"^\d*("+ Regex.Escape(decimalSeparator) +@"\d*)?$";
            Regex regex = new Regex(pattern);
            TextBox textBox = sender as TextBox;
            // Tests the text as it would look with the typed characters inserted at the caret, not
            // just the new characters alone.
            string proposedText = textBox.Text.Insert(textBox.SelectionStart, e.Text);
            e.Handled = !regex.IsMatch(proposedText);
        }
    }
}
