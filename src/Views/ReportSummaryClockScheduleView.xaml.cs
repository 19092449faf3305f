/*
 * On load, the view registers itself with a ReportSaleProductDailyViewModel data context so that
 * view model can reach it; any other data context is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using solbeto.Helper;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ReportSummaryClockScheduleView.xaml
    /// </summary>
    public partial class ReportSummaryClockScheduleView : UserControl
    {
        
        public ReportSummaryClockScheduleView()
        {
            InitializeComponent();
        }

        private void UserControlLoaded(object sender, RoutedEventArgs e)
        {
            // Registration happens only in Loaded, so a data context set later is not linked until
            // the next load; repeated loads reassign the same reference.
            if (this.DataContext is ViewModels.ReportSaleProductDailyViewModel)
            {
                var viemodel = this.DataContext as ViewModels.ReportSaleProductDailyViewModel;
                if(viemodel != null)
                {
                    viemodel._ReportSummaryClockScheduleView = this;
                }
            }
        }
    }
}
