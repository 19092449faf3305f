/*
 * Hands the view's lifetime to its view model: both handlers act only when the DataContext is a
 * PrinterScanViewModel and otherwise do nothing.
 */
using solbeto.Helper;
using solbeto.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// PrinterScanView starts a printer scan when loaded and cancels it when unloaded.
    /// </summary>
    public partial class PrinterScanView : UserControl
    {
        public PrinterScanView()
        {
            InitializeComponent();
        }

        private void PrinterScanView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is PrinterScanViewModel viewModel) viewModel.StartInitialScan();
        }

        private void PrinterScanView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded also fires when the view leaves the visual tree or its window closes, so
            // the scan stops with it.
            if (this.DataContext is PrinterScanViewModel viewModel) viewModel.Cancel();
        }
    }
}
