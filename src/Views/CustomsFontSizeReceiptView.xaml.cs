/*
 * Code-behind for a scrollable receipt view that loads the embedded font, stops the window bounce
 * that touch panning past a scroll edge causes, and replaces the ScrollViewer's own mouse-wheel
 * scrolling.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CustomsFontSizeReceiptView.xaml
    /// </summary>
    public partial class CustomsFontSizeReceiptView : UserControl
    {
        public CustomsFontSizeReceiptView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel turns away from the user, so one standard notch of
            // 120 subtracts 120 from the vertical offset and scrolls up. Handling the event keeps
            // the default wheel scrolling from also running.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
