using solbeto.ViewModels;
using System.Windows;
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

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The view model moves focus to ConfirmButton after a staff member is picked.
            if (this.DataContext is StaffInOrderViewModel viewModel)
            {
                // Set only if the DataContext is a StaffInOrderViewModel when Loaded fires.
                viewModel.ConfirmButton = ConfirmButton;
            }
        }

        /// <summary>
        /// A tunnelling event, so the view model sees keys before the focused child handles them.
        /// </summary>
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
