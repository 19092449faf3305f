/*
 * Receipt test template view that, once loaded with a PrinterSettingsViewModel as its data
 * context, stores itself in that view model's _ReceiptTestTemplateView field; other data contexts
 * are ignored.
 */
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ReceiptTestTemplateView.xaml
    /// </summary>
    public partial class ReceiptTestTemplateView : UserControl
    {
        public ReceiptTestTemplateView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is ViewModels.PrinterSettingsViewModel)
            {
                var model = DataContext as ViewModels.PrinterSettingsViewModel;
                if (model == null)
                {
                    return;
                }

                model._ReceiptTestTemplateView = this;
            }
        }
    }
}
