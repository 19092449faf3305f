/*
 * Code-behind for a transaction list view. It sets the font from settings, scrolls by the raw
 * wheel delta, and routes both the checkbox and a clickable element to one view-model toggle for
 * hiding zero-price orders. On load it takes keyboard focus.
 */
using Microsoft.Win32;
using LibVLCSharp.Shared;
using solbeto.ViewModels;
using solbeto.Views;
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace solbeto.Views
{
    public partial class TransactionHistoryView : UserControl
    {
        public Window window { get; set; }

        public TransactionHistoryView()
        {
            InitializeComponent();
            // Font family name comes from settings and is looked up in the Fonts folder embedded
            // in the OBLAREX assembly.
            this.FontFamily = new FontFamily(new Uri($"pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Properties.Settings.Default.FontFamily}");
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // A positive Delta means the wheel rolled away from the user, so +120 moves the offset
            // up by 120. Handling the event keeps the default scroll from also applying.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void ClickedHideZeroPriceOrderCheckBox(object sender, RoutedEventArgs e)
        {
            if (DataContext is TransactionHistoryViewModel viewModel)
            {
                viewModel.ToggleHideZeroPriceOrdersCommand.Execute();
                // After the toggle, the checked state is copied from the view model's flag, so the
                // box follows the model rather than its own click toggle.
                HideZeroPriceOrderCheckBox.IsChecked = viewModel.hideZeroPriceOrders;
            }
        }

        private void ClickedHideZeroPriceOrderButton(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is TransactionHistoryViewModel viewModel)
            {
                viewModel.ToggleHideZeroPriceOrdersCommand.Execute();
                HideZeroPriceOrderCheckBox.IsChecked = viewModel.hideZeroPriceOrders;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            window = Window.GetWindow((UserControl)sender);

            this.Focusable = true;
            // Activation and focus are queued at Background priority so they run after loading
            // completes. window is null when the control has no host window.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                window?.Activate();
                Keyboard.Focus(this);
            }), DispatcherPriority.Background);
        }
    }
}
