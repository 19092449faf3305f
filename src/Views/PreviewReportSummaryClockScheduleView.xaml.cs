/*
 * When loaded, the view hands a reference to itself to its data context if that is a
 * TimeStampingViewModel or a ReportSaleProductDailyViewModel, so the view model can reach this
 * control directly. Any other data context leaves nothing registered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using solbeto.Helper;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PreviewReportSummaryClockScheduleView.xaml
    /// </summary>
    public partial class PreviewReportSummaryClockScheduleView : UserControl
    {
        
        public PreviewReportSummaryClockScheduleView()
        {
            InitializeComponent();
        }
       
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Only Loaded performs the registration, so a data context assigned after loading is
            // not linked until the control is loaded again. Repeated loads just reassign the same
            // reference.
            if (this.DataContext is ViewModels.TimeStampingViewModel)
            {
                var viemodel = this.DataContext as ViewModels.TimeStampingViewModel;
                if (viemodel != null)
                {
                    viemodel._PreviewReportSummaryClockScheduleView = this;
                }
            }
            else if (this.DataContext is ViewModels.ReportSaleProductDailyViewModel)
            {
                // This branch is reached only when the data context is not a
                // TimeStampingViewModel.
                var viemodel = this.DataContext as ViewModels.ReportSaleProductDailyViewModel;
                if (viemodel != null)
                {
                    viemodel._PreviewReportSummaryClockScheduleView = this;
                }
            }
        }
    }
}
