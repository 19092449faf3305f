/*
 * Code-behind for a settings view. It loads the view's font from settings, lets only digits be
 * typed into number boxes, selects a box's text on focus, stops touch-scroll boundary feedback,
 * and recenters the hosting window on the primary screen when the view's size changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using solbeto.Properties;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ImageClassifierSettingsView.xaml
    /// </summary>
    public partial class ImageClassifierSettingsView : UserControl
    {
        public ImageClassifierSettingsView()
        {
            InitializeComponent();

            this.FontFamily = new FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            // Setting Handled blocks input that contains any non-digit, so it never reaches the
            // TextBox.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                // With all text selected, the first keystroke replaces the old value.
                textBox.SelectAll();
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling this stops the window from bouncing when a touch scroll reaches the end of
            // the content.
            e.Handled = true;
        }

        private void UserControl_SizeChanged(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                var monitorWidth = SystemParameters.PrimaryScreenWidth;
                var monitorHeight = SystemParameters.PrimaryScreenHeight;


                // For example, a 1920-wide screen and an 800-wide window give Left = (1920 - 800)
                // / 2 = 560.
                window.Left = (monitorWidth - window.ActualWidth) / 2;
                window.Top = (monitorHeight - window.ActualHeight) / 2;
            }
        }
    }
}
