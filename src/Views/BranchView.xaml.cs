/*
 * Keeps a shop list in step with its search box: loading the control clears the view model's
 * SearchText, and each text change asks the view model to rebuild the list.
 */
using System.Windows.Controls;
using System.Windows.Input;
using solbeto.ViewModels;
namespace solbeto.Views
{
    /// <summary>
    /// Logique d'interaction pour BranchView.xaml
    /// </summary>
    public partial class BranchView : UserControl
    {
        public BranchView()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
        }

        private void ShopListView_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback handled stops WPF from shifting the window when a touch pan
            // reaches the end of the list.
            e.Handled = true;
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            if (DataContext is BranchViewModel viewModel)
            {
                viewModel.GetShopList();
            }
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is BranchViewModel viewModel)
            {
                viewModel.SearchText = "";
            }
        }
    }
}
