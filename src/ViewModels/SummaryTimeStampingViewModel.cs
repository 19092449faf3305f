/*
 * Shows the totals of one clock schedule from values the caller passes into OnDialogOpened, and
 * can open a printable report of them. The displayed Summary is the schedule's sale plus its
 * rounding, while Round and AfterMoney are shown as received. PrintReceiptCommand opens the report
 * dialog with the same schedule and id, and CloseCommand closes this dialog with Cancel.
 */
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Reflection;
using static solbeto.Extensions.StringExtenstions;

namespace solbeto.ViewModels
{
    public class SummaryTimeStampingViewModel : BindableBase, IDialogAware
    {
        #region Attribute
        /// <summary>
        /// Used only to open the receipt report from this dialog.
        /// </summary>
        private readonly IDialogService _dialogService;

        private String _title = "";
        public String Title { get { return _title; } set { SetProperty(ref _title, value, "Title"); } }

        private SummaryClockSchedule _summaryClockSchedule;
        public SummaryClockSchedule SummaryClockSchedule { get { return _summaryClockSchedule; } set { SetProperty(ref _summaryClockSchedule, value, "SummaryClockSchedule"); } }

        private string _clockScheduleId;
        public string ClockScheduleId { get { return _clockScheduleId; } set { SetProperty(ref _clockScheduleId, value, "ClockScheduleId"); } }

        private int _round;
        public int Round { get { return _round; } set { SetProperty(ref _round, value, "Round"); } }

        private double _afterMoney;
        public double AfterMoney { get { return _afterMoney; } set { SetProperty(ref _afterMoney, value, "AfterMoney"); } }

        private double _summary;
        public double Summary { get { return _summary; } set { SetProperty(ref _summary, value, "Summary"); } }

        private Shop _shopSetting;
        public Shop ShopSetting { get { return _shopSetting; } set { SetProperty(ref _shopSetting, value, "ShopSetting"); } }

        #endregion

        public DelegateCommand PrintReceiptCommand => _printReceiptCommand ?? (_printReceiptCommand = new DelegateCommand(OnPrintReceipt));
        private DelegateCommand _printReceiptCommand;

        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));
        private DelegateCommand _closeCommand;


        #region Constructor
        public SummaryTimeStampingViewModel(
            IDialogService dialogService
            )
        {
            _dialogService = dialogService;
        }

        #endregion

        #region Func

        /// <summary>
        /// Opens "ReportSaleProductDailyView" in time-stamp mode with the current schedule and its
        /// id; the callback is empty, so this dialog stays open and the report's result is ignored.
        /// </summary>
        private void OnPrintReceipt()
        {
            DialogParameters dicParam = new DialogParameters();
            dicParam.Add("ReportType", "ReportTimeStamp");
            dicParam.Add("SummaryClockSchedule", SummaryClockSchedule);
            dicParam.Add("ClockScheduleId", ClockScheduleId);
            _dialogService.ShowDialogSafe("ReportSaleProductDailyView", dicParam, r =>
            {
            });
        }

        /// <summary>
        /// Closes with Cancel and no parameters, so this dialog returns no data.
        /// </summary>
        private void OnClose()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        #endregion

        public event Action<IDialogResult> RequestClose;

        #region DialogExtension
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        /// <summary>
        /// Every key is optional, and a missing key leaves its property at its previous value.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            if (parameters.ContainsKey("ShopSetting"))
            {
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
            }
            if (parameters.ContainsKey("SummaryClockSchedule"))
            {
                SummaryClockSchedule = parameters.GetValue<SummaryClockSchedule>("SummaryClockSchedule");
                // ClockScheduleId is read only when a schedule is supplied, so the caller has to
                // send the two together.
                ClockScheduleId = parameters.GetValue<string>("ClockScheduleId");
                // Adds sale and rounding through the helper, then converts the result to double;
                // for example, sale 1000 with rounding -0.25 gives 999.75.
                Summary = DecimalExtensions.ToDouble(DoubleExtension.Addition(SummaryClockSchedule.sale, SummaryClockSchedule.rounding));
            }
            // These keys are upper-case, unlike the others, and the caller's keys have to match
            // them exactly.
            if (parameters.ContainsKey("ROUND"))
            {
                Round = parameters.GetValue<int>("ROUND");
            }
            if (parameters.ContainsKey("MONEY"))
            {
                AfterMoney = parameters.GetValue<double>("MONEY");
            }
        }
        #endregion
    }
}
