using solbeto.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    public partial class StaffInOrderView : UserControl
    {
        public StaffInOrderView()
        {
            InitializeComponent();
        }

        private void StaffInOrderView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (this.DataContext is StaffInOrderViewModel)
            {
                var viewModel = this.DataContext as StaffInOrderViewModel;
                if (viewModel == null) return;

                viewModel.KeyDownEventHandler(e);
            }
        }
    }
}
