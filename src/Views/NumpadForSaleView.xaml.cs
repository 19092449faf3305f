/*
 * Hosts the sale numpad, changes its hosting window for kiosk mode, adds an EDC loading overlay in
 * code, and blocks the window from closing while a payment is still pending. Loaded captures the
 * parent window and hooks its Closing event. In kiosk mode it makes the window borderless and
 * maximized, with a white rounded card and a back button. After the timer's Debounce call with a
 * 1.5-second interval, it builds an EDCLoadingView and appends it to NumpadForSaleGrid. Closing
 * checks NumpadForSaleViewModel state in a fixed order, cancels the close and asks the view model
 * for a confirmation dialog matching the payment in progress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.ComponentModel;
using solbeto.ViewModels;
using System.Windows.Threading;
using solbeto.Helper;
using solbeto.Extensions;
using static solbeto.Helper.HomeView.Enum;
using solbeto.Properties;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for NumpadForSaleView.xaml
    /// </summary>
    public partial class NumpadForSaleView : UserControl
    {
        /// <summary>
        /// The window hosting this control, captured on Loaded and used to change its chrome and
        /// watch its Closing event.
        /// </summary>
        public System.Windows.Window window { get; set; }
        /// <summary>
        /// Used only as the timer behind the Debounce call that adds the loading overlay.
        /// </summary>
        private DispatcherTimer deboundInitData = new DispatcherTimer();

        public NumpadForSaleView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            window = Window.GetWindow((UserControl)sender);
            // A handler is added on each Loaded, so the control must be loaded before Closing is
            // watched at all.
            window.Closing += NumpadForSaleView_Closing;

            if (Helper.Utility.Instance.isKioskMode)
            {
                // Configure window
                window.WindowStyle = WindowStyle.None;
                // These steps come after WindowStyle so the window fills the screen with no border
                // or resize grip.
                window.ResizeMode = ResizeMode.NoResize;
                window.SizeToContent = SizeToContent.Manual;
                window.WindowState = WindowState.Maximized;

                // White background
                RootLayoutGrid.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));

                // Show back button
                KioskBackButton.Visibility = Visibility.Visible;

                // Configure KioskCard with white background and rounded corners
                KioskCard.Background = new SolidColorBrush(Colors.White);
                KioskCard.CornerRadius = new CornerRadius(16);
                KioskCard.Padding = new Thickness(16);
            }

            // Built in code rather than XAML. The style's bindings have no Source, so they resolve
            // against the DataContext the view inherits once added to the grid.
            deboundInitData.Debounce(() =>
            {
                var view = new EDCLoadingView();
                var style = new Style(typeof(EDCLoadingView));
                // isLoading true shows the overlay; false collapses it through
                // BooleanToVisibilityConverter.
                style.Setters.Add(new Setter
                {
                    Property = VisibilityProperty,
                    Value = new Binding
                    {
                        Path = new PropertyPath("isLoading"),
                        Converter = new BooleanToVisibilityConverter()
                    }
                });
                // Places the overlay in row 1 of NumpadForSaleGrid.
                style.Setters.Add(new Setter
                {
                    Property = Grid.RowProperty,
                    Value = 1
                });
                // Feeds the view model's EDCPaymentAmount into the overlay's own PaymentAmount
                // dependency property.
                style.Setters.Add(new Setter
                {
                    Property = EDCLoadingView.PaymentAmountProperty,
                    Value = new Binding
                    {
                        Path = new PropertyPath("EDCPaymentAmount")
                    }
                });
                view.Style = style;


                NumpadForSaleGrid.Children.Add(view);
            }, TimeSpan.FromSeconds(1.5));
        }

        private void NumpadForSaleView_Closing(object sender, CancelEventArgs e)
        {
            // With any other DataContext, e.Cancel is left as it arrived and the close goes ahead.
            if (DataContext is NumpadForSaleViewModel)
            {
                var vm = DataContext as NumpadForSaleViewModel;
                if (vm is null) return;
                // A dialog is already up, so the close is cancelled without opening a second one.
                if (vm.IsShowingConfirmClose)
                {
                    e.Cancel = true;
                    return;
                }
                else if (vm.BeamQr != null && vm.BeamQr.HasLiveCharge)
                {
                    e.Cancel = true;
                    vm.IsShowingConfirmClose = true;
                    vm.ShowConfirmCloseDialog("QRCodeBeam");
                }
                else if (!string.IsNullOrWhiteSpace(vm.LatestKbankQRCode) && !vm.CanCloseDialogForQRKbank)
                {
                    e.Cancel = true;
                    vm.IsShowingConfirmClose = true;
                    vm.ShowConfirmCloseDialog("QRCodeKbank");
                }
                else if (vm.SelectedPaymentType == EnumPaymentType.EDC && !vm.CanCloseDialogForEDC)        
                {
                    e.Cancel = true;
                    vm.IsShowingConfirmClose = true;
                    vm.ShowConfirmCloseDialog("EDCManual");
                }
                else if (vm.remainingEDCTimeout > 0 || !vm.CanCloseDialogForEDC)
                {
                    e.Cancel = true;
                    vm.IsShowingConfirmClose = true;
                    vm.ShowConfirmCloseDialog("EDC");
                }
                else
                {
                    // The window closes only when no payment check matched.
                    e.Cancel = false;
                }
            }
        }

    }
}
