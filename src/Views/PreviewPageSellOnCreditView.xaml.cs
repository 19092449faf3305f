/*
 * Code-behind for a credit-sale preview page. It applies the font family chosen in the application
 * settings and stops its scroll viewer from passing touch boundary feedback on to the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using solbeto.Helper;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PreviewPageSellOnCreditView.xaml
    /// </summary>
    public partial class PreviewPageSellOnCreditView : UserControl
    {
        public PreviewPageSellOnCreditView() {
            InitializeComponent();
            // The family name from settings is appended after '#' to pick that family from the
            // Fonts folder of the assembly named in the pack URI.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        /// <summary>
        /// Marking the feedback handled keeps WPF from shifting the whole window when a touch pan
        /// reaches the end of the scroll content.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e) { e.Handled = true; }
    }
}
