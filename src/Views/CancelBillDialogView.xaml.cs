/*
 * Runs the void-bill dialog's window. On load it focuses the confirm button, takes the hosting
 * window, recenters it whenever its size changes, and vetoes closing while the view model reports
 * an EDC step in progress. Through the Debounce extension, with a 1.5-second interval, it builds
 * an EDC loading overlay in code and places it in row 1 of CancelBillGrid. The overlay's amount,
 * cloud-void flag and visibility are bound to the view model. A text input handler rejects
 * non-digit characters.
 */
using solbeto.Extensions;
using solbeto.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace solbeto.Views
{
    public partial class CancelBillDialogView
    {
        public Window window { get; set; }

        DispatcherTimer deboundInitData = new DispatcherTimer();

        public CancelBillDialogView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(ConfirmCancelBillButton);

            //this window will:
            //set to center screen mode (Windows/Laptop Only)
            window = Window.GetWindow((UserControl)sender);
            window.Closing += Window_Closing;
            window.SizeChanged += Window_SizeChanged;

            deboundInitData.Debounce(() =>
            {


                var _edcLoading = new EDCLoadingView();
                _edcLoading.TitleText = "VOIDING BILL";
                _edcLoading.TitleTextLocal = "ขั้นตอนการยกเลิกบิล";
                _edcLoading.InstructionText = "Void at EDC and Press ";
                _edcLoading.InstructionTextLocal = "ยกเลิกรายการที่เครื่อง EDC แล้วกดปุ่ม ";
                _edcLoading.IsVoidMode = true;
                // These bindings give only a path, so they resolve against the overlay's inherited
                // DataContext once it joins CancelBillGrid.
                _edcLoading.SetBinding(EDCLoadingView.PaymentAmountProperty, new System.Windows.Data.Binding("VoidAmount"));
                _edcLoading.SetBinding(EDCLoadingView.IsCloudVoidProperty, new System.Windows.Data.Binding("isCloudVoid"));

                // A Style carries the visibility binding: through BooleanToVisibilityConverter,
                // isLoading true shows the overlay and false collapses it, and the second setter
                // puts it in grid row 1.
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
                _edcLoading.Style = edcVisibility;
                CancelBillGrid.Children.Add(_edcLoading);



            }, TimeSpan.FromSeconds(1.5));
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
            // Math.Max keeps a window larger than the working area from starting left of or above
            // it; e.g. a 1920-wide area and an 800-wide window give Left = area Left + 560.
            window.Left = workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2.0);
            window.Top = workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2.0);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is CancelBillDialogViewModel viewModel)
            {
                // Checks run in order: an open prompt cancels silently, and a pending EDC timeout
                // or a false CanCloseDialogForEDC cancels and opens the EDC prompt. Otherwise the
                // close is allowed, and if DataContext is not this view model, e.Cancel is left
                // unchanged.
                if (viewModel.IsShowingConfirmClose)
                {
                    e.Cancel = true;
                    return;
                }
                else if (viewModel.remainingEDCTimeout > 0 || !viewModel.CanCloseDialogForEDC)
                {
                    e.Cancel = true;

                    // Raising the flag before showing the prompt makes further close attempts
                    // cancel through the first branch instead of opening another prompt.
                    viewModel.IsShowingConfirmClose = true;
                    viewModel.ShowConfirmCloseDialog("EDC");
                    return;
                }

                e.Cancel = false;
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            // Handled set to true discards the typed text, so any input containing a non-digit is
            // blocked.
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
