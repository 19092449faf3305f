/*
 * Code-behind for the fingerprint settings screen. It mirrors every captured fingerprint image
 * into both the test and the enroll image controls. It restricts numeric text boxes to number-like
 * characters and keeps its window centred on the primary screen when the size changes. The capture
 * subscription is made only if the DataContext is already a FingerPrintSettingsViewModel when the
 * constructor runs.
 */
using solbeto.ViewModels;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for FingerPrintSettingsView.xaml
    /// </summary>
    public partial class FingerPrintSettingsView : UserControl
    {
        public FingerPrintSettingsView()
        {
            InitializeComponent();

            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), ("./Fonts/#" + Properties.Settings.Default.FontFamily));

            var vm = this.DataContext as FingerPrintSettingsViewModel;
            if (vm != null)
            {
                vm.OnFingerprintCaptured += (img) =>
                {
                    // Invoke runs each assignment on the UI thread and blocks the raising thread
                    // until it finishes.
                    this.Dispatcher.Invoke(() => { FingerPrintTestImage.Source = img; return img; });
                    this.Dispatcher.Invoke(() => { FingerPrintEnrollImage.Source = img; return img; });
                };
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking it handled stops the window from bouncing when touch panning reaches the end
            // of the scroll range.
            e.Handled = true;
        }

        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only the characters are checked, not their order, so input such as "1-.2" is still
            // accepted keystroke by keystroke.
            Regex regex = new Regex("[^0-9.-]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_SizeChanged(object sender, RoutedEventArgs e)
        {
            var w = Window.GetWindow(this);
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            // Example: on a 1920-wide screen an 800-wide window gets Left = 560.
            w.Left = (screenWidth - w.ActualWidth) / 2;
            w.Top = (screenHeight - w.ActualHeight) / 2;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
