/*
 * Header control that hides its logo border on load when the header view model has no banner path.
 */
using System.Windows;
using System.Windows.Controls;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShopKioskHeaderView.xaml
    /// </summary>
    public partial class ShopKioskHeaderView : UserControl
    {
        public ShopKioskHeaderView()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ShopKioskHeaderViewModel)
            {
                var viewModel = this.DataContext as ShopKioskHeaderViewModel;
                // Evaluated once on load, so a BannerPath set later does not change the border's
                // visibility.
                OBLAREXLogoBorder.Visibility = string.IsNullOrEmpty(viewModel.BannerPath) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
