using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using solbeto.ViewModels;

namespace solbeto.Views
{
    public partial class NumpadForCreditSaleView : UserControl
    {
        public Window window { get; set; }

        public NumpadForCreditSaleView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            window = Window.GetWindow((UserControl)sender);
            // Closing is hooked so a close can be vetoed while a payment is still pending.
            window.Closing += NumpadForCreditSaleView_Closing;
        }

        /// <summary>
        /// The branch order sets priority: a dialog already open, then a Beam QR charge that is
        /// live or held as paid, then a Kbank QR code that cannot close yet, then any running EDC
        /// timeout. Every veto sets IsShowingConfirmClose before showing the dialog. Repeated close
        /// attempts then hit the first branch and are swallowed without opening a second dialog. If
        /// DataContext is not a NumpadForCreditSaleViewModel, the close is never vetoed.
        /// </summary>
        private void NumpadForCreditSaleView_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is NumpadForCreditSaleViewModel vm)
            {
                if (vm.IsShowingConfirmClose)
                {
                    e.Cancel = true;
                    return;
                }
                else if (vm.HasBeamToRelease)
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
                else if (vm.remainingEDCTimeout > 0 || !vm.CanCloseDialogForEDC)
                {
                    e.Cancel = true;
                    vm.IsShowingConfirmClose = true;
                    vm.ShowConfirmCloseDialog("EDC");
                }
                else
                {
                    e.Cancel = false;
                }
            }
        }
    }
}
