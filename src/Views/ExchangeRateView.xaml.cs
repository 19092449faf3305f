/*
 * Code-behind for an exchange-rate view that loads the embedded font and gives the close button
 * keyboard focus once loaded, so Enter or Space acts on it first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ExchangeRateView.xaml
    /// </summary>
    public partial class ExchangeRateView : UserControl
    {
        public ExchangeRateView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void ScrollView_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the event stops the window from bouncing when touch panning hits the scroll
            // edge.
            e.Handled = true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(closeButton);
        }
    }
}
