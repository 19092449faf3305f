/*
 * On load, gives a view model a reference to this control, so that the view model can reach the
 * rendered template. This happens for the three view model types checked below; any other
 * DataContext type gets no reference.
 */
using System.Windows;
using System.Windows.Controls;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for QRCodeEMenuDynamicTemplateView.xaml
    /// </summary>
    public partial class QRCodeEMenuDynamicTemplateView : UserControl
    {
        public QRCodeEMenuDynamicTemplateView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs on Loaded, so the DataContext must be set by then. If Loaded fires again, the field
        /// is reassigned to the same control.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Register Binding
            if (this.DataContext is SettingNameRestaurantTableViewModel)
            {
                var vm = this.DataContext as SettingNameRestaurantTableViewModel;
                if (vm == null)
                    return;
                vm._QRCodeEMenuDynamicTemplateView = this;
            }
            else if (this.DataContext is ShopTabsViewModel)
            {
                var vm = this.DataContext as ShopTabsViewModel;
                if (vm == null)
                    return;
                vm._QRCodeEMenuDynamicTemplateView = this;
            }
            else if (this.DataContext is RestaurantViewModel)
            {
                var vm = this.DataContext as RestaurantViewModel;
                if (vm == null)
                    return;
                vm._QRCodeEMenuDynamicTemplateView = this;
            }
        }
    }
}
