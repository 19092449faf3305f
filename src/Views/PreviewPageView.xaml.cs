/*
 * Code-behind for the preview page that applies the font named in settings and absorbs
 * touch-scroll boundary feedback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PreviewPageView.xaml
    /// </summary>
    public partial class PreviewPageView : UserControl
    {
        public PreviewPageView()
        {
            InitializeComponent();
            // Loads the font from the Fonts folder embedded in the application assembly, by the
            // family name stored in user settings.
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
        /// <summary>
        /// Marking it handled keeps the window from being pushed when a touch scroll reaches the
        /// end.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
