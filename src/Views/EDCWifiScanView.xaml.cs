using System.Windows;
using System.Windows.Controls;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// View for scanning and connecting terminal WiFi
    /// </summary>
    public partial class EDCWifiScanView : UserControl
    {
        public EDCWifiScanView()
        {
            InitializeComponent();
        }

        private void EDCWifiScanView_Loaded(object sender, RoutedEventArgs e)
        {
            // Start scanning when view is loaded
            if (DataContext is EDCWifiScanViewModel viewModel)
            {
                // Scanning starts only when the DataContext is the scan view model. Otherwise
                // loading does nothing.
                viewModel.StartInitialScan();
            }
        }

        private void EDCWifiScanView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancel any pending operations when view is unloaded
            if (DataContext is EDCWifiScanViewModel viewModel)
            {
                // Loaded and Unloaded can fire again when the view is reattached, so a cancelled
                // scan may start again on the next load.
                viewModel.Cancel();
            }
        }
    }
}
