/*
 * Code-behind for a time-stamping numpad shared by TimeStampingViewModel and
 * CloseTimeStampingViewModel. On Loaded it focuses the submit button and subscribes to the view
 * model's RequestCodeBehideToUpdate event. When that event fires, it hides the loading overlay. If
 * the shop setting enable_compel_denomination is on, it also hides the denomination toggle and
 * switches denomination on in the view model. The remaining handlers trim the toolbar template,
 * stop touch over-scroll from reaching the parent, and switch denomination off on uncheck for
 * TimeStampingViewModel only.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for NumpadForTimeStampingView.xaml
    /// </summary>
    public partial class NumpadForTimeStampingView : UserControl
    {
        public NumpadForTimeStampingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs from Loaded, so a DataContext swapped in later is not subscribed until the control
        /// loads again.
        /// </summary>
        private void SubscribeToViewModelEvents()
        {
            // Subscribe to events based on the current ViewModel type
            if (DataContext is TimeStampingViewModel timeStampingViewModel)
            {
                // Removing before adding keeps a repeated Loaded from attaching the handler twice.
                timeStampingViewModel.RequestCodeBehideToUpdate -= OnRequestCodeBehideToUpdate;
                timeStampingViewModel.RequestCodeBehideToUpdate += OnRequestCodeBehideToUpdate;
            }
            else if (DataContext is CloseTimeStampingViewModel closeTimeStampingViewModel)
            {
                closeTimeStampingViewModel.RequestCodeBehideToUpdate -= OnRequestCodeBehideToUpdate;
                closeTimeStampingViewModel.RequestCodeBehideToUpdate += OnRequestCodeBehideToUpdate;
            }
        }

        private void OnRequestCodeBehideToUpdate()
        {
            // The overlay is hidden first for either view model type, even when a later check
            // returns early.
            LoadingOverlay.Visibility = Visibility.Hidden;
            // Handle the separate logic for each ViewModel
            if (DataContext is TimeStampingViewModel)
            {
                var vm = DataContext as TimeStampingViewModel;
                if (vm is null) return;
                if (vm.ShopSetting.enable_compel_denomination)
                {
                    DenominationToggleButton.Visibility = Visibility.Hidden;
                    vm.EnableDenomination(true);  // Specific behavior for TimeStampingViewModel
                }
            }
            else if (DataContext is CloseTimeStampingViewModel)
            {
                var vm = DataContext as CloseTimeStampingViewModel;
                if (vm is null) return;
                // With no shop setting loaded, the toggle and denomination state stay as they are.
                if (vm.ShopSetting is null) return;
                if (vm.ShopSetting.enable_compel_denomination)
                {
                    DenominationToggleButton.Visibility = Visibility.Hidden;
                    vm.EnableDenomination(true);  // Specific behavior for CloseTimeStampingViewModel
                }
            }
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;
            // These names are parts of the ToolBar template. The null checks skip any part the
            // current template lacks.
            FrameworkElement overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            FrameworkElement mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness(0);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Initialize focus and subscribe to events
            Keyboard.Focus(SubmitTimeStampingButton);
            // Runs after focus is set, so the handler is in place before the view model raises its
            // update event.
            SubscribeToViewModelEvents();
        }

        private void DenominationListView_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true; // Prevent parent scrolling
        }

        private void OnUnCheckedDoneminationCheckbox(object sender, RoutedEventArgs e)
        {
            if (DataContext is TimeStampingViewModel)
            {
                var vm = DataContext as TimeStampingViewModel;
                if (vm is null) return;
                // Only TimeStampingViewModel reacts to unchecking; for CloseTimeStampingViewModel
                // the handler does nothing.
                vm.EnableDenomination(false);  // Specific behavior for TimeStampingViewModel
            }
        }
    }


}
