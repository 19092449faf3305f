/*
 * Code-behind for a receipt preview whose only logic is a mouse-wheel handler that scrolls its
 * ScrollViewer directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using solbeto.Helper;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PreviewReceiptFullTemplateView.xaml
    /// </summary>
    public partial class PreviewReceiptFullTemplateView : UserControl
    {
        
        public PreviewReceiptFullTemplateView()
        {
            InitializeComponent();
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            // A wheel-up notch has a positive Delta, so subtracting it moves toward the top:
            // offset 300 with Delta 120 becomes 180.
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            // Handling the preview event keeps the ScrollViewer's own wheel handling, and any
            // inner control's, from scrolling again for the same notch.
            e.Handled = true;
        }
    }
}
