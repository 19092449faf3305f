using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for OrderGroupView.xaml
    /// </summary>
    public partial class OrderGroupView : UserControl
    {
        /// <summary>
        /// The overscroll handler below keeps touch scrolling that hits either end of the list from
        /// bouncing the whole window.
        /// </summary>
        public OrderGroupView()
        {
            InitializeComponent();
        }
        // Event handler for ManipulationBoundaryFeedback in ListView and ScrollViewer
        void ScrollView_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Disable the overscroll visual effect by marking the event as handled
            e.Handled = true;
        }
    }
}
