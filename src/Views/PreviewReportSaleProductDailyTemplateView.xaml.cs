using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// On-screen preview of the daily product sales report (ReportSaleProductDailyViewModel).
    /// </summary>
    public partial class PreviewReportSaleProductDailyTemplateView : UserControl
    {
        public PreviewReportSaleProductDailyTemplateView()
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
                reportSaleProductDailyViewModel._PreviewReportSaleProductDailyView = this;
            }
        }
    }
}
