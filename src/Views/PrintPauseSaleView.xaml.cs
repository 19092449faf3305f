/*
 * Code-behind for a view bound to PrintPauseSaleViewModel. On load it records its host window and
 * hands itself to the view model. It replaces the ScrollViewer's wheel and touch-boundary
 * behaviour and forwards the hide-zero-price toggle to the view model.
 */
using solbeto.Properties;
using solbeto.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PrintPauseSaleView.xaml
    /// </summary>
    public partial class PrintPauseSaleView : UserControl
    {
        /// <summary>
        /// Host window, set once the control has loaded and null before that.
        /// </summary>
        public Window window { get; set; }
        public PrintPauseSaleView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Settings.Default.FontFamily}");
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel turns away from the user, so subtracting it scrolls
            // up; a Delta of +120 moves the offset 120 units toward the top.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            window = Window.GetWindow((UserControl)sender);

            if (DataContext is PrintPauseSaleViewModel)
            {
                var model = DataContext as PrintPauseSaleViewModel;
                if (model == null)
                {
                    return;
                }

                model._PrintPauseSaleView = this;
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback handled stops the host window from being shifted when a touch
            // pan reaches the end of the content.
            e.Handled = true;
        }

        private void UpdateProductsWhenHideZeroPriceOrderChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is PrintPauseSaleViewModel)
            {
                var model = DataContext as PrintPauseSaleViewModel;
                if (model == null)
                {
                    return;
                }

                model.UpdateProductsWhenHideZeroPriceOrderChanged();
            }
        }
    }
}
