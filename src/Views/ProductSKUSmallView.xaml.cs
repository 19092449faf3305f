/*
 * Code-behind for a small product SKU dialog. On load, it finds the parent window and places it in
 * the centre of the primary screen's working area, using the control's Width and a fixed height of
 * MAX_HEIGHT. It also scrolls the list manually on the mouse wheel and suppresses touch boundary
 * feedback.
 */
using solbeto.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfScreenHelper;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ProductSKUSmallView.xaml
    /// </summary>
    public partial class ProductSKUSmallView : UserControl
    {
        /// <summary>
        /// Set in UserControl_Loaded and required by AdjustPositionDialogView.
        /// </summary>
        public Window window { get; set; }
        /// <summary>
        /// Subtracted from both Left and Top when positioning the window.
        /// </summary>
        public int BORDER_WIDTH = 3;

        /// <summary>
        /// Used as the dialog height for vertical centring instead of the measured height.
        /// </summary>
        public double MAX_HEIGHT = 600;

        public ProductSKUSmallView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Wheel-up Delta is positive (120 per notch), so subtracting it scrolls up by 120
            // units. Handled stops the event from reaching parent scroll containers.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling this stops the window from bouncing when touch panning reaches the end of
            // the content.
            e.Handled = true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var primaryScreen = Screen.AllScreens.Where(s => s.Primary).FirstOrDefault();
            if (primaryScreen != null)
            {
                // The window must be assigned before AdjustPositionDialogView runs, because that
                // method sets its Left and Top.
                window = Window.GetWindow((UserControl)sender);

                AdjustPositionDialogView(MAX_HEIGHT);
            }
        }

        private void AdjustPositionDialogView(double actualHeight)
        {
            var primaryScreen = Screen.AllScreens.Where(s => s.Primary).FirstOrDefault();
            if (primaryScreen != null)
            {
                // Working-area values are in WPF units, so on a 1920x1040 area with Width 800 and
                // height 600, Left = 960 - 400 - 3 = 557 and Top = 520 - 300 - 3 = 217.
                var screenCenterHorizontal = primaryScreen.WpfWorkingArea.Width / 2;
                var dlgCenterHorizontal = this.Width / 2;

                var screenCenter = primaryScreen.WpfWorkingArea.Height / 2;
                var dlgCenter = actualHeight / 2;
                window.Left = (screenCenterHorizontal - dlgCenterHorizontal) - BORDER_WIDTH;
                window.Top = (screenCenter - dlgCenter) - BORDER_WIDTH;
            }
        }
    }
}
