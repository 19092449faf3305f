/*
 * Backs a dialog that previews a clock-schedule summary as a receipt sized for the default
 * printer. The constructor creates a RealmManager and a one-second DispatcherTimer that keeps
 * ReceiptDateTime current; OnDialogOpened starts the timer and OnDialogClosed stops it. On
 * opening, the dialog reads settings from Utility, the shop from Realm and the printer list from
 * SQLite, and picks the enabled default printer. It sizes the receipt through SetupReceipt, then
 * reads the SummaryClockSchedule parameter to derive the shop name and two totals. Escape closes
 * the dialog with Cancel through KeyDownEventHandler.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class ReportSummaryClockScheduleViewModel : BindableBase, IDialogAware
    {

        #region Property

        /// <summary>
        /// Created in the constructor rather than injected; OnDialogOpened reads the shop setting
        /// through it.
        /// </summary>
        private readonly RealmManager _realmManager;

        private string _title = "";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private SummaryClockSchedule _summaryClockSchedule;
        public SummaryClockSchedule SummaryClockSchedule
        {
            get { return _summaryClockSchedule; }
            set { SetProperty(ref _summaryClockSchedule, value); }
        }

        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private string _shopName;
        public string ShopName
        {
            get { return _shopName; }
            set { SetProperty(ref _shopName, value); }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private double _netTotal;
        public double NetTotal
        {
            get { return _netTotal; }
            set { SetProperty(ref _netTotal, value); }
        }

        private double _saleTotal;
        public double SaleTotal
        {
            get { return _saleTotal; }
            set { SetProperty(ref _saleTotal, value); }
        }

        private int _receiptWidth;

        public int ReceiptWidth
        {
            get { return _receiptWidth; }
            set { SetProperty(ref _receiptWidth, value); }
        }

        private int _printerType;

        public int PrinterType
        {
            get { return _printerType; }
            set { SetProperty(ref _printerType, value); }
        }

        private int _printWidth;

        public int PrintWidth
        {
            get { return _printWidth; }
            set { SetProperty(ref _printWidth, value); }
        }

        private double _receiptFontSize;

        public double ReceiptFontSize
        {
            get { return _receiptFontSize; }
            set { SetProperty(ref _receiptFontSize, value); }
        }

        private double _receiptSummaryFontSize;

        public double ReceiptSummaryFontSize
        {
            get { return _receiptSummaryFontSize; }
            set { SetProperty(ref _receiptSummaryFontSize, value); }
        }

        /// <summary>
        /// Created on the dispatcher of the thread that runs the constructor, so its ticks run on
        /// that thread; OnDialogOpened and OnDialogClosed start and stop it.
        /// </summary>
        private DispatcherTimer timer;

        private string _receiptDateTime;

        public string ReceiptDateTime
        {
            get { return _receiptDateTime; }
            set { SetProperty(ref _receiptDateTime, value); }
        }

        private int _whiteSpaceFooterReceipt;

        public int WhiteSpaceFooterReceipt
        {
            get { return _whiteSpaceFooterReceipt; }
            set { SetProperty(ref _whiteSpaceFooterReceipt, value); }
        }

        private int _whiteSpaceHeaderReceipt;

        public int WhiteSpaceHeaderReceipt
        {
            get { return _whiteSpaceHeaderReceipt; }
            set { SetProperty(ref _whiteSpaceHeaderReceipt, value); }
        }

        private Printer _selectedPrinter;

        public Printer SelectedPrinter
        {
            get { return _selectedPrinter; }
            set { SetProperty(ref _selectedPrinter, value); }
        }

        #endregion

        #region Constructor

        public ReportSummaryClockScheduleViewModel()
        {
            _realmManager = new RealmManager();
            DispatcherTimerReceiptDateTime();
        }

        #endregion

        #region Commands

        #endregion

        #region Method

        private void DispatcherTimerReceiptDateTime()
        {
            // Fires every second at Background priority; setting IsEnabled starts it at once, so
            // ReceiptDateTime begins updating before the dialog opens.
            timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background, ReceiptDateTime_Tick, Dispatcher.CurrentDispatcher);
            timer.IsEnabled = true;
        }

        private void ReceiptDateTime_Tick(object sender, EventArgs e)
        {
            // Formats with the en-US culture so the text does not depend on the machine's current
            // culture.
            ReceiptDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Derives the on-screen receipt width and font sizes from SelectedPrinter, which must be
        /// set first. Printer types 0 and 3 get fixed sizes: PrintWidth 0 gives width 360 with
        /// fonts 19 and 25, and any other PrintWidth gives 720 with 34 and 40. Other types get
        /// fonts 10 and 15, or 13 and 19, and take the width from PrintScaleAllDevice. Both fonts
        /// are then multiplied by FontSizeScale; for example, type 0 with PrintWidth 0 and scale
        /// 1.5 gives 28.5 and 37.5.
        /// </summary>
        private void SetupReceipt()
        {
            try
            {
                PrintWidth = SelectedPrinter.PrintWidth;
                WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt;
                WhiteSpaceHeaderReceipt = SelectedPrinter.WhiteSpaceHeaderReceipt;
                PrinterType = SelectedPrinter.PrinterType;
                if (PrinterType == 0 || PrinterType == 3)
                {
                    if (PrintWidth == 0)
                    {
                        ReceiptWidth = 360;
                        ReceiptFontSize = 19;
                        ReceiptSummaryFontSize = 25;
                    }
                    else
                    {
                        ReceiptWidth = 720;
                        ReceiptFontSize = 34;
                        ReceiptSummaryFontSize = 40;
                    }
                }
                else
                {
                    if (PrintWidth == 0)
                    {
                        ReceiptFontSize = 10;
                        ReceiptSummaryFontSize = 15;
                    }
                    else
                    {
                        ReceiptFontSize = 13;
                        ReceiptSummaryFontSize = 19;
                    }
                    // int.Parse throws on a non-numeric PrintScaleAllDevice; the empty catch then
                    // leaves the font sizes just assigned unscaled and ReceiptWidth at its
                    // previous value.
                    ReceiptWidth = int.Parse(SelectedPrinter.PrintScaleAllDevice);
                }

                ReceiptFontSize = ReceiptFontSize * SelectedPrinter.FontSizeScale;
                ReceiptSummaryFontSize = ReceiptSummaryFontSize * SelectedPrinter.FontSizeScale;
            }
            catch (Exception)
            {
            }
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Only Escape is handled, and it closes the dialog as Cancel; every other key is ignored.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    OnCancel();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Sends an App Center event named after this view, with the given action under the
        /// EventAction key.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("ReportSummaryClockScheduleView", new Dictionary<string, string> { { "EventAction", eventAction } });
        }

        /// <summary>
        /// Sends the same event as SendTrackAnlytics, with the action fixed to "Navigate".
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("ReportSummaryClockScheduleView", new Dictionary<string, string> { { "EventAction", "Navigate" } });
        }

        #endregion

        #region Dialog

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // Stops the per-second updates; a later OnDialogOpened starts the same timer again.
            timer.Stop();
           
        }

        /// <summary>
        /// Because the method is async void, the caller cannot await it and the dialog can appear
        /// before the printer load finishes and the receipt is sized. Any exception inside the try
        /// is swallowed, which leaves every value set before the failure in place.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            timer.Start();

            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                ShopSetting = _realmManager.GetShopSetting();
                var printerDbList = await SQLiteHelper.Instance.GetPrinterAllAsync();
                // Takes the first printer that is both enabled and the default; when there is
                // none, a new Printer is used so that SetupReceipt still has an object to read.
                var selectedPrinterDb = printerDbList.Where(printer => printer.isEnablePrinter && printer.isDefault).FirstOrDefault();
                SelectedPrinter = selectedPrinterDb != null ? selectedPrinterDb : new Printer();
                SetupReceipt();

                // The totals below require this parameter. Without it on a first opening, the
                // exception goes to the empty catch, so ShopName is set but NetTotal, SaleTotal
                // and the analytics event are not.
                if (parameters.ContainsKey("SummaryClockSchedule"))
                {
                    SummaryClockSchedule = parameters.GetValue<SummaryClockSchedule>("SummaryClockSchedule");
                }

                var isRegisterVat = ShopSetting.register_vat;
                // VAT-registered shops show company_name; all others show name.
                ShopName = isRegisterVat ? ShopSetting.company_name : ShopSetting.name;
                NetTotal = SummaryClockSchedule.sale.Addition(SummaryClockSchedule.rounding).ToDouble();
                SaleTotal = SummaryClockSchedule.sale_exclude_cancel.Addition(SummaryClockSchedule.discount).ToDouble();
                // Sent only after every value above has been set, since an earlier exception skips
                // it.
                SendTrackNavigateAnlytics();

            }
            catch (Exception)
            {
                
            }
        }

        #endregion
    }
}
