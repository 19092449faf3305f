/*
 * Code-behind for a product detail page. It sets the configured font, swallows touch boundary
 * feedback from its DataGrid and ScrollViewer, and replaces the ScrollViewer's wheel scrolling
 * with its own.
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
    /// Interaction logic for ProductDetailView.xaml
    /// </summary>
    public partial class ProductDetailView : UserControl
    {

        public ProductDetailView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void DataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the feedback stops WPF from shifting the whole window when a touch pan
            // reaches the end of the grid's content.
            e.Handled = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            // Subtracting a positive wheel-up Delta moves toward the top: offset 240 with Delta
            // 120 gives 120. Handling the event prevents a second scroll for the same notch.
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
