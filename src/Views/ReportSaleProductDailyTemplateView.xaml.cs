using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Daily product sales report page that ReportSaleProductDailyViewModel prints.
    /// </summary>
    public partial class ReportSaleProductDailyTemplateView : UserControl
    {
        public ReportSaleProductDailyTemplateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gives the view model a reference to this view; it captures "RootReceipt" from it.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ViewModels.ReportSaleProductDailyViewModel reportSaleProductDailyViewModel)
            {
                reportSaleProductDailyViewModel._ReportSaleProductDailyView = this;
            }
        }
    }
}
