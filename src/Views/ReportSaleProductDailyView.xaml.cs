/*
 * Code-behind for a report view that applies the configured font and replaces the default
 * mouse-wheel and touch-boundary scrolling behaviour.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ReportSaleProductDailyView.xaml
    /// </summary>
    public partial class ReportSaleProductDailyView : UserControl
    {
        public ReportSaleProductDailyView()
        {
            InitializeComponent();
            // The font family is resolved from the Fonts folder of a packed resource component,
            // using the family name stored in user settings.
            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
            this.ButtonContextMenu.FontFamily = this.FontFamily;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            // One notch (Delta 120) lowers the offset by 120, and marking it handled stops the
            // default scroll from also running.
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Stops the window from bouncing when touch panning reaches an edge.
            e.Handled = true;
        }
    }
}
