using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using solbeto.ViewModels;

namespace solbeto.Views
{
    public partial class NumpadForQuickSaleView : UserControl
    {
        public System.Windows.Window window { get; set; }

        public NumpadForQuickSaleView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            window = Window.GetWindow((UserControl)sender);
            // Closing is hooked so a close can be vetoed while a Beam QR charge is still live.
            window.Closing += NumpadForQuickSaleView_Closing;
        }

        /// <summary>
        /// A dialog already open swallows the close. A live Beam QR charge vetoes it, sets
        /// IsShowingConfirmClose and shows the confirm dialog, so repeated close attempts hit the
        /// first branch. If DataContext is not a NumpadForQuickSaleViewModel, the close is never vetoed.
        /// </summary>
        private void NumpadForQuickSaleView_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is NumpadForQuickSaleViewModel)
            {
                var vm = DataContext as NumpadForQuickSaleViewModel;
                if (vm is null) return;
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
                else
                {
                    e.Cancel = false;
                }
            }
        }
    }
}
