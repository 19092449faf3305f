/*
 * On load, gives the view model a reference to this control when it is a
 * SettingNameRestaurantTableViewModel. Any other DataContext leaves the control unregistered.
 */
using System.Windows;
using System.Windows.Controls;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for QRCodeEMenuStaticTemplateView.xaml
    /// </summary>
    public partial class QRCodeEMenuStaticTemplateView : UserControl
    {
        public QRCodeEMenuStaticTemplateView()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Register Binding
            if (this.DataContext is SettingNameRestaurantTableViewModel)
            {
                var vm = this.DataContext as SettingNameRestaurantTableViewModel;
                if (vm == null)
                    return;
                vm._QRCodeEMenuStaticTemplateView = this;
            }
        }
    }
}
