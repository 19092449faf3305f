/*
 * Runs the refund dialog's window. On load it takes the hosting window and caps RefundFormGrid's
 * height at the screen's working area minus an 80-unit margin. It recenters the window on every
 * size change and guards closing with the view model's state. Through the Debounce extension, with
 * a 1.5-second interval, it adds an EDC loading overlay bound to the view model through the
 * inherited DataContext. Cancel closes the window, so the same closing checks apply.
 */
using solbeto.Extensions;
using solbeto.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace solbeto.Views
{
    public partial class RefundBillDialogView : UserControl
    {
        private const double SCREEN_MARGIN = 80;

        private Window window;

        public RefundBillDialogView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(
                new Uri("pack://application:,,,/OBLAREX;component"),
                "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private readonly DispatcherTimer deboundInitData = new DispatcherTimer();

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            //this window will: set to center screen mode (Windows/Laptop Only)
            window = Window.GetWindow((UserControl)sender);
            window.Closing += Window_Closing;
            window.SizeChanged += Window_SizeChanged;

            var screen = WpfScreenHelper.Screen.FromWindow(window);
            if (screen != null)
            {
                // Example: a working area 1040 units high gives MaxHeight 960, leaving the 80-unit
                // margin.
                RefundFormGrid.MaxHeight = screen.WpfWorkingArea.Height - SCREEN_MARGIN;
            }

            deboundInitData.Debounce(() =>
            {
                // Add EDC loading overlay
                var edcLoading = new EDCLoadingView();
                edcLoading.TitleText = "VOIDING BILL";
                edcLoading.TitleTextLocal = "ขั้นตอนการยกเลิกบิล";
                edcLoading.InstructionText = "Void at EDC and Press ";
                edcLoading.InstructionTextLocal = "ยกเลิกรายการที่เครื่อง EDC แล้วกดปุ่ม ";
                edcLoading.IsVoidMode = true;
                edcLoading.SetBinding(EDCLoadingView.PaymentAmountProperty, new System.Windows.Data.Binding("VoidAmount"));
                edcLoading.SetBinding(EDCLoadingView.IsCloudVoidProperty, new System.Windows.Data.Binding("isCloudVoid"));

                // isLoading drives the overlay's visibility through BooleanToVisibilityConverter,
                // and the second setter places it in row 1 of RefundBillGrid.
                Style edcVisibility = new Style(typeof(EDCLoadingView));
                edcVisibility.Setters.Add(new Setter
                {
                    Property = EDCLoadingView.VisibilityProperty,
                    Value = new System.Windows.Data.Binding
                    {
                        Path = new PropertyPath("isLoading"),
                        Converter = new BooleanToVisibilityConverter()
                    }
                });
                edcVisibility.Setters.Add(new Setter
                {
                    Property = Grid.RowProperty,
                    Value = 1
                });
                edcLoading.Style = edcVisibility;
                RefundBillGrid.Children.Add(edcLoading);

            }, TimeSpan.FromSeconds(1.5));
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // The null check covers a click that comes before OnLoaded has stored the window;
            // Close then raises Closing, which may cancel it.
            window?.Close();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CenterWindow();
        }
        private void CenterWindow()
        {
            if (window == null) return;

            var screen = WpfScreenHelper.Screen.FromWindow(window);
            if (screen == null) return;

            var workingArea = screen.WpfWorkingArea;
            double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            // Half of the spare width and height goes on each side, floored at zero, so a window
            // larger than the working area aligns to its top-left corner.
            window.Left = workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2.0);
            window.Top = workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2.0);
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is RefundBillDialogViewModel viewModel)
            {
                // Checks run in order. An open prompt or IsCloseBlocked cancels silently. A
                // pending EDC timeout or a false CanCloseDialogForEDC cancels and opens the EDC
                // prompt. NeedConfirmCloseAfterVoid cancels and asks for confirmation after the
                // void. Otherwise e.Cancel is left as it came in.
                if (viewModel.IsShowingConfirmClose || viewModel.IsCloseBlocked)
                {
                    e.Cancel = true;
                    return;
                }
                else if (viewModel.remainingEDCTimeout > 0 || !viewModel.CanCloseDialogForEDC)
                {
                    e.Cancel = true;

                    // Raising the flag before the prompt makes repeated close attempts hit the
                    // first branch instead of stacking prompts.
                    viewModel.IsShowingConfirmClose = true;
                    viewModel.ShowConfirmCloseDialog("EDC");
                    return;
                }
                else if (viewModel.NeedConfirmCloseAfterVoid)
                {
                    e.Cancel = true;
                    viewModel.ShowConfirmCloseAfterVoid();
                    return;
                }
            }
        }

    }
}
