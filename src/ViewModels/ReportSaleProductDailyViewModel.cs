/*
 * Shows a dialog that previews, prints and shares either a daily sales report or a clock-schedule
 * summary report, built from repository data and drawn through WPF template views. OnDialogOpened
 * reads the shared settings, the shop and the default printer. It then sets the receipt sizes for
 * that printer and a default date range, and calls OnLoadDataAsync. OnLoadDataAsync loads staff
 * and cash registers, then hands off to OnLoadReportSaleProductDaily or OnLoadSummaryClockSchedule
 * depending on whether ClockScheduleId is set. Those loaders fill the bound summary properties and
 * split the rows into PrintQueue pages of at most MAX_ITEM_PER_PAGE. Printing walks PrintQueue
 * page by page, lets the template re-render, captures it and sends it to a raw thermal printer or
 * through a print dialog.
 */
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Serilog;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;
using Serilog.Exceptions.Destructurers;
using Serilog.Formatting.Json;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    /// <summary>
    /// A Prism dialog view model. Through IDialogAware, the dialog service calls OnDialogOpened
    /// with the opening parameters, and the view model closes itself by raising RequestClose.
    /// </summary>
    public class ReportSaleProductDailyViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Passed as the identifier to ShowAlertDialogWithForegroundAsync, so every alert from
        /// ShowAlertMessage opens in the dialog host registered under this name.
        /// </summary>
        private const string REPORT_SALE_PRODUCT_DAILY_DIALOG_HOST = "ReportSaleProductDailyDialogHost";
        private readonly IEventAggregator _ea;
        /// <summary>
        /// Constructed here instead of being injected. OnDialogOpened reads the shop setting from
        /// it.
        /// </summary>
        private readonly RealmManager _realmManager;
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Built in the constructor. Every catch block in this class writes its exception here
        /// before showing an alert.
        /// </summary>
        private Serilog.Core.Logger _logError;

        /// <summary>
        /// OnPrintReportList passes this timer to the Debounce extension with a 300 ms interval.
        /// Its own interval and tick handler are not set anywhere in this class.
        /// </summary>
        private DispatcherTimer debounceEvent = new DispatcherTimer();

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private bool _isLoading;
        /// <summary>
        /// ShowLoading sets this to true and HideLoading sets it to false. Each loader clears it on
        /// its success path, its empty path and in its catch block.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        /// <summary>
        /// Page size used for PrintQueue. For example, 65 rows become pages of 30, 30 and 5, and
        /// exactly 60 rows become two full pages.
        /// </summary>
        private const int MAX_ITEM_PER_PAGE = 30;
        private int _currentPage;
        /// <summary>
        /// The 1-based page number that the print template shows. The paged print loop sets it per
        /// page, while share and single-page print set it to 1.
        /// </summary>
        public int CurrentPage
        {
            get { return _currentPage; }
            set { SetProperty(ref _currentPage, value); }
        }

        private int _pageSize;
        /// <summary>
        /// The number of entries in PrintQueue, assigned each time a loader rebuilds the queue.
        /// </summary>
        public int PageSize
        {
            get { return _pageSize; }
            set { SetProperty(ref _pageSize, value); }
        }

        private bool _isFirstPage;
        /// <summary>
        /// Page-position flag for the print template. A one-page print sets both this flag and
        /// isLastPage to true.
        /// </summary>
        public bool isFirstPage
        {
            get { return _isFirstPage; }
            set { SetProperty(ref _isFirstPage, value); }
        }

        private bool _isLastPage;
        public bool isLastPage
        {
            get { return _isLastPage; }
            set { SetProperty(ref _isLastPage, value); }
        }

        /// <summary>
        /// Report rows split into pages of at most MAX_ITEM_PER_PAGE, one entry per printed page.
        /// The loaders clear and refill this same List in place. Because it is a plain List and
        /// SetProperty only runs when the list is first assigned, bindings get no change notice
        /// when its contents change.
        /// </summary>
        private List<List<ReportSaleProduct>> _printQueue;
        public List<List<ReportSaleProduct>> PrintQueue
        {
            get { return _printQueue; }
            set { SetProperty(ref _printQueue, value); }
        }

        /// <summary>
        /// The full, unpaged row list shown by the preview views. The share path rebuilds it and
        /// captures the preview from it.
        /// </summary>
        private ObservableCollection<ReportSaleProduct> _previewReportSaleProductList;
        public ObservableCollection<ReportSaleProduct> PreviewReportSaleProductList
        {
            get { return _previewReportSaleProductList; }
            set { SetProperty(ref _previewReportSaleProductList, value); }
        }

        private ObservableCollection<ReportSaleProduct> _reportSaleProductList;
        /// <summary>
        /// Rows of the page currently being printed. OnPrintReportList replaces this with each
        /// PrintQueue entry before capturing the template.
        /// </summary>
        public ObservableCollection<ReportSaleProduct> ReportSaleProductList
        {
            get { return _reportSaleProductList; }
            set { SetProperty(ref _reportSaleProductList, value); }
        }

        private SummaryReport _summary;
        /// <summary>
        /// The daily summary returned with the report rows. It is set to null when a daily load
        /// succeeds but finds no rows.
        /// </summary>
        public SummaryReport Summary
        {
            get { return _summary; }
            set { SetProperty(ref _summary, value); }
        }

        private double _summarySale;
        /// <summary>
        /// Sale plus rounding, computed with the Addition extension in
        /// SetSummaryDataForReportSaleDaily. The clock-schedule report holds the same sum in
        /// NetTotal instead.
        /// </summary>
        public double SummarySale
        {
            get { return _summarySale; }
            set { SetProperty(ref _summarySale, value); }
        }

        private double _summarySellOnCredit;
        public double SummarySellOnCredit
        {
            get { return _summarySellOnCredit; }
            set { SetProperty(ref _summarySellOnCredit, value); }
        }

        private double _summaryShopee;
        public double SummaryShopee
        {
            get { return _summaryShopee; }
            set { SetProperty(ref _summaryShopee, value); }
        }

        private double _summaryLazada;
        public double SummaryLazada
        {
            get { return _summaryLazada; }
            set { SetProperty(ref _summaryLazada, value); }
        }

        private double _summaryTiktok;
        public double SummaryTiktok
        {
            get { return _summaryTiktok; }
            set { SetProperty(ref _summaryTiktok, value); }
        }

        private double _summaryTapToPay;
        public double SummaryTapToPay
        {
            get { return _summaryTapToPay; }
            set { SetProperty(ref _summaryTapToPay, value); }
        }

        private double _summaryFoodDelivery;
        public double SummaryFoodDelivery
        {
            get { return _summaryFoodDelivery; }
            set { SetProperty(ref _summaryFoodDelivery, value); }
        }

        /// <summary>
        /// A filtered copy of the food delivery list from the current summary. It is rebuilt
        /// whenever the hide-zero option changes or a summary is loaded.
        /// </summary>
        private ObservableCollection<SummaryFoodDeliveryPayment> _summaryFoodDeliveryList;
        public ObservableCollection<SummaryFoodDeliveryPayment> SummaryFoodDeliveryList
        {
            get { return _summaryFoodDeliveryList; }
            set { SetProperty(ref _summaryFoodDeliveryList, value); }
        }

        private double _summaryEDC;
        public double SummaryEDC
        {
            get { return _summaryEDC; }
            set { SetProperty(ref _summaryEDC, value); }
        }

        private ObservableCollection<SummaryEDCPayment> _summaryEDCList;
        /// <summary>
        /// A filtered copy of the EDC payment list, rebuilt under the same rules as
        /// SummaryFoodDeliveryList.
        /// </summary>
        public ObservableCollection<SummaryEDCPayment> SummaryEDCList
        {
            get { return _summaryEDCList; }
            set { SetProperty(ref _summaryEDCList, value); }
        }

        private double _summaryCash;
        public double SummaryCash
        {
            get { return _summaryCash; }
            set { SetProperty(ref _summaryCash, value); }
        }

        private double _summaryTransfer;
        public double SummaryTransfer
        {
            get { return _summaryTransfer; }
            set { SetProperty(ref _summaryTransfer, value); }
        }

        private double _summaryQRCode;
        public double SummaryQRCode
        {
            get { return _summaryQRCode; }
            set { SetProperty(ref _summaryQRCode, value); }
        }

        private double _summaryQRCodeKbank;
        public double SummaryQRCodeKbank
        {
            get { return _summaryQRCodeKbank; }
            set { SetProperty(ref _summaryQRCodeKbank, value); }
        }

        private double _summaryQRBeam;
        public double SummaryQRBeam
        {
            get { return _summaryQRBeam; }
            set { SetProperty(ref _summaryQRBeam, value); }
        }

        private double _summaryOnlinePayment;
        public double SummaryOnlinePayment
        {
            get { return _summaryOnlinePayment; }
            set { SetProperty(ref _summaryOnlinePayment, value); }
        }

        private ObservableCollection<SummaryOnlinePayment> _summaryOnlineList;
        /// <summary>
        /// A filtered copy of the online payment list, rebuilt under the same rules as
        /// SummaryFoodDeliveryList.
        /// </summary>
        public ObservableCollection<SummaryOnlinePayment> SummaryOnlineList
        {
            get { return _summaryOnlineList; }
            set { SetProperty(ref _summaryOnlineList, value); }
        }

        private double _summaryCredit;
        public double SummaryCredit
        {
            get { return _summaryCredit; }
            set { SetProperty(ref _summaryCredit, value); }
        }


        private double _summaryDebit;
        public double SummaryDebit
        {
            get { return _summaryDebit; }
            set { SetProperty(ref _summaryDebit, value); }
        }

        private double _summaryDiscount;
        public double SummaryDiscount
        {
            get { return _summaryDiscount; }
            set { SetProperty(ref _summaryDiscount, value); }
        }

        private double _summaryRounding;
        public double SummaryRounding
        {
            get { return _summaryRounding; }
            set { SetProperty(ref _summaryRounding, value); }
        }

        private double _summaryCancel;
        public double SummaryCancel
        {
            get { return _summaryCancel; }
            set { SetProperty(ref _summaryCancel, value); }
        }

        private double _summaryExcludeCancel;
        /// <summary>
        /// sale_exclude_cancel plus discount. SaleTotal holds the same sum for the clock-schedule
        /// report.
        /// </summary>
        public double SummaryExcludeCancel
        {
            get { return _summaryExcludeCancel; }
            set { SetProperty(ref _summaryExcludeCancel, value); }
        }


        private string _reportDateDaily;
        /// <summary>
        /// EndDate formatted as dd/MM/yyyy with en-US culture, which is the day the report range
        /// ends on.
        /// </summary>
        public string ReportDateDaily
        {
            get { return _reportDateDaily; }
            set { SetProperty(ref _reportDateDaily, value); }
        }

        private Shop _shopSetting;
        /// <summary>
        /// Read from the Realm store in OnDialogOpened. The share path takes the notification
        /// token, the enable flag and the names from it.
        /// </summary>
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private int _receiptWidth;
        /// <summary>
        /// Render width of the print template: 360 or 720 for printer types 0 and 3, and otherwise
        /// the number parsed from PrintScaleAllDevice.
        /// </summary>
        public int ReceiptWidth
        {
            get { return _receiptWidth; }
            set { SetProperty(ref _receiptWidth, value); }
        }

        private double _previewHeaderImageSize;
        /// <summary>
        /// Header image width for the on-screen preview. It is always based on 360, so the preview
        /// width does not depend on the printer.
        /// </summary>
        public double PreviewHeaderImageSize
        {
            get { return _previewHeaderImageSize; }
            set { SetProperty(ref _previewHeaderImageSize, value); }
        }

        private double _headerImageSize;
        /// <summary>
        /// Header image width for printing, scaled from ReceiptWidth by the same ratio as the
        /// preview.
        /// </summary>
        public double HeaderImageSize
        {
            get { return _headerImageSize; }
            set { SetProperty(ref _headerImageSize, value); }
        }

        private int _printerType;
        /// <summary>
        /// Copied from SelectedPrinter. Types 0 and 3 take the bitmap-to-raw-printer path, and
        /// every other value takes the print dialog path.
        /// </summary>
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


        private string _fontWeight;
        public string FontWeight
        {
            get { return _fontWeight; }
            set { SetProperty(ref _fontWeight, value); }
        }


        private double _receiptFontSize;
        public double ReceiptFontSize
        {
            get { return _receiptFontSize; }
            set { SetProperty(ref _receiptFontSize, value); }
        }

        private double _subReceiptFontSize;
        public double SubReceiptFontSize
        {
            get { return _subReceiptFontSize; }
            set { SetProperty(ref _subReceiptFontSize, value); }
        }


        private double _receiptSummaryFontSize;
        public double ReceiptSummaryFontSize
        {
            get { return _receiptSummaryFontSize; }
            set { SetProperty(ref _receiptSummaryFontSize, value); }
        }

        private string _receiptDateTime;
        /// <summary>
        /// Clock text that ReceiptDateTime_Tick refreshes every second while the timer runs.
        /// </summary>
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

        private ReportSaleProductDailyTemplateView _reportSaleProductDailyView;
        /// <summary>
        /// Print template instance. This class only reads it, to find its element named RootReceipt
        /// for capture or printing. The other three view properties below are used the same way.
        /// </summary>
        public ReportSaleProductDailyTemplateView _ReportSaleProductDailyView
        {
            get { return _reportSaleProductDailyView; }
            set { SetProperty(ref _reportSaleProductDailyView, value); }
        }

        private PreviewReportSaleProductDailyTemplateView _previewReportSaleProductDailyView;
        public PreviewReportSaleProductDailyTemplateView _PreviewReportSaleProductDailyView
        {
            get { return _previewReportSaleProductDailyView; }
            set { SetProperty(ref _previewReportSaleProductDailyView, value); }
        }


        private ReportSummaryClockScheduleView _reportSummaryClockScheduleView;
        public ReportSummaryClockScheduleView _ReportSummaryClockScheduleView
        {
            get { return _reportSummaryClockScheduleView; }
            set { SetProperty(ref _reportSummaryClockScheduleView, value); }
        }

        private PreviewReportSummaryClockScheduleView _previewReportSummaryClockScheduleView;
        public PreviewReportSummaryClockScheduleView _PreviewReportSummaryClockScheduleView
        {
            get { return _previewReportSummaryClockScheduleView; }
            set { SetProperty(ref _previewReportSummaryClockScheduleView, value); }
        }

        private string _shopName;
        /// <summary>
        /// Holds the company name when the shop is VAT registered, and the shop name otherwise.
        /// </summary>
        public string ShopName
        {
            get { return _shopName; }
            set { SetProperty(ref _shopName, value); }
        }

        private string _reportType;
        /// <summary>
        /// Compared against "ReportTimeStamp" and "ReportSale". Any other value matches neither, so
        /// the share and hide-zero code skip their list updates, and printing falls back to the
        /// daily template.
        /// </summary>
        public string ReportType
        {
            get { return _reportType; }
            set { SetProperty(ref _reportType, value); }
        }

        private string _clockScheduleId;
        /// <summary>
        /// Non-null only when the dialog was opened with a ClockScheduleId parameter. When set, it
        /// switches loading and the isSaleRevenue reload to OnLoadSummaryClockSchedule.
        /// </summary>
        public string ClockScheduleId
        {
            get { return _clockScheduleId; }
            set { SetProperty(ref _clockScheduleId, value); }
        }

        private SummaryClockSchedule _summaryClockSchedule;
        /// <summary>
        /// Taken first from the dialog parameters, then replaced by the response of
        /// OnLoadSummaryClockSchedule. While it is null,
        /// SetUpProductItemOrCategoryItemListForReportTimestamp returns without doing anything.
        /// </summary>
        public SummaryClockSchedule SummaryClockSchedule
        {
            get { return _summaryClockSchedule; }
            set { SetProperty(ref _summaryClockSchedule, value); }
        }

        private double _netTotal;
        /// <summary>
        /// Sale plus rounding for the clock-schedule report. It is the counterpart of SummarySale.
        /// </summary>
        public double NetTotal
        {
            get { return _netTotal; }
            set { SetProperty(ref _netTotal, value); }
        }

        private double _saleTotal;
        /// <summary>
        /// sale_exclude_cancel plus discount for the clock-schedule report. It is the counterpart
        /// of SummaryExcludeCancel.
        /// </summary>
        public double SaleTotal
        {
            get { return _saleTotal; }
            set { SetProperty(ref _saleTotal, value); }
        }

        private ObservableCollection<CashRegister> _cashRegisterList = new ObservableCollection<CashRegister>();
        /// <summary>
        /// Cash registers from the repository, with a synthetic "ALL" entry inserted first by
        /// OnLoadDataAsync.
        /// </summary>
        public ObservableCollection<CashRegister> CashRegisterList
        {
            get { return _cashRegisterList; }
            set { SetProperty(ref _cashRegisterList, value); }
        }

        private CashRegister _selectedCashRegister = new CashRegister();
        public CashRegister SelectedCashRegister
        {
            get { return _selectedCashRegister; }
            set
            {
                SetProperty(ref _selectedCashRegister, value);
                // isInitial is true only while OnLoadDataAsync assigns the first entry. That
                // assignment skips the load here, because OnLoadDataAsync loads the report itself
                // right after, and it resets the flag so later picks do reload. A null value also
                // resets the flag. The returned Task is not awaited, so the setter returns before
                // the load finishes.
                if (!isInitial && value != null)
                {
                    OnLoadReportSaleProductDaily();
                }
                else
                {
                    isInitial = false;
                }
            }
        }

        private Staff _staffData;
        public Staff StaffData
        {
            get { return _staffData; }
            set { SetProperty(ref _staffData, value); }
        }

        private CashRegister _usingCashRegister;
        /// <summary>
        /// Deserialized in OnLoadDataAsync from the SelectedCashRegister string stored in the
        /// shared settings.
        /// </summary>
        public CashRegister UsingCashRegister
        {
            get { return _usingCashRegister; }
            set { SetProperty(ref _usingCashRegister, value); }
        }

        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Taken from Utility.Instance in OnDialogOpened. The persisting toggles write into it,
        /// assign it back to Utility.Instance, and save the single changed field to SQLite.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private bool _isHideZeroSummarySaleChannel;
        public bool isHideZeroSummarySaleChannel
        {
            get { return _isHideZeroSummarySaleChannel; }
            set
            {
                SetProperty(ref _isHideZeroSummarySaleChannel, value);

                // This writes into the shared settings object. OnDialogOpened assigns
                // SolveNorettings before setting this property, and that order is required.
                SolveNorettings.isHideZeroSummarySaleChannel = value;
                // ReportType must already be set, because Equals is called on it. OnDialogOpened
                // assigns ReportType before this property. Only the three channel lists are
                // filtered again; the totals stay as loaded.
                if (ReportType.Equals("ReportTimeStamp") && SummaryClockSchedule != null)
                {
                    // The filter keeps every entry while the option is off. While it is on, an
                    // entry with grand_total 0 is dropped and an entry with grand_total 150 is
                    // kept.
                    SummaryOnlineList = new ObservableCollection<SummaryOnlinePayment>(
                        SummaryClockSchedule.online_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                    );
                    SummaryEDCList = new ObservableCollection<SummaryEDCPayment>(
                        SummaryClockSchedule.edc_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                    );
                    SummaryFoodDeliveryList = new ObservableCollection<SummaryFoodDeliveryPayment>(
                        SummaryClockSchedule.food_delivery_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                    );
                }
                else if (ReportType.Equals("ReportSale") && Summary != null)
                {
                    SummaryOnlineList = new ObservableCollection<SummaryOnlinePayment>(
                        Summary.online_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                    );
                    SummaryEDCList = new ObservableCollection<SummaryEDCPayment>(
                        Summary.edc_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                    );
                    SummaryFoodDeliveryList = new ObservableCollection<SummaryFoodDeliveryPayment>(
                        Summary.food_delivery_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                    );
                }

            }
        }

        

        private Printer _selectedPrinter;
        /// <summary>
        /// The first printer that is both enabled and default, or a new Printer with default values
        /// when no printer qualifies. SetupReceipt and both print paths read their settings from
        /// it.
        /// </summary>
        public Printer SelectedPrinter
        {
            get { return _selectedPrinter; }
            set { SetProperty(ref _selectedPrinter, value); }
        }

        private string _startDate;
        /// <summary>
        /// Start of the report range as built by SetupDateForReport. It is sent unchanged to the
        /// daily report query.
        /// </summary>
        public string StartDate
        {
            get { return _startDate; }
            set { SetProperty(ref _startDate, value); }
        }

        private string _endDate;
        public string EndDate
        {
            get { return _endDate; }
            set { SetProperty(ref _endDate, value); }
        }

        private bool _isSaleRevenue;
        /// <summary>
        /// Passed to both report queries. OnToggleShowSaleRevenue saves it under the
        /// isShowLogoShopInSummaryReport settings field.
        /// </summary>
        public bool isSaleRevenue
        {
            get { return _isSaleRevenue; }
            set
            {
                SetProperty(ref _isSaleRevenue, value);

                // In OnDialogOpened this property is set before SetupDateForReport runs, so on
                // first open both strings are still empty and no load starts here; OnLoadDataAsync
                // does the first load. Later changes reload in the current mode without awaiting
                // the result.
                if (!String.IsNullOrWhiteSpace(StartDate) && !String.IsNullOrWhiteSpace(EndDate))
                {
                    if (ClockScheduleId != null)
                    {
                        OnLoadSummaryClockSchedule();
                    }
                    else
                    {
                        OnLoadReportSaleProductDaily();
                    }
                }
            }
        }

        private bool _isShowExplainChannel;
        public bool isShowExplainChannel
        {
            get { return _isShowExplainChannel; }
            set
            {
                SetProperty(ref _isShowExplainChannel, value);
            }
        }

        private bool _isShowOrder;
        public bool isShowOrder
        {
            get { return _isShowOrder; }
            set
            {
                SetProperty(ref _isShowOrder, value);
                // Turning orders off also turns categories off. That assignment runs its own
                // rebuild before the rebuild below runs.
                if (!value)
                {
                    isShowCategory = false;
                }

                // Rebuilds PrintQueue and the preview for the clock-schedule report. It returns at
                // once while no schedule is loaded, which is the case for the daily report opened
                // without a schedule.
                SetUpProductItemOrCategoryItemListForReportTimestamp();
            }
        }

        private bool _isShowCategory;
        public bool isShowCategory
        {
            get { return _isShowCategory; }
            set
            {
                SetProperty(ref _isShowCategory, value);
                // Category rows take priority over order rows in the rebuild, even when
                // isShowOrder is off.
                SetUpProductItemOrCategoryItemListForReportTimestamp();
            }
        }

        private bool _isShowShopNameLocal;
        public bool isShowShopNameLocal
        {
            get { return _isShowShopNameLocal; }
            set
            {
                SetProperty(ref _isShowShopNameLocal, value);
            }
        }

        private bool _isShowShopAddress;
        public bool isShowShopAddress
        {
            get { return _isShowShopAddress; }
            set
            {
                SetProperty(ref _isShowShopAddress, value);
            }
        }

        private string _shopNameLocal;
        public string ShopNameLocal
        {
            get { return _shopNameLocal; }
            set { SetProperty(ref _shopNameLocal, value); }
        }

        private string _shopAddress;
        public string ShopAddress
        {
            get { return _shopAddress; }
            set { SetProperty(ref _shopAddress, value); }
        }

        private List<ReportSaleProduct> _reportSaleProducts;
        /// <summary>
        /// A copy of the rows from the last successful daily load. The share path rebuilds the
        /// preview from it, and it is reset to an empty list when a load finds no rows.
        /// </summary>
        public List<ReportSaleProduct> ReportSaleProducts
        {
            get { return _reportSaleProducts; }
            set { SetProperty(ref _reportSaleProducts, value); }
        }

        /// <summary>
        /// Bound by the view, and assigned once in the constructor. The three commands below are
        /// instead created the first time they are read.
        /// </summary>
        public DelegateCommand ToggleShowSaleRevenueCommand { get; private set; }
        public DelegateCommand ToggleShowExplainChannelCommand { get; private set; }
        public DelegateCommand ToggleEnableHideZeroSummarySaleChannelCommand { get; private set; }
        public DelegateCommand ToggleShowOrderCommand { get; private set; }
        public DelegateCommand ToggleShowCategoryCommand { get; private set; }
        public DelegateCommand ToggleShowShopNameLocalCommand { get; private set; }
        public DelegateCommand ToggleShowShopAddressCommand { get; private set; }
        public DelegateCommand PrintReportCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        private DelegateCommand _shareReceiptToLineCommand;
        public DelegateCommand ShareReceiptToLineCommand =>
            _shareReceiptToLineCommand ?? (_shareReceiptToLineCommand = new DelegateCommand(OnShareReceiptToLine));

        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;
        /// <summary>
        /// Receives key presses from the view. Only Escape is acted on.
        /// </summary>
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand =>
            _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler));

        private DelegateCommand _startDateCommand;
        /// <summary>
        /// Opens the calendar dialog that picks the report day.
        /// </summary>
        public DelegateCommand StartDateCommand =>
            _startDateCommand ?? (_startDateCommand = new DelegateCommand(OnChooseDayForPrintReport));


        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Toast notifier used by the share path to report success.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            // Toasts sit in the bottom-left corner of the main window, offset 10 from each edge.
            // Each one lasts 3 seconds, and at most 5 are shown at once.
            cfg.PositionProvider = new SafeWindowPositionProvider(Application.Current.MainWindow, Corner.BottomLeft, 10, 10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3),
                MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;
        });

        public ReportSaleProductDailyViewModel(
            IEventAggregator ea,
            IDialogService dialogService,
            IShopsRepository repository

        )
        {
            _ea = ea;
            _realmManager = new RealmManager();
            _repository = repository;
            _dialogService = dialogService;

            // Turns the inactivity policy off for as long as this dialog is open. OnDialogClosed
            // turns it back on.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;

            // The log folder is built under the user's local application data folder with
            // backslash separators.
            var appLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "OBLAREX" + "\\" + "Logs";
            // Writes errors as JSON, including exception details, to error.txt in that folder. The
            // file rolls daily, each file is capped at 1 GiB, seven files are kept, and shared
            // mode lets several processes write to the same file.
            _logError = new LoggerConfiguration()
               .Enrich.WithExceptionDetails(
                    new DestructuringOptionsBuilder().WithDefaultDestructurers())
                .WriteTo.File(new JsonFormatter("\n\n", true), path: Path.Combine(appLocalPath, "error.txt"),
                          fileSizeLimitBytes: 1073741824,
                          shared: true,
                          rollingInterval: RollingInterval.Day,
                          retainedFileCountLimit: 7)
                .CreateLogger();

            
            // Created before any binding or loader uses them. The loaders later clear PrintQueue
            // in place instead of replacing it.
            PrintQueue = new List<List<ReportSaleProduct>>();
            ReportSaleProductList = new ObservableCollection<ReportSaleProduct>();
            PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>();

            PrintReportCommand = new DelegateCommand(OnPrintReportList);
            CancelCommand = new DelegateCommand(OnCancel);
            ToggleShowSaleRevenueCommand = new DelegateCommand(OnToggleShowSaleRevenue);
            ToggleShowExplainChannelCommand = new DelegateCommand(OnToggleShowExplainChannel);
            ToggleEnableHideZeroSummarySaleChannelCommand = new DelegateCommand(OnToggleEnableHideZeroSummarySaleChannel);
            ToggleShowOrderCommand = new DelegateCommand(OnToggleShowOrder);
            ToggleShowCategoryCommand = new DelegateCommand(OnToggleShowCategory);
            ToggleShowShopNameLocalCommand = new DelegateCommand(OnToggleShowShopNameLocal);
            ToggleShowShopAddressCommand = new DelegateCommand(OnToggleShowShopAddress);

            // Starts the one-second clock that keeps ReceiptDateTime current.
            DispatcherTimerReceiptDateTime();
        }

        private void OnToggleShowShopAddress()
        {
            isShowShopAddress = !isShowShopAddress;
        }

        private void OnToggleShowShopNameLocal()
        {
            isShowShopNameLocal = !isShowShopNameLocal;
        }

        private void OnToggleShowExplainChannel()
        {
            isShowExplainChannel = !isShowExplainChannel;
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        private async void OnToggleShowSaleRevenue()
        {
            // The setter reloads the report first. The new value is then stored under the
            // isShowLogoShopInSummaryReport field, which OnDialogOpened reads back as
            // isSaleRevenue for the daily report.
            isSaleRevenue = !isSaleRevenue;

            SolveNorettings.isShowLogoShopInSummaryReport = isSaleRevenue;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isShowLogoShopInSummaryReport", isSaleRevenue);
        }

        private async void OnToggleEnableHideZeroSummarySaleChannel()
        {
            // The setter has already filtered the lists again and written the value into
            // SolveNorettings. Here the settings object is also handed back to Utility.Instance
            // and the field is saved.
            isHideZeroSummarySaleChannel = !isHideZeroSummarySaleChannel;

            SolveNorettings.isHideZeroSummarySaleChannel = isHideZeroSummarySaleChannel;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isHideZeroSummarySaleChannel", isHideZeroSummarySaleChannel);
        }

        private async void OnToggleShowOrder()
        {
            // The setter rebuilds the pages, and this method stores the choice so the next opening
            // starts with it.
            isShowOrder = !isShowOrder;

            SolveNorettings.isShowOrderInSummaryReport = isShowOrder;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isShowOrderInSummaryReport", isShowOrder);
        }

        private void OnToggleShowCategory()
        {
            // Category display is not persisted, so each opening starts with it off.
            isShowCategory = !isShowCategory;
        }

        /// <summary>
        /// Derives the template width and font sizes from SelectedPrinter. This method is async
        /// void and has no await before its catch block, so its body runs completely during the
        /// call. An exception is logged and shown here, and the await only delays the alert.
        /// </summary>
        private async void SetupReceipt()
        {
            try
            {
                PrintWidth = SelectedPrinter.PrintWidth;
                FontWeight = SelectedPrinter.FontWeight;

                WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt;
                WhiteSpaceHeaderReceipt = SelectedPrinter.WhiteSpaceHeaderReceipt;

                PrinterType = SelectedPrinter.PrinterType;


                // Types 0 and 3 are rendered to a bitmap for the raw path, so they get fixed pixel
                // widths. Other types print through a print dialog and take their width from
                // PrintScaleAllDevice.
                if (PrinterType == 0 || PrinterType == 3)
                {

                    // A PrintWidth of 0 selects the narrow paper settings, and any other value
                    // selects the wide settings.
                    if (PrintWidth == 0)//58mm
                    {
                        ReceiptWidth = 360;
                        ReceiptFontSize = 19;
                        SubReceiptFontSize = 16;
                        ReceiptSummaryFontSize = 25;

                    }
                    else // "80mm"
                    {
                        ReceiptWidth = 720;
                        ReceiptFontSize = 34;
                        SubReceiptFontSize = 30;
                        ReceiptSummaryFontSize = 40;
                    }
                }
                else
                {

                    if (PrintWidth == 0)//58mm
                    {

                        ReceiptFontSize = 10;
                        SubReceiptFontSize = 9;
                        ReceiptSummaryFontSize = 15;
                    }
                    else // "80mm"
                    {

                        ReceiptFontSize = 13;
                        SubReceiptFontSize = 12;
                        ReceiptSummaryFontSize = 19;

                    }
                    // Parse throws on a blank or non-numeric PrintScaleAllDevice. The catch below
                    // then runs with the font sizes already set, while ReceiptWidth, the header
                    // sizes and the font scaling are left unchanged.
                    ReceiptWidth = Int32.Parse(SelectedPrinter.PrintScaleAllDevice);
                }

                // A header size of 0 counts as 100, so the header then spans the full width:
                // PreviewHeaderImageSize becomes 360 and HeaderImageSize equals ReceiptWidth.
                var headerImageSizeValue = SelectedPrinter.HeaderImageSize == 0 ? 100 : SelectedPrinter.HeaderImageSize;
                PreviewHeaderImageSize = 360 * (headerImageSizeValue / 100);
                HeaderImageSize = Convert.ToDouble(ReceiptWidth) * (headerImageSizeValue / 100);

                // Scaling is applied last, to the base sizes chosen above. For example, a wide
                // thermal printer with a scale of 2 gets sizes 68, 60 and 80.
                ReceiptFontSize *= SelectedPrinter.FontSizeScale;
                SubReceiptFontSize *= SelectedPrinter.FontSizeScale;
                ReceiptSummaryFontSize *= SelectedPrinter.FontSizeScale;
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Copies every daily total from Summary into the bound properties, so Summary must not be
        /// null here. The three channel lists use the same hide-zero filter as the
        /// isHideZeroSummarySaleChannel setter.
        /// </summary>
        private void SetSummaryDataForReportSaleDaily()
        {
            SummaryCash = Summary.cash;
            SummaryTransfer = Summary.transfer;
            SummaryQRCode = Summary.qr_code;
            SummaryQRCodeKbank = Summary.qr_kbank;
            SummaryQRBeam = Summary.qr_beam;
            SummaryOnlinePayment = Summary.online_payment;
            SummaryOnlineList = new ObservableCollection<SummaryOnlinePayment>(
               Summary.online_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
            );
            SummaryCredit = Summary.credit;
            SummaryDebit = Summary.debit;
            SummarySellOnCredit = Summary.sell_on_credit;
            SummaryShopee = Summary.shopee;
            SummaryLazada = Summary.lazada;
            SummaryTiktok= Summary.tiktok;
            SummaryTapToPay = Summary.tap_to_pay;
            SummaryEDC = Summary.edc;
            SummaryEDCList = new ObservableCollection<SummaryEDCPayment>(
               Summary.edc_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
            );
            SummaryFoodDelivery= Summary.food_delivery;
            SummaryFoodDeliveryList = new ObservableCollection<SummaryFoodDeliveryPayment>(
               Summary.food_delivery_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
            );
            SummarySale = (Summary.sale.Addition(Summary.rounding)).ToDouble();
            SummaryDiscount = Summary.discount;
            SummaryRounding = Summary.rounding;
            SummaryCancel = Summary.sale_cancel;
            SummaryExcludeCancel = (Summary.sale_exclude_cancel.Addition(Summary.discount)).ToDouble();

        }

        /// <summary>
        /// Resets every value that SetSummaryDataForReportSaleDaily sets, to zero or to an empty
        /// list, so a day with no rows shows no totals from an earlier load.
        /// </summary>
        private void ClearDataForReportSaleDaily()
        {
            SummarySale = 0;
            SummarySellOnCredit = 0;

            SummaryShopee = 0;
            SummaryLazada = 0;
            SummaryTiktok = 0;

            SummaryTapToPay = 0;

            SummaryEDC = 0;

            SummaryFoodDelivery = 0;
            SummaryOnlineList = new ObservableCollection<SummaryOnlinePayment>();
            SummaryEDCList = new ObservableCollection<SummaryEDCPayment>();
            SummaryFoodDeliveryList = new ObservableCollection<SummaryFoodDeliveryPayment>();

            SummaryCash = 0;
            SummaryTransfer = 0;

            SummaryQRCode = 0;
            SummaryQRCodeKbank = 0;
            SummaryQRBeam = 0;
            SummaryOnlinePayment = 0;

            SummaryCredit = 0;

            SummaryDebit = 0;

            SummaryCancel = 0;

            SummaryDiscount = 0;

            SummaryRounding = 0;

            SummaryExcludeCancel = 0;
        }

        private async void OnShareReceiptToLine()
        {
            // Returns silently, with no alert, unless notifications are enabled and a non-blank
            // token is present.
            var notifyToken = ShopSetting.notification_token;
            if (!ShopSetting.notification_enables || String.IsNullOrWhiteSpace(notifyToken))
            {
                return;
            }

            try
            {
                // The share sends one image of the whole preview, so the page fields describe a
                // single page.
                CurrentPage = 1;
                isFirstPage = true;
                isLastPage = true;

                if (ReportType.Equals("ReportTimeStamp") && SummaryClockSchedule != null)
                {

                    var summaryOrderList = SummaryClockSchedule.summary_order_list;
                    var summaryCategoryList = SummaryClockSchedule.summary_category;
                    // Category rows take priority over order rows. When neither option is on, the
                    // preview list is left as it is. Rows are numbered from 1 by index, so the
                    // third row gets no "3".
                    if (isShowCategory)
                    {
                        PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>(
                            summaryCategoryList.Select((item, index) =>
                                new ReportSaleProduct
                                {
                                    no = $"{index + 1}",
                                    name = item.name,
                                    count = item.qty,
                                }).ToList()
                        );
                    }
                    else if (isShowOrder)
                    {
                        PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>(
                            summaryOrderList.Select((item, index) =>
                                new ReportSaleProduct
                                {
                                    no = $"{index + 1}",
                                    name = item.name,
                                    count = item.qty,
                                }).ToList()
                        );
                    }
                   
                }
                else if (ReportType.Equals("ReportSale") && ReportSaleProducts.Count > 0)
                {

                    // Only runs when the last daily load had rows. Otherwise the preview and the
                    // totals stay as they were.
                    PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>(
                        ReportSaleProducts
                    );
                    // The list was just filled from a non-empty source, so the choice rests on
                    // Summary: the totals are copied when it exists and zeroed when it is null.
                    if (PreviewReportSaleProductList.Count > 0 && Summary != null)
                    {
                        SetSummaryDataForReportSaleDaily();
                    }
                    else
                    {
                        ClearDataForReportSaleDaily();
                    }
                   
                }

                // Waits 500 ms so the bindings can update the preview view before it is captured.
                await Task.Delay(500);
                // Captures the preview views, not the print templates, using their element named
                // RootReceipt.
                var rootReceipt = ReportType.Equals("ReportTimeStamp") ? _PreviewReportSummaryClockScheduleView.FindName("RootReceipt") as DependencyObject : _PreviewReportSaleProductDailyView.FindName("RootReceipt") as DependencyObject;
                var element = rootReceipt as FrameworkElement;
                byte[] bitmapData = Utility.Instance.CaptureElementToByteArray(element);
                (element.Parent as UIElement)?.InvalidateArrange();

                // Sends the image with the shop's notification name, an empty message, the token
                // and the shop name. The success toast is shown once this call returns without an
                // exception.
                Utility.Instance.SendNotifyWithImage(
                    ShopSetting.notification_name,
                    "",
                    bitmapData,
                    notifyToken,
                    ShopSetting.name
                );
                notifier.ShowSuccess("แชร์รูปสำเร็จ!");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        private void OnPrintReportList()
        {
            // The print work is passed to the Debounce extension on debounceEvent with a 300 ms
            // interval. PrinterType is refreshed from SelectedPrinter first, because every branch
            // below picks its path from it.
            debounceEvent.Debounce(async () =>
            {
                PrinterType = SelectedPrinter.PrinterType;

                // Order or category lists can span several pages, so each PrintQueue entry is
                // printed as its own page. Otherwise the report prints once, as a single page.
                if (isShowOrder || isShowCategory)
                {
                    List<System.Drawing.Bitmap> bitmapList = new List<System.Drawing.Bitmap>();
                    try
                    {
                        // With 3 pages, i = 0 gives CurrentPage 1 with isFirstPage true and
                        // isLastPage false, and i = 2 gives CurrentPage 3 with isLastPage true.
                        for (int i = 0; i < PrintQueue.Count; i++)
                        {
                            CurrentPage = i + 1;
                            isFirstPage = (i == 0);
                            isLastPage = CurrentPage == PrintQueue.Count;

                            ReportSaleProductList = new ObservableCollection<ReportSaleProduct>(PrintQueue[i]);

                            // Lets the template bind to the new page rows before the element is
                            // found and captured.
                            await Task.Delay(300);

                            var rootReceipt = ReportType.Equals("ReportTimeStamp") ? _ReportSummaryClockScheduleView.FindName("RootReceipt") as DependencyObject : _ReportSaleProductDailyView.FindName("RootReceipt") as DependencyObject;
                            var element = rootReceipt as FrameworkElement;

                            // Thermal types only capture in this loop and print after it, so every
                            // page is rendered before any page is sent. Other types print each
                            // page as soon as it is rendered.
                            if (PrinterType == 0 || PrinterType == 3)
                            {

                                await Task.Delay(300);

                                // InvokeAsync at Render priority queues the capture behind pending
                                // data-binding and normal-priority work on this dispatcher, so the
                                // new page content is in place when it is captured.
                                System.Drawing.Bitmap rawImageBitmap = await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                                {
                                    return Utility.Instance.CaptureElementToBitmap(element);
                                }, DispatcherPriority.Render);
                                bitmapList.Add(rawImageBitmap);
                            }
                            else
                            {

                                bool isForceCutPaper = SelectedPrinter.isEnableCutPaper;
                                await OnPrintReportForAllDeviceAsync(element, isForceCutPaper);
                            }
                        }

                        // The second pass sends the stored bitmaps in page order. bitmapList[i]
                        // matches PrintQueue[i] because the first loop added exactly one bitmap
                        // per page.
                        if (PrinterType == 0 || PrinterType == 3)
                        {
                            for (int i = 0; i < PrintQueue.Count; i++)
                            {

                                bool isForceCutPaper = SelectedPrinter.isEnableCutPaper;
                                // Only the last page beeps, so with 3 pages only i = 2 beeps.
                                // Every page is cut when cutting is enabled.
                                bool isForceBeepSound = (SelectedPrinter.isEnableBeepSound && (i + 1) == PrintQueue.Count);

                                await OnPrintReportForThermalAsync(bitmapList[i], isForceCutPaper, isForceBeepSound);
                            }
                        }
                     
                    }
                    finally
                    {
                        // Dispose of the Bitmaps to free up memory
                        foreach (var bitmap in bitmapList)
                        {
                            bitmap?.Dispose();
                        }
                        bitmapList.Clear();
                    }
                }
                else
                {
                    bool isForceCutPaper = SelectedPrinter.isEnableCutPaper;
                    bool isForceBeepSound = SelectedPrinter.isEnableBeepSound;
                    // The single-page print sets the page fields the same way the share path does.
                    CurrentPage = 1;
                    isFirstPage = true;
                    isLastPage = true;

                    await Task.Delay(300);
                    var rootReceipt = ReportType.Equals("ReportTimeStamp") ? _ReportSummaryClockScheduleView.FindName("RootReceipt") as DependencyObject : _ReportSaleProductDailyView.FindName("RootReceipt") as DependencyObject;
                    var element = rootReceipt as FrameworkElement;
                  
                    if (PrinterType == 0 || PrinterType == 3)
                    {

                        await Task.Delay(300);

                        // The capture is disposed in the finally block even if sending it throws.
                        System.Drawing.Bitmap rawImageBitmap = null;
                        try
                        {
                            rawImageBitmap = await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                            {
                                return Utility.Instance.CaptureElementToBitmap(element);
                            }, DispatcherPriority.Render);

                            await OnPrintReportForThermalAsync(rawImageBitmap, isForceCutPaper, isForceBeepSound);

                        }
                        finally
                        {
                            if (rawImageBitmap != null)
                            {
                                rawImageBitmap.Dispose();
                                rawImageBitmap = null;
                            }
                        }

                    }
                    else
                    {
                        // Non-thermal types print the element directly, with no bitmap.
                        await OnPrintReportForAllDeviceAsync(element, isForceCutPaper);
                    }
                    
                }
            }, TimeSpan.FromMilliseconds(300));
        }

        /// <summary>
        /// Sends one captured bitmap to a raw printer, over USB by printer name when the interface
        /// is 0, or over the network by IP address and port when it is 1. Any other interface, or a
        /// blank name or address, prints nothing but still records the PrintReport event.
        /// </summary>
        private async Task OnPrintReportForThermalAsync(System.Drawing.Bitmap rawImageBitmap, bool isForceCutPaper, bool isForceBeepSound)
        {
            try
            {
                int printerInterface = SelectedPrinter.PrinterInterface;
                string printerName = SelectedPrinter.PrinterName;

                await Task.Delay(300);

                // PrinterType here is the view model's copy, set in OnPrintReportList. A
                // non-thermal type skips the send and only records the event.
                if (PrinterType == 0 || PrinterType == 3)
                {
                    int printWidth = SelectedPrinter.PrintWidth;
                    // Int32.Parse throws on a non-numeric scale or network port string. The
                    // exception is caught below and reported, and nothing is printed.
                    int printScale = SelectedPrinter.PrinterType == 0 || SelectedPrinter.PrinterType == 3 ? Int32.Parse(SelectedPrinter.PrintScaleThermal) : Int32.Parse(SelectedPrinter.PrintScaleAllDevice);
                    string ipAddress = SelectedPrinter.IpAddress;
                    // The port is parsed only for the network interface; USB uses 0.
                    int port = printerInterface == 1 ? Int32.Parse(SelectedPrinter.Port) : 0;
                    // Type 0 sends image mode 0, and type 3 sends image mode 1.
                    int printImageMode = SelectedPrinter.PrinterType == 0 ? 0 : 1;
                    // Footer white space below 200 is raised to 200, then turned into hundreds
                    // rounded up: 350 gives 4, 150 gives 2, and 200 gives 2.
                    var feedBeforeCutValue = (SelectedPrinter.WhiteSpaceFooterReceipt > 200) ? SelectedPrinter.WhiteSpaceFooterReceipt : 200;
                    var feedBeforeCut = Math.Ceiling(feedBeforeCutValue / 100.0).ToInt();
                    if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                    {
                        RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, isForceCutPaper, 24, printImageMode, feedBeforeCut);
                        await Task.Delay(300);
                    }
                    else if (printerInterface == 1 && !string.IsNullOrWhiteSpace(ipAddress))
                    {

                        // The network send runs on a pool thread with its own clone of the bitmap.
                        // The using block disposes the clone after the send, while the caller
                        // keeps and disposes the original.
                        using (var clonedBitmap = (System.Drawing.Bitmap)rawImageBitmap.Clone())
                        {
                            await Task.Run(() =>
                            {
                                return RawPrinterHelper.PrinterReceiptNetwork(clonedBitmap, printWidth, printScale, ipAddress, port, isForceCutPaper, isForceBeepSound, 24, printImageMode, feedBeforeCut, 5000);
                            });

                        }
                        await Task.Delay(300);
                    }


                }

                SendTrackAnlytics("PrintReport");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);

                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }


        /// <summary>
        /// Prints a rendered element through a WPF PrintDialog, but only for USB printers of types
        /// 1 and 2. A USB printer of another type only gets the optional paper cut, and any other
        /// interface prints nothing. The PrintReport event is recorded whenever nothing throws.
        /// </summary>
        private async Task OnPrintReportForAllDeviceAsync(FrameworkElement element, bool isForceCutPaper)
        {
            try
            {
                int printerInterface = SelectedPrinter.PrinterInterface;
                string printerName = SelectedPrinter.PrinterName;
                bool isForceBeepSound = SelectedPrinter.isEnableBeepSound;

                await Task.Delay(300);

                // InvokeAsync returns the same element. The await only waits until the dispatcher
                // reaches Render priority, so pending higher-priority work such as data binding is
                // done first.
                var elementForPrinter = await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                {
                    return element;
                }, DispatcherPriority.Render);
                if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                {



                    PrintDialog printDialog = new PrintDialog();

                    if (PrinterType == 1 || PrinterType == 2)
                    {
                        // The page media is sized to the element's rendered width and height.
                        var documentSize = new Size(elementForPrinter.ActualWidth, elementForPrinter.ActualHeight);
                        var pageMediaSize = new PageMediaSize(documentSize.Width, documentSize.Height);
                        printDialog.PrintTicket.PageMediaSize = pageMediaSize;


                        PrintQueueCollection printQueues;
                        // Queues are read from the local print server and matched exactly by name.
                        // When no queue matches, FirstOrDefault yields null and that null is
                        // assigned to the dialog.
                        using (var server = new PrintServer())
                        {
                            printQueues = server.GetPrintQueues();
                        }
                        System.Printing.PrintQueue selectedPrintQueue = printQueues
                           .Where(item => item.Name.Equals(printerName))
                           .FirstOrDefault();

                        printDialog.PrintQueue = selectedPrintQueue;

                        await Task.Delay(300);
                        var fixedDocument = PrinterHelper.GetFixedDocumentForTermal(elementForPrinter, printDialog);
                        printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt");
                    }

                    // The cut is sent by printer name after printing, for any printer type on the
                    // USB interface.
                    if (isForceCutPaper)
                    {
                        RawPrinterHelper.CutPageUSB(printerName);
                    }

                }

                SendTrackAnlytics("PrintReport");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }

        private void OnCancel()
        {
            // Closes the dialog with a Cancel result through the dialog service.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }


        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                OnCancel();
            }
        }

        private DispatcherTimer timer;
        /// <summary>
        /// A one-second timer at Background priority on the current dispatcher, started at once so
        /// it does not compete with rendering. OnDialogClosed stops it.
        /// </summary>
        private void DispatcherTimerReceiptDateTime()
        {
            timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background, ReceiptDateTime_Tick, Dispatcher.CurrentDispatcher);
            timer.IsEnabled = true;
        }


        private void ReceiptDateTime_Tick(object sender, EventArgs e)
        {
            DateTime dt_now = DateTime.Now;
            // The fixed en-US culture keeps this text in the Gregorian calendar, whatever the
            // machine's culture settings are.
            ReceiptDateTime = dt_now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US"));
        }

        #region Report Sale Product Daily

        private bool _isInitial;
        /// <summary>
        /// Raised by OnLoadDataAsync before it selects the first cash register, and reset by the
        /// SelectedCashRegister setter.
        /// </summary>
        public bool isInitial
        {
            get { return _isInitial; }
            set { SetProperty(ref _isInitial, value); }
        }

        private async Task  OnLoadDataAsync()
        {
            try
            {
                ShowLoading();
                // Raised before the cash register list is assigned, so selecting its first entry
                // below does not start a load of its own.
                isInitial = true;

                // StaffData is only replaced when success is 1 and data is present; otherwise it
                // keeps its previous value.
                var staffResponse = await _repository.LoadStaffAsync(true);
                if (staffResponse.success == 1 && staffResponse.data != null)
                {
                    StaffData = staffResponse.data;
                }

                string token = Utility.Instance.SolveNorettings.Token;
                var cashRegisters = await _repository.LoadCashRegisterAsync(token);
                // The synthetic "ALL" entry goes in at index 0, so index 0 exists below even when
                // the repository returns no registers.
                cashRegisters.Insert(0, new CashRegister
                {
                    _id = "ALL",
                    name = "ทั้งหมด"
                });
                CashRegisterList = new ObservableCollection<CashRegister>(cashRegisters);
                SelectedCashRegister = CashRegisterList[0];

                UsingCashRegister = Utility.Instance.DeserializeObject<CashRegister>(Utility.Instance.SolveNorettings.SelectedCashRegister);

                // The loading flag is cleared here, and the report loader sets it again itself.
                HideLoading();

                if (ClockScheduleId != null)
                {
                    await OnLoadSummaryClockSchedule();
                }
                else
                {
                    await OnLoadReportSaleProductDaily();
                }
                
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                HideLoading();
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        private void OnChooseDayForPrintReport()
        {
            try
            {
                DialogParameters param = new DialogParameters
                {
                    { "CurrentDate", DateTime.Now }
                };

                // The dialog result arrives in a callback after this method has returned, so the
                // callback has its own try/catch. The outer try only covers opening the dialog.
                _dialogService.ShowDialogSafe("CalendarView", param, async (r) =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        try
                        {

                            var currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");

                            SetupDateForReport(currentDate);

                            // Runs the daily loader whatever the report mode is.
                            await OnLoadReportSaleProductDaily();

                            SendTrackAnlytics("ViewReportSaleProductDaily");
                        }
                        catch (Exception e)
                        {
                            _logError.Error(e, e.Message);
                            ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
                        }
                    }
                });
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Builds the report window from 17:00:00 on the previous day to 16:59:59 on currentDate.
        /// The date goes through a yyyy-MM-dd string first, which drops its time of day. For the
        /// 10th at 09:30, the range starts on the 9th at 17:00:00 and ends on the 10th at 16:59:59.
        /// </summary>
        private void SetupDateForReport(DateTime currentDate)
        {


            var yesterday = currentDate.AddDays(-1).ToString("yyyy-MM-dd");
            var today = currentDate.ToString("yyyy-MM-dd");

            var yesterdayStart = DateTime.Parse(yesterday);
            yesterdayStart = yesterdayStart.AddHours(17);
            yesterdayStart = yesterdayStart.AddMinutes(00);
            yesterdayStart = yesterdayStart.AddSeconds(00);
            // Both strings are sent unchanged to the daily report query, and EndDate is parsed
            // again for the report date that is shown.
            StartDate = yesterdayStart.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

            var endDate = DateTime.Parse(today);
            endDate = endDate.AddHours(16);
            endDate = endDate.AddMinutes(59);
            endDate = endDate.AddSeconds(59);
            EndDate = endDate.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
        }


        /// <summary>
        /// Reloads the summary for ClockScheduleId using the current isSaleRevenue flag, replacing
        /// the schedule passed in with the dialog parameters.
        /// </summary>
        private async Task  OnLoadSummaryClockSchedule()
        {
            try
            {
                ShowLoading();

                var response = await _repository.LoadSummaryClockScheduleAsync(ClockScheduleId, isSaleRevenue);
                SummaryClockSchedule = response.data;
              
                // Only the online, EDC and food delivery totals and lists are copied into the
                // shared summary properties. The other figures are read from SummaryClockSchedule
                // directly.
                SummaryOnlinePayment = SummaryClockSchedule.online_payment;
                SummaryOnlineList = new ObservableCollection<SummaryOnlinePayment>(
                   SummaryClockSchedule.online_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                );
                SummaryEDC = SummaryClockSchedule.edc;
                SummaryEDCList = new ObservableCollection<SummaryEDCPayment>(
                   SummaryClockSchedule.edc_payment_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                );

                SummaryFoodDelivery = SummaryClockSchedule.food_delivery;
                SummaryFoodDeliveryList = new ObservableCollection<SummaryFoodDeliveryPayment>(
                   SummaryClockSchedule.food_delivery_list.Where(it => !isHideZeroSummarySaleChannel || it.grand_total != 0).ToList()
                );
             
                // NetTotal and SaleTotal hold the same sums that SummarySale and
                // SummaryExcludeCancel hold for the daily report.
                NetTotal = (SummaryClockSchedule.sale.Addition(SummaryClockSchedule.rounding)).ToDouble();
                SaleTotal = (SummaryClockSchedule.sale_exclude_cancel.Addition(SummaryClockSchedule.discount)).ToDouble();

                // Rebuilds the pages and the preview from the newly loaded schedule.
                SetUpProductItemOrCategoryItemListForReportTimestamp();
              
                HideLoading();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                HideLoading();
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Splits the schedule's category list (when isShowCategory is on) or its order list (when
        /// only isShowOrder is on) into PrintQueue pages, and fills the preview with the full list.
        /// </summary>
        private void SetUpProductItemOrCategoryItemListForReportTimestamp()
        {
            if (SummaryClockSchedule == null)
            {
                return;
            }

            PrintQueue.Clear();

            var summaryOrderList = SummaryClockSchedule.summary_order_list;
            var summaryCategoryList = SummaryClockSchedule.summary_category;

            if (isShowCategory)
            {

                // The lambda captures no, and each ToList runs inside the loop in order, so
                // numbering continues across pages. With 65 entries the pages hold rows 1–30,
                // 31–60 and 61–65.
                var no = 0;
                for (int i = 0; i < summaryCategoryList.Count; i += MAX_ITEM_PER_PAGE)
                {
                    // Takes a full page while more entries remain after it, and the remainder
                    // otherwise. Exactly 60 entries therefore give two full pages and no empty
                    // third page.
                    if (i + MAX_ITEM_PER_PAGE < summaryCategoryList.Count)
                    {
                        PrintQueue.Add(summaryCategoryList.GetRange(i, MAX_ITEM_PER_PAGE)
                           .Select((item, index) =>
                           {
                               no++;
                               return new ReportSaleProduct
                               {
                                   no = $"{no}",
                                   name = item.name,
                                   count = item.qty,
                               };
                           })
                           .ToList()
                       );

                    }
                    else
                    {
                        PrintQueue.Add(summaryCategoryList.GetRange(i, summaryCategoryList.Count - i)
                            .Select((item, index) =>
                            {
                                no++;
                                return new ReportSaleProduct
                                {
                                    no = $"{ no}",
                                    name = item.name,
                                    count = item.qty,
                                };
                            })
                            .ToList()
                        );
                    }
                }
            }
            else if (isShowOrder)
            {

                // Pages and numbers the order list the same way as the category list above.
                var no = 0;
                for (int i = 0; i < summaryOrderList.Count; i += MAX_ITEM_PER_PAGE)
                {
                    if (i + MAX_ITEM_PER_PAGE < summaryOrderList.Count)
                    {
                        PrintQueue.Add(summaryOrderList.GetRange(i, MAX_ITEM_PER_PAGE)
                           .Select((item, index) =>
                           {
                               no++;
                               return new ReportSaleProduct
                               {
                                   no = $"{no}",
                                   name = item.name,
                                   count = item.qty,
                               };
                           })
                           .ToList()
                       );


                    }
                    else
                    {
                        PrintQueue.Add(summaryOrderList.GetRange(i, summaryOrderList.Count - i)
                            .Select((item, index) =>
                            {
                                no++;
                                return new ReportSaleProduct
                                {
                                    no = $"{no}",
                                    name = item.name,
                                    count = item.qty,
                                };
                            })
                            .ToList()
                        );


                    }
                }
            }

            // Create an empty list if there are no sections
            if (PrintQueue.Count == 0)
            {
                PrintQueue.Add(new List<ReportSaleProduct>());
            }

            // Always at least 1 here, because of the empty page added above.
            PageSize = PrintQueue.Count;

            // The preview gets the unpaged list, numbered by index. It uses categories when
            // isShowCategory is on and orders otherwise, even while isShowOrder is off and
            // PrintQueue holds one empty page.
            var reportSaleProducts = isShowCategory ? summaryCategoryList.Select((item, index) =>
                   new ReportSaleProduct
                   {
                       no = $"{index + 1}",
                       name = item.name,
                       count = item.qty,
                   }).ToList() : summaryOrderList.Select((item, index) =>
                   new ReportSaleProduct
                   {
                       no = $"{index + 1}",
                       name = item.name,
                       count = item.qty,
                   }).ToList();

            PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>(reportSaleProducts);


        }

        private async Task OnLoadReportSaleProductDaily()
        {
            try
            {
                ShowLoading();

               
                // Cleared before the request, so a failed or empty load leaves no pages from an
                // earlier range.
                PrintQueue.Clear();

                // The "ALL" entry's _id is sent unchanged for the all-registers query.
                var selectedCashRegisterId = SelectedCashRegister._id;
                var response = await _repository.LoadReportSaleProductDailyListAsync(StartDate, EndDate, selectedCashRegisterId, isSaleRevenue);
                if (response.success == 1)
                {
                    if (response.data.Count > 0)
                    {
                        var reportSaleProductList = response.data;
                        var summary = response.summary;

                        Summary = summary;
                        ReportDateDaily = DateTime.Parse(EndDate).ToString("dd/MM/yyyy", new CultureInfo("en-US"));


                        // Pages the rows the same way as the clock-schedule lists, but keeps each
                        // row's own no instead of numbering them again.
                        for (int i = 0; i < reportSaleProductList.Count; i += MAX_ITEM_PER_PAGE)

                        {
                            if (i + MAX_ITEM_PER_PAGE < reportSaleProductList.Count)
                            {
                                PrintQueue.Add(reportSaleProductList.GetRange(i, MAX_ITEM_PER_PAGE));
                            }
                            else
                            {
                                PrintQueue.Add(reportSaleProductList.GetRange(i, reportSaleProductList.Count - i));
                            }
                        }

                        PageSize = PrintQueue.Count;

                        // Keeps a separate List copy for the share path, and puts the full list in
                        // the preview.
                        ReportSaleProducts = new List<ReportSaleProduct>(reportSaleProductList);
                        PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>(reportSaleProductList);

                        SetSummaryDataForReportSaleDaily();

                        HideLoading();
                    }
                    else
                    {
                        // The queue was cleared at the start of this method, so this normally adds
                        // the single empty page that the print loop needs.
                        if (PrintQueue.Count == 0)
                        {
                            PrintQueue.Add(new List<ReportSaleProduct>());
                            PageSize = 1;
                        }

                        ReportSaleProducts = new List<ReportSaleProduct>();
                        ReportSaleProductList = new ObservableCollection<ReportSaleProduct>();
                        PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>();
                        Summary = null;
                        ClearDataForReportSaleDaily();

                        HideLoading();

                        // The alert names the day with the same dd/MM/yyyy format as
                        // ReportDateDaily.
                        var reportDate = DateTime.Parse(EndDate).ToString("dd/MM/yyyy", new CultureInfo("en-US"));

                        ShowAlertMessage("ไม่มีรายงานสรุปยอดขายวันที่ "+ reportDate, "");
                    }

                }
                else
                {
                    // When success is not 1, only the loading flag is cleared. The queue stays
                    // empty, and the earlier totals and lists stay on screen.
                    HideLoading();
                }
               

            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                HideLoading();
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        #endregion

        /// <summary>
        /// The alert call is not awaited, so callers carry on at once.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance
                .ShowAlertDialogWithForegroundAsync(title, message, "", identifier: REPORT_SALE_PRODUCT_DAILY_DIALOG_HOST);
        }

        /// <summary>
        /// Records an App Center event named after this view, with the action stored in an
        /// EventAction property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("ReportSaleProductDailyView",
            new Dictionary<string, string> {
                { "EventAction", eventAction}
            });
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("ReportSaleProductDailyView",
                    new Dictionary<string, string> {
                { "EventAction", "Navigate"}
                    });
        }

        #region IDialogAware Members
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing the dialog is never blocked.
        /// </summary>
        public bool CanCloseDialog() => true;

        /// <summary>
        /// Undoes what the constructor started: it turns the inactivity policy back on and stops
        /// the clock timer.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
            timer?.Stop();
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            try
            {

                // ReportType is set right after the settings object and before any property setter
                // below reads it.
                SolveNorettings = Utility.Instance.SolveNorettings;
                ReportType = parameters.GetValue<string>("ReportType");
                // A ClockScheduleId parameter selects clock-schedule mode. The schedule comes from
                // the parameters, and isSaleRevenue is forced to true instead of being read from
                // the settings.
                if (parameters.ContainsKey("ClockScheduleId"))
                {
                    SummaryClockSchedule = parameters.GetValue<SummaryClockSchedule>("SummaryClockSchedule");
                    ClockScheduleId = parameters.GetValue<string>("ClockScheduleId");
                    // Set after SummaryClockSchedule, so its setter can already build pages from
                    // the schedule that was passed in.
                    isShowOrder = SolveNorettings.isShowOrderInSummaryReport;
                    isSaleRevenue = true;
                }
                else
                {
                    isShowOrder = SolveNorettings.isShowOrderInSummaryReport;
                    isSaleRevenue = SolveNorettings.isShowLogoShopInSummaryReport;
                }

                isHideZeroSummarySaleChannel = SolveNorettings.isHideZeroSummarySaleChannel;

                ShopSetting = _realmManager.GetShopSetting();
                bool register_vat = ShopSetting.register_vat;
                ShopName = register_vat ? ShopSetting.company_name : ShopSetting.name;
                ShopNameLocal = ShopSetting.name;
                ShopAddress = ShopSetting.address ?? "";

                List<Printer> printers = await solbeto.DatabaseServices.SQLiteHelper.Instance.GetPrinterAllAsync();
                // Picks the first printer that is both enabled and default. When none qualifies, a
                // new Printer with default values is used.
                var enablePrinters = printers.Where(printer => printer.isEnablePrinter && printer.isDefault).FirstOrDefault();
                SelectedPrinter = enablePrinters != null ? enablePrinters : new Printer();
                // SetupReceipt runs its whole body during this call, so the receipt sizes are set
                // before the report loads.
                SetupReceipt();
                // Builds the default range for today. The isSaleRevenue assignment above ran
                // before this, so it did not start a load.
                SetupDateForReport(System.DateTime.Now);

                // Loads staff, the cash registers and the report for the chosen mode. The Navigate
                // event is sent only if no exception reaches the catch below.
                await OnLoadDataAsync();

                SendTrackNavigateAnlytics();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }
        #endregion

    }
}
