/*
 * Receipt view that uses the embedded font chosen in user settings, scrolls by mouse wheel through
 * its own handler and records its host window once loaded.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using solbeto.Properties;

namespace solbeto.Views
{
    public partial class ReceiptFullView : UserControl
    {
        public Window window { get; set; }
        public ReceiptFullView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Moves by the raw wheel delta, so one notch up (120) lowers the offset by 120, and
            // Handled stops the default scroll from also running.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            window = Window.GetWindow((UserControl)sender);
        }
    }
}
