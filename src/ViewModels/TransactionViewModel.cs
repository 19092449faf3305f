/*
 * Backs the sales-history dialog. It pages completed transactions from the server for a chosen
 * date window and lists transactions still held in the local offline store, which it can push to
 * the server. For a selected transaction it renders a receipt preview that can be shared as an
 * image, saved as a JPEG or copied as text. OnDialogOpened fills settings, column flags and filter
 * lists while isInitial is true, so the filter setters do not load yet, and then
 * GetTransactionHistoryList makes the first load. After that, filter, date, search and paging
 * changes all go through LoadData, which branches on TransactionHistoryMode, either "Success" or
 * "Fail". Tax-invoice, cancel, reprint and report actions open Prism dialogs or publish
 * event-aggregator events, some of them gated by a PermissionData flag. The constructor subscribes
 * to network-availability changes and disables the inactivity policy, and OnDialogClosed undoes
 * both.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Converter;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using QRCoder;
using Serilog;
using Serilog.Core;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;
using Serilog.Formatting.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZXing;
using ZXing.Common;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model. IDialogAware ties its lifetime to OnDialogOpened and
    /// OnDialogClosed, and RequestClose lets the reorder action close the dialog with a result for
    /// the caller. Most public properties are plain SetProperty wrappers bound by the view. The
    /// receipt region holds the values that SetReceiptData copies out of one TransactionHistory so
    /// the preview template can bind to them.
    /// </summary>
    public class TransactionViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Name of the dialog host passed to every Utility.Instance.ShowAlertDialogAsync call in
        /// this class, so alerts open inside this dialog rather than in another host.
        /// </summary>
        private const string TRANSACTION_DIALOG_HOST = "TransactionDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        private readonly RealmManager _realmManager;
        /// <summary>
        /// Plain-text information logger and JSON error logger. Both are built in the constructor
        /// and write to separate files in the same folder.
        /// </summary>
        private Logger _log;
        private Logger _logError;
        private bool _isLoading;
        /// <summary>
        /// True while the dialog is setting itself up. The filter and page-size setters check it
        /// and skip reloading, so assigning their defaults does not start a server request. The
        /// load paths set it back to false once data has arrived.
        /// </summary>
        private bool _isInitial;
        private List<Order> _historyOrderList;
        private List<Promotion> _historyPromotionList;
        private bool _isOnline;
        private string _foodDeliveryNumber;
        /// <summary>
        /// Number of rows in the offline store, refreshed by UpdateTransactionOfflineCount.
        /// OnCanExecuteAll reads it, so the sync-all button needs a value above zero.
        /// </summary>
        private int _transactionOfflineCount;
        private ListCollectionView _transactionSuccessListCollectionView;
        private ListCollectionView _transactionFailListCollectionView;
        private ObservableCollection<TransactionHistory> _transactionSuccessList;
        private List<BankAccount> _bankAccountList;
        /// <summary>
        /// Timers handed to the Debounce extension by OnSyncTransactionAll and
        /// OnSyncTransactionItem, each with a 300 ms interval. Each sync command keeps its own
        /// timer instance.
        /// </summary>
        private DispatcherTimer syncTransactionAllDT = new DispatcherTimer();
        private DispatcherTimer syncTransactionItemDT = new DispatcherTimer();
        private bool _isShowShareLineButton;
        private bool _isShowPricePerUnit;
        private double _stockOrderMax;
        private int _selectedTaxType;
        private Member _selectedMember;
        private ObservableCollection<TransactionData> _transactionFailList;
        private ObservableCollection<StringData> _filterTransactionList;
        private ObservableCollection<StringData> _filterTransactionOfflineList;
        private PreviewReceiptTemplateView _previewReceiptTemplateView;
        private TemplateReceiptAbbreviate _template;
        /// <summary>
        /// Toast notifier used for the share-success message. Toasts sit 10 pixels in from the
        /// bottom-left corner of the main window, each lasts 3 seconds, at most 5 show at once, and
        /// they run on the application dispatcher. Because this is a field initializer,
        /// Application.Current.MainWindow must already exist when the view model is constructed.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                System.Windows.Application.Current.MainWindow,
                ToastNotifications.Position.Corner.BottomLeft, 10, 10
            );
            cfg.LifetimeSupervisor = new ToastNotifications.Lifetime.TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3), ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5)
            );
            cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
        });
        /// <summary>
        /// Translate may return null for a missing key, so the null-coalescing fallback keeps the
        /// bound title an empty string instead.
        /// </summary>
        private string _title = "SaleHistory".Translate() ?? "";

        /// <summary>
        /// Platform-invoke binding to GDI's DeleteObject, which releases a GDI handle such as the
        /// HBITMAP that a System.Drawing bitmap hands out.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public bool isInitial
        {
            get { return _isInitial; }
            set { SetProperty(ref _isInitial, value); }
        }

        public List<Order> HistoryOrderList
        {
            get { return _historyOrderList; }
            set { SetProperty(ref _historyOrderList, value); }
        }

        public List<Promotion> HistoryPromotionList
        {
            get { return _historyPromotionList; }
            set { SetProperty(ref _historyPromotionList, value); }
        }

        public bool isOnline
        {
            get { return _isOnline; }
            set { SetProperty(ref _isOnline, value); }
        }

        public string FoodDeliveryNumber
        {
            get { return _foodDeliveryNumber; }
            set { SetProperty(ref _foodDeliveryNumber, value); }
        }

        public int TransactionOfflineCount
        {
            get { return _transactionOfflineCount; }
            set { SetProperty(ref _transactionOfflineCount, value); }
        }

        public ListCollectionView TransactionSuccessListCollectionView
        {
            get { return _transactionSuccessListCollectionView; }
            set { SetProperty(ref _transactionSuccessListCollectionView, value); }
        }

        public ListCollectionView TransactionFailListCollectionView
        {
            get { return _transactionFailListCollectionView; }
            set { SetProperty(ref _transactionFailListCollectionView, value); }
        }

        public ObservableCollection<TransactionHistory> TransactionSuccessList
        {
            get { return _transactionSuccessList; }
            set { SetProperty(ref _transactionSuccessList, value); }
        }

        public List<BankAccount> BankAccountList
        {
            get { return _bankAccountList; }
            set { SetProperty(ref _bankAccountList, value); }
        }

        public bool isShowShareLineButton
        {
            get { return _isShowShareLineButton; }
            set { SetProperty(ref _isShowShareLineButton, value); }
        }

        public bool isShowPricePerUnit
        {
            get { return _isShowPricePerUnit; }
            set { SetProperty(ref _isShowPricePerUnit, value); }
        }

        public double StockOrderMax
        {
            get { return _stockOrderMax; }
            set { SetProperty(ref _stockOrderMax, value); }
        }

        public int SelectedTaxType
        {
            get { return _selectedTaxType; }
            set { SetProperty(ref _selectedTaxType, value); }
        }

        public Member SelectedMember
        {
            get { return _selectedMember; }
            set { SetProperty(ref _selectedMember, value); }
        }

        public ObservableCollection<TransactionData> TransactionFailList
        {
            get { return _transactionFailList; }
            // Replacing the offline list re-queries the sync-all command's can-execute state. The
            // null-conditional covers an assignment made while the command is still unset.
            set
            {
                SetProperty(ref _transactionFailList, value);
                SyncTransactionAllCommand?.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<StringData> FilterTransactionList
        {
            get { return _filterTransactionList; }
            set { SetProperty(ref _filterTransactionList, value); }
        }

        public ObservableCollection<StringData> FilterTransactionOfflineList
        {
            get { return _filterTransactionOfflineList; }
            set { SetProperty(ref _filterTransactionOfflineList, value); }
        }

        public PreviewReceiptTemplateView _PreviewReceiptTemplateView
        {
            get { return _previewReceiptTemplateView; }
            set { SetProperty(ref _previewReceiptTemplateView, value); }
        }

        public TemplateReceiptAbbreviate Template
        {
            get { return _template; }
            set { SetProperty(ref _template, value); }
        }

        public string LineNotifyToken { get; set; }
        public bool isNotifyLineWhenCancel { get; set; }

        private string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            // Every keystroke in the search box goes through OnFilterChanged. That reloads page 1
            // from the server in success mode and re-applies ContainsOffline to the local offline
            // view.
            set
            {
                SetProperty(ref _searchText, value);
                OnFilterChanged();
            }
        }

        private ObservableCollection<Member> _memberList;
        public ObservableCollection<Member> MemberList
        {
            get { return _memberList; }
            set { SetProperty(ref _memberList, value); }
        }

        private StringData _selectedFilterTransaction;
        public StringData SelectedFilterTransaction
        {
            get { return _selectedFilterTransaction; }
            set
            {
                SetProperty(ref _selectedFilterTransaction, value);
                // During initial setup the setter only stores the value. A null value, which a
                // combo box can send while its items are replaced, is ignored as well.
                if (!isInitial && value != null)
                {
                    // Picking the custom range resets both ends to today. Formatting as yyyy-MM-dd
                    // and parsing back drops the time part, so both become today at 00:00, and
                    // GetTransactionHistoryAllAsync widens them to a full day.
                    if (value.value.Equals("customs"))
                    {
                        StartDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                        EndDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                    }

                    // A new date filter always restarts at page 1, because the old page number may
                    // not exist in the new result set.
                    CurrentPage = 1;
                    LoadData();

                    SendTrackAnlytics($"TransactionFilter {value.value}");
                }
            }
        }

        public DelegateCommand FirstCommand { get; set; }
        public DelegateCommand PreviousCommand { get; set; }
        public DelegateCommand NextCommand { get; set; }
        public DelegateCommand LastCommand { get; set; }

        private const string SORT_KEY = "timestamp";
        private const string SORT_STATE = "descending";
        private List<StringData> _limitPerPageList;
        public List<StringData> LimitPerPageList
        {
            get { return _limitPerPageList; }
            set { SetProperty(ref _limitPerPageList, value); }
        }

        private StringData _selectedLimitPerPage;
        /// <summary>
        /// The constructor assigns the default page size while isInitial is true, so this setter
        /// stores it without loading. Later changes go back to page 1 and reload with the new
        /// limit, which GetTransactionHistoryAllAsync reads through int.Parse of value.
        /// </summary>
        public StringData SelectedLimitPerPage
        {
            get { return _selectedLimitPerPage; }
            set
            {
                SetProperty(ref _selectedLimitPerPage, value);
                if (!isInitial)
                {
                    CurrentPage = 1;
                    LoadData();

                    SendTrackAnlytics($"LimitPage {value.value}");
                }
            }
        }

        private int _currentPage;
        public int CurrentPage
        {
            get { return _currentPage; }
            set { SetProperty(ref _currentPage, value); }
        }

        private int _totalItems;
        public int TotalItems
        {
            get { return _totalItems; }
            set { SetProperty(ref _totalItems, value); }
        }

        private int _totalPages;
        public int TotalPages
        {
            get { return _totalPages; }
            set { SetProperty(ref _totalPages, value); }
        }

        private StringData _selectedFilterTransactionOffline;
        /// <summary>
        /// Offline filter is a day count used by GetTransactionOfflineAll. The offline list is not
        /// paged, so unlike the other filter setters this one does not reset CurrentPage.
        /// </summary>
        public StringData SelectedFilterTransactionOffline
        {
            get { return _selectedFilterTransactionOffline; }
            set
            {
                SetProperty(ref _selectedFilterTransactionOffline, value);
                if (!isInitial && value != null)
                {
                    LoadData();
                    string mode;
                    // The stored values are "1", "7", "30" and "365". Only the first three have
                    // their own analytics label, so the 365-day entry is reported as "All".
                    switch (int.Parse(value.value))
                    {
                        case 1:
                            mode = "Daily";
                            break;
                        case 7:
                            mode = "Weekly";
                            break;
                        case 30:
                            mode = "Monthly";
                            break;
                        default:
                            mode = "All";
                            break;
                    }
                    SendTrackAnlytics($"TransactionFilter {mode}");
                }
            }
        }

        private string _transactionHistoryMode;
        /// <summary>
        /// Holds "Success" for server history or "Fail" for the offline store. LoadData,
        /// GetTransactionHistoryList and OnToggleTransactioHistoryMode call Equals on it, so it
        /// must be set, as OnDialogOpened does, before any of them runs.
        /// </summary>
        public string TransactionHistoryMode
        {
            get
            {
                return _transactionHistoryMode;
            }
            set
            {
                SetProperty(ref _transactionHistoryMode, value);
            }
        }

        private int _widthModal;
        public int WidthModal
        {
            get { return _widthModal; }
            set { SetProperty(ref _widthModal, value); }
        }

        private bool _isPortrait;
        public bool IsPortrait
        {
            get { return _isPortrait; }
            set { SetProperty(ref _isPortrait, value); }
        }


        private bool _isShowProductCode;
        public bool isShowProductCode
        {
            get { return _isShowProductCode; }
            set { SetProperty(ref _isShowProductCode, value); }
        }

        private bool _isShowCopiedText;
        public bool isShowCopiedText
        {
            get { return _isShowCopiedText; }
            set { SetProperty(ref _isShowCopiedText, value); }
        }


        private bool _isShowNumberCopiedText;
        public bool isShowNumberCopiedText
        {
            get { return _isShowNumberCopiedText; }
            set { SetProperty(ref _isShowNumberCopiedText, value); }
        }

        private int _printCounter;

        public int PrintCounter
        {
            get { return _printCounter; }
            set { SetProperty(ref _printCounter, value); }
        }


        private bool _isShowCodeColumn;
        public bool isShowCodeColumn
        {
            get { return _isShowCodeColumn; }
            set { SetProperty(ref _isShowCodeColumn, value); }
        }

        private bool _isShowCodeTmpColumn;
        public bool isShowCodeTmpColumn
        {
            get { return _isShowCodeTmpColumn; }
            set { SetProperty(ref _isShowCodeTmpColumn, value); }
        }

        private bool _isShowTableNameColumn;
        public bool isShowTableNameColumn
        {
            get { return _isShowTableNameColumn; }
            set { SetProperty(ref _isShowTableNameColumn, value); }
        }

        /// <summary>
        /// Five column flags default to visible. OnDialogOpened overwrites them from
        /// SolveNorettings, and OnSaveShowColumnHeader writes them back.
        /// </summary>
        private bool _isShowCodeFullColumn = true;
        public bool isShowCodeFullColumn
        {
            get { return _isShowCodeFullColumn; }
            set { SetProperty(ref _isShowCodeFullColumn, value); }
        }

        private bool _isShowMemberColumn = true;
        public bool isShowMemberColumn
        {
            get { return _isShowMemberColumn; }
            set { SetProperty(ref _isShowMemberColumn, value); }
        }

        private bool _isShowListCountColumn = true;
        public bool isShowListCountColumn
        {
            get { return _isShowListCountColumn; }
            set { SetProperty(ref _isShowListCountColumn, value); }
        }

        private bool _isShowDateTimeColumn = true;
        public bool isShowDateTimeColumn
        {
            get { return _isShowDateTimeColumn; }
            set { SetProperty(ref _isShowDateTimeColumn, value); }
        }

        private bool _isShowPaymentColumn = true;
        public bool isShowPaymentColumn
        {
            get { return _isShowPaymentColumn; }
            set { SetProperty(ref _isShowPaymentColumn, value); }
        }


        private PermissionData _permission;
        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        #region Receipt
        private bool _isEnableNameMultipleLine;
        public bool isEnableNameMultipleLine
        {
            get { return _isEnableNameMultipleLine; }
            set { SetProperty(ref _isEnableNameMultipleLine, value); }
        }

        private bool _isShowAbbreviateMemberName;
        public bool isShowAbbreviateMemberName
        {
            get { return _isShowAbbreviateMemberName; }
            set { SetProperty(ref _isShowAbbreviateMemberName, value); }
        }

        /// <summary>
        /// Shared settings object taken from Utility.Instance.SolveNorettings when the dialog
        /// opens. OnSaveShowColumnHeader mutates this same instance and reassigns it to Utility.
        /// </summary>
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set
            {
                SetProperty(ref _shopSetting, value);
            }
        }

        private Staff _staffData;
        public Staff StaffData
        {
            get { return _staffData; }
            set { SetProperty(ref _staffData, value); }
        }

        private CashRegister _selectedCashRegister;

        public CashRegister SelectedCashRegister
        {
            get { return _selectedCashRegister; }
            set { SetProperty(ref _selectedCashRegister, value); }
        }

        private double _total;
        public double Total
        {
            get { return _total; }
            set { SetProperty(ref _total, value); }
        }

        private double _discount;
        public double Discount
        {
            get { return _discount; }
            set { SetProperty(ref _discount, value); }
        }

        private string _paymentTypeName;
        public string PaymentTypeName
        {
            get { return _paymentTypeName; }
            set { SetProperty(ref _paymentTypeName, value); }
        }

        private InstallmentData _installmentReceipt;
        public InstallmentData InstallmentReceipt
        {
            get { return _installmentReceipt; }
            set { SetProperty(ref _installmentReceipt, value); }
        }


        private string _cashRegisterName;
        public string CashRegisterName
        {
            get { return _cashRegisterName; }
            set { SetProperty(ref _cashRegisterName, value); }
        }

        private string _code;
        public string Code
        {
            get { return _code; }
            set { SetProperty(ref _code, value); }
        }

        private double _discountByPoints;
        public double DiscountByPoints
        {
            get { return _discountByPoints; }
            set { SetProperty(ref _discountByPoints, value); }
        }

        private double _discountByBill;
        public double DiscountByBill
        {
            get { return _discountByBill; }
            set { SetProperty(ref _discountByBill, value); }
        }

        private double _serviceChargeRate;
        public double ServiceChargeRate
        {
            get { return _serviceChargeRate; }
            set { SetProperty(ref _serviceChargeRate, value); }
        }

        private double _vatPercentDisplay;
        public double VatPercentDisplay
        {
            get { return _vatPercentDisplay; }
            set { SetProperty(ref _vatPercentDisplay, value); }
        }

        private double _subTotalAll;
        public double SubTotalAll
        {
            get { return _subTotalAll; }
            set { SetProperty(ref _subTotalAll, value); }
        }

        private double _subTotalExcludeVatValue;
        public double SubTotalExcludeVatValue
        {
            get { return _subTotalExcludeVatValue; }
            set { SetProperty(ref _subTotalExcludeVatValue, value); }
        }

        private double _grandTotalBeforeTax;
        public double GrandTotalBeforeTax
        {
            get { return _grandTotalBeforeTax; }
            set { SetProperty(ref _grandTotalBeforeTax, value); }
        }

        private double _taxVat;
        public double TaxVat
        {
            get { return _taxVat; }
            set { SetProperty(ref _taxVat, value); }
        }

        private double _serviceChargeValue;
        public double ServiceChargeValue
        {
            get { return _serviceChargeValue; }
            set { SetProperty(ref _serviceChargeValue, value); }
        }

        private double _roundingAmount;
        public double RoundingAmount
        {
            get { return _roundingAmount; }
            set { SetProperty(ref _roundingAmount, value); }
        }

        private DateTime _startDate;
        public DateTime StartDate
        {
            get { return _startDate; }
            set { SetProperty(ref _startDate, value); }
        }

        private DateTime _endDate;
        public DateTime EndDate
        {
            get { return _endDate; }
            set { SetProperty(ref _endDate, value); }
        }

        private string _receiptSize;
        public string ReceiptSize
        {
            get { return _receiptSize; }
            set { SetProperty(ref _receiptSize, value); }
        }

        private int _qRcodeheight;
        public int QRcodeHeight
        {
            get { return _qRcodeheight; }
            set { SetProperty(ref _qRcodeheight, value); }
        }

        private int _barcodeHeight;
        public int BarcodeHeight
        {
            get { return _barcodeHeight; }
            set { SetProperty(ref _barcodeHeight, value); }
        }

        private string _etaxCode;
        public string ETaxCode
        {
            get { return _etaxCode; }
            set { SetProperty(ref _etaxCode, value); }
        }

        private BitmapImage _etaxQRCodeImage;
        public BitmapImage ETaxQRCodeImage
        {
            get { return _etaxQRCodeImage; }
            set { SetProperty(ref _etaxQRCodeImage, value); }
        }

        private BitmapImage _footerQRCodeImage;
        public BitmapImage FooterQRCodeImage
        {
            get { return _footerQRCodeImage; }
            set { SetProperty(ref _footerQRCodeImage, value); }
        }

        private BitmapImage _transactionBarCodeImage;
        public BitmapImage TransactionBarCodeImage
        {
            get { return _transactionBarCodeImage; }
            set { SetProperty(ref _transactionBarCodeImage, value); }
        }

        private bool _isShowReceiptDateTime;
        public bool isShowReceiptDateTime
        {
            get { return _isShowReceiptDateTime; }
            set { SetProperty(ref _isShowReceiptDateTime, value); }
        }

        private string _receiptDateTime;
        public string ReceiptDateTime
        {
            get { return _receiptDateTime; }
            set { SetProperty(ref _receiptDateTime, value); }
        }

        private double _granTotal;
        public double GrandTotal
        {
            get { return _granTotal; }
            set { SetProperty(ref _granTotal, value); }
        }

        private double _paid;
        public double Paid
        {
            get { return _paid; }
            set { SetProperty(ref _paid, value); }
        }

        private double _change;
        public double Change
        {
            get { return _change; }
            set { SetProperty(ref _change, value); }
        }

        private string _fullNameMember;
        public string FullNameMember
        {
            get { return _fullNameMember; }
            set { SetProperty(ref _fullNameMember, value); }
        }

        private string _fullNameStaff;
        public string FullNameStaff
        {
            get { return _fullNameStaff; }
            set { SetProperty(ref _fullNameStaff, value); }
        }

        private int _paymentType;
        public int PaymentType
        {
            get { return _paymentType; }
            set { SetProperty(ref _paymentType, value); }
        }

        private Member _memberData;
        public Member MemberData
        {
            get { return _memberData; }
            set { SetProperty(ref _memberData, value); }
        }

        private TransactionHistory _transactionHistory;
        public TransactionHistory TransactionHistory
        {
            get { return _transactionHistory; }
            set { SetProperty(ref _transactionHistory, value); }
        }

        /// <summary>
        /// Receipt calculation version of the transaction being rendered. SetReceiptData switches
        /// between stored totals for version 2 and above and reconstructed totals for older
        /// versions.
        /// </summary>
        private int _calculateVersionCode;
        public int CalculateVersionCode
        {
            get { return _calculateVersionCode; }
            set { SetProperty(ref _calculateVersionCode, value); }
        }

        #endregion

        #region Preview
        private double _previewHeaderImageSize;
        public double PreviewHeaderImageSize
        {
            get { return _previewHeaderImageSize; }
            set { SetProperty(ref _previewHeaderImageSize, value); }
        }
       

        /// <summary>
        /// Math.Max(1, 19) evaluates to 19 and Math.Max(1, 25) to 25. SetupReceipt assigns the same
        /// values again each time the dialog opens.
        /// </summary>
        private double _previewHeaderFontSize = Math.Max(1, 19);
        public double PreviewHeaderFontSize
        {
            get { return _previewHeaderFontSize; }
            set { SetProperty(ref _previewHeaderFontSize, value); }
        }

        private double _previewSubHeaderFontSize = Math.Max(1, 19);
        public double PreviewSubHeaderFontSize
        {
            get { return _previewSubHeaderFontSize; }
            set { SetProperty(ref _previewSubHeaderFontSize, value); }
        }

        private double _previewOrderFontSize = Math.Max(1, 19);
        public double PreviewOrderFontSize
        {
            get { return _previewOrderFontSize; }
            set { SetProperty(ref _previewOrderFontSize, value); }
        }

        private double _previewSummaryFontSize = Math.Max(1, 19);
        public double PreviewSummaryFontSize
        {
            get { return _previewSummaryFontSize; }
            set { SetProperty(ref _previewSummaryFontSize, value); }
        }

        private double _previewGrandTotalFontSize = Math.Max(1, 25);
        public double PreviewGrandTotalFontSize
        {
            get { return _previewGrandTotalFontSize; }
            set { SetProperty(ref _previewGrandTotalFontSize, value); }
        }

        private double _previewFooterFontSize = Math.Max(1, 19);
        public double PreviewFooterFontSize
        {
            get { return _previewFooterFontSize; }
            set { SetProperty(ref _previewFooterFontSize, value); }
        }

        private string _fontWeight;

        public string FontWeight
        {
            get { return _fontWeight; }
            set { SetProperty(ref _fontWeight, value); }
        }

        private string _toppingLayout;

        public string ToppingLayout
        {
            get { return _toppingLayout; }
            set { SetProperty(ref _toppingLayout, value); }
        }

        private int _vatLayout;

        public int VatLayout
        {
            get { return _vatLayout; }
            set { SetProperty(ref _vatLayout, value); }
        }

        #endregion

        #region CCTV   
        private CCTVSetting _cctvSetting;

        public CCTVSetting CCTVSetting
        {
            get { return _cctvSetting; }
            set { SetProperty(ref _cctvSetting, value); }
        }
        #endregion
        /// <summary>
        /// Commands built in the constructor, where their can-execute callbacks are attached. The
        /// other commands below are created lazily on first access through the null-coalescing
        /// pattern.
        /// </summary>
        public DelegateCommand SyncTransactionAllCommand { get; private set; }
        public DelegateCommand PrintReportSaleProductDailyCommand { get; private set; }
        public DelegateCommand<string> ToggleTransactioHistoryModeCommand { get; private set; }
        public DelegateCommand<TransactionData> SyncTransactionItemCommand { get; private set; }

        private DelegateCommand<object> _previewReceiptAbbreviation;
        /// <summary>
        /// The null-coalescing assignment creates the command on first binding and returns the same
        /// instance afterwards.
        /// </summary>
        public DelegateCommand<object> PreviewReceiptAbbCommand =>
            _previewReceiptAbbreviation ?? (_previewReceiptAbbreviation = new DelegateCommand<object>(OnPreviewReceiptAbbreviation));


        private DelegateCommand<object> _previewReceiptMainDefault;
        public DelegateCommand<object> PreviewReceiptMainDefault =>
            _previewReceiptMainDefault ?? (_previewReceiptMainDefault = new DelegateCommand<object>(OnPreviewReceiptMainDefault));


        private DelegateCommand<object> _previewReceiptOrder;
        public DelegateCommand<object> PreviewReceiptOrderCommand =>
            _previewReceiptOrder ?? (_previewReceiptOrder = new DelegateCommand<object>(OnPreviewReceiptOrder));


        private DelegateCommand<object> _previewReceiptDelivery;
        public DelegateCommand<object> PreviewReceiptDeliveryCommand =>
            _previewReceiptDelivery ?? (_previewReceiptDelivery = new DelegateCommand<object>(OnPreviewReceiptDelivery));

        private DelegateCommand<object> _clickTaxInvoiceButtonCommand;
        public DelegateCommand<object> ClickTaxInvoiceButtonCommand =>
            _clickTaxInvoiceButtonCommand ?? (_clickTaxInvoiceButtonCommand = new DelegateCommand<object>(OnClickTaxInvoiceButton));

        private DelegateCommand<object> _undoTransactionItemCommand;
        public DelegateCommand<object> UndoTransactionItemCommand =>
            _undoTransactionItemCommand ?? (_undoTransactionItemCommand = new DelegateCommand<object>(OnUndoTransactionItem));


        private DelegateCommand<object> _reOrderThisTransactionItemCommand;
        public DelegateCommand<object> ReOrderThisTransactionItemCommand =>
            _reOrderThisTransactionItemCommand ?? (_reOrderThisTransactionItemCommand = new DelegateCommand<object>(OnReorderThisTransactionItem));
   
        private DelegateCommand<object> _shareInClipboardThisTransactionItemCommand;
        public DelegateCommand<object> ShareInClipboardThisTransactionItemCommand =>
            _shareInClipboardThisTransactionItemCommand ?? (_shareInClipboardThisTransactionItemCommand = new DelegateCommand<object>(OnShareInClipboardThisTransactionItemCommand));

        private DelegateCommand<object> _shareReceiptToLineCommand;
        public DelegateCommand<object> ShareReceiptToLineCommand =>
            _shareReceiptToLineCommand ?? (_shareReceiptToLineCommand = new DelegateCommand<object>(OnShareReceiptToLine));

        /// <summary>
        /// Prepares loggers, services, empty collections, the page-size list and the paging
        /// commands. It also checks connectivity and starts listening for network changes, which
        /// OnDialogClosed stops again.
        /// </summary>
        public TransactionViewModel(IRegionManager regionManager, IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            // Both log files live in a fixed subfolder of the user's LocalApplicationData.
            string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs";
            // Text log with millisecond timestamps, one file per day, 14 files kept, each capped
            // at 1073741824 bytes (1 GiB). shared: true lets more than one logger or process
            // append to the same file.
            _log = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(logFolder, "log.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824L,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14)
                .CreateLogger();
            // Error log written as JSON with exception details destructured, keeping 7 daily files
            // under the same 1 GiB cap.
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails(new DestructuringOptionsBuilder().WithDefaultDestructurers())
                .WriteTo.File(new JsonFormatter("\n\n", true), Path.Combine(logFolder, "error.txt"),
                    fileSizeLimitBytes: 1073741824L,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7)
                .CreateLogger();
            _regionManager = regionManager;
            _dialogService = dialogService;
            _ea = ea;
            // Suspends the app-wide inactivity policy while this dialog is alive. OnDialogClosed
            // sets the flag back to false.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;
            _realmManager = new RealmManager();
            _repository = repository;
            Permission = PermissionHelper.Instance.permission;
            SyncTransactionAllCommand = new DelegateCommand(OnSyncTransactionAll, OnCanExecuteAll);
            PrintReportSaleProductDailyCommand = new DelegateCommand(OnChooseDayForPrintReport, OnCanExecutePrintReport);
            SyncTransactionItemCommand = new DelegateCommand<TransactionData>(OnSyncTransactionItem, data => OnCanExecuteItem());
            ToggleTransactioHistoryModeCommand = new DelegateCommand<string>(OnToggleTransactioHistoryMode);
            MemberList = new ObservableCollection<Member>();
            FilterTransactionList = new ObservableCollection<StringData>();
            FilterTransactionOfflineList = new ObservableCollection<StringData>();
            TransactionSuccessList = new ObservableCollection<TransactionHistory>();
            TransactionFailList = new ObservableCollection<TransactionData>();
            // Initial connectivity. From here on NetworkChange_NetworkAvailabilityChanged keeps
            // isOnline current, which gates both sync commands and the report command.
            isOnline = DetectedConnectInternet.IsConnectedToInternet();
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            LimitPerPageList = new List<StringData>();
            LimitPerPageList.Add(new StringData { name = "5", value = "5" });
            LimitPerPageList.Add(new StringData { name = "8", value = "8" });
            LimitPerPageList.Add(new StringData { name = "10", value = "10" });
            LimitPerPageList.Add(new StringData { name = "25", value = "25" });
            LimitPerPageList.Add(new StringData { name = "50", value = "50" });
            LimitPerPageList.Add(new StringData { name = "100", value = "100" });
            // isInitial must be true before SelectedLimitPerPage is assigned, or its setter would
            // call LoadData while TransactionHistoryMode is still null.
            isInitial = true;
            CurrentPage = 1;
            TotalItems = 0;
            TotalPages = 1;
            // Index 1 is the "8" entry, so pages start with 8 rows.
            SelectedLimitPerPage = LimitPerPageList[1];
            // Paging commands are created after the first page-size assignment.
            // UpdateCanExecuteButton dereferences them without null checks, so it must not run
            // before this point.
            FirstCommand = new DelegateCommand(OnShowFirstPage, OnCanExecuteFirstPage);
            PreviousCommand = new DelegateCommand(OnShowPreviousPage, OnCanExecutePreviousPage);
            NextCommand = new DelegateCommand(OnShowNextPage, OnCanExecuteNextPage);
            LastCommand = new DelegateCommand(OnShowLastPage, OnCanExecuteLastPage);
        }

        /// <summary>
        /// Renders the receipt of one transaction off-screen, captures it as an image and sends it
        /// through the shop's notification token. If sharing is disabled or the token is blank, the
        /// method does nothing at all.
        /// </summary>
        private async void OnShareReceiptToLine(object item)
        {
            string token = ShopSetting.notification_token;
            bool shareEnabled = ShopSetting.notification_enables;

            if (shareEnabled && !String.IsNullOrWhiteSpace(token))
            {
                try
                {
                    ShowLoading();
                    // The 200 ms pause lets the loading indicator appear before the synchronous
                    // preparation work below.
                    await Task.Delay(200);
                    TransactionHistory transaction = (TransactionHistory)item;
                    bool settingShopTaxInclusive = transaction.setting_shop_tax_inclusive;
                    int orderPriceRoundingRule = transaction.order_price_rounding_rule;
                    double orderPriceRoundingRuleValue = transaction.order_price_rounding_rule_value;
                    Member buyerDetail = transaction.buyer_detail;
                    // The transaction's order list goes to ShopHelper together with the rounding
                    // rules, buyer, ceiling status and tax-inclusive flag stored on the
                    // transaction. The receipt is then prepared with the settings in force at sale
                    // time rather than the shop's current ones.
                    ShopHelper.Instance.HandleUpdateOrderListForReceipt(transaction.order_list, buyerDetail, orderPriceRoundingRule, orderPriceRoundingRuleValue, transaction.ceiling_status, settingShopTaxInclusive,transaction.order_discount_rounding_rule, transaction.order_discount_rounding_rule_value);
                    TransactionHistory = transaction;
                    CalculateVersionCode = transaction.version_code;
                    // Newer transactions carry a list of payment segments. Older ones have a
                    // single segment_detail_type, which is wrapped in a one-item list so the
                    // lookup below works the same for both.
                    if (TransactionHistory.segment_detail_type_list != null && TransactionHistory.segment_detail_type_list.Count > 0)
                    {
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(TransactionHistory.segment_detail_type_list);
                    }
                    else
                    {
                        List<SegmentDetail> segmentDetailTypeList = new List<SegmentDetail> { TransactionHistory.segment_detail_type };
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(segmentDetailTypeList);
                    }
                    // The wrapped single segment may be null, hence the null check. The first
                    // segment with pay_type 12 supplies the reference number shown as
                    // FoodDeliveryNumber.
                    SegmentDetail firstSegmentDetailWithType = SegmentDetailTypeList
                        .FirstOrDefault(segment => segment != null && segment.pay_type == 12);

                    if (firstSegmentDetailWithType != null)
                    {
                        FoodDeliveryNumber = !string.IsNullOrWhiteSpace(firstSegmentDetailWithType.reference_number) ? firstSegmentDetailWithType.reference_number : null;
                    }
                    else
                    {
                        FoodDeliveryNumber = null;
                    }
                    // SetReceiptData is async void and is not awaited. Its printer lookup, barcode
                    // generation and installment loading may still be running while the code below
                    // continues.
                    SetReceiptData();
                    bool hideZeroPriceOrders = Utility.Instance.SolveNorettings.hideZeroPriceOrderInReceipt;
                    // With the setting on, orders priced 0 and promotions with discount_max 0 are
                    // dropped from the rendered receipt. With it off, the transaction's own lists
                    // are bound directly.
                    if (hideZeroPriceOrders)
                    {
                        HistoryOrderList = TransactionHistory.order_list.Where(order => !hideZeroPriceOrders || order.price > 0).ToList();
                        HistoryPromotionList = TransactionHistory.promotions.Where(order => !hideZeroPriceOrders || order.discount_max > 0).ToList();
                    }
                    else
                    {
                        HistoryOrderList = TransactionHistory.order_list;
                        HistoryPromotionList = TransactionHistory.promotions;
                    }

                    // Fixed wait for the template to render before capture: 0.08 s per order line
                    // with a floor of 1 s. For 5 lines, 0.4 s is raised to 1 s. For 30 lines the
                    // wait is 2.4 s.
                    double waitForUIRender = 0.08 * TransactionHistory.order_list.Count;
                    waitForUIRender = waitForUIRender > 1 ? waitForUIRender : 1;
                    await Task.Delay(TimeSpan.FromSeconds(waitForUIRender));
                    // The capture target is the element named RootReceipt inside the preview
                    // template view, so _PreviewReceiptTemplateView must be set before this
                    // command runs.
                    DependencyObject previewReceiptTemplate = _PreviewReceiptTemplateView.FindName("RootReceipt") as DependencyObject;
                    var element = previewReceiptTemplate as FrameworkElement;
                    // Capturing a WPF element has to happen on a dispatcher thread, so it is
                    // marshalled through InvokeAsync and the resulting bytes are awaited.
                    byte[] result = await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                    {
                        return Utility.Instance.CaptureElementToByteArray(element);
                    });
                    byte[] imageData = result;
                    // The image goes out with the shop's notification name as the title and an
                    // empty message, and with the shop name attached.
                    Utility.Instance.SendNotifyWithImage(ShopSetting.notification_name, "", imageData, token, ShopSetting.name);
                    HideLoading();
                    notifier.ShowSuccess("แชร์รูปสำเร็จ!");
                }
                catch (Exception exc)
                {
                    HideLoading();
                    ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                }

            }
        }

        private ObservableCollection<SegmentDetail> _segmentDetailTypeList;
        public ObservableCollection<SegmentDetail> SegmentDetailTypeList
        {
            get
            {
                return _segmentDetailTypeList;
            }
            set
            {
                SetProperty(ref _segmentDetailTypeList, value);
            }
        }

        private DelegateCommand<object> _saveImageReceiptCommand;

        public DelegateCommand<object> SaveImageReceiptCommand =>
            _saveImageReceiptCommand ?? (_saveImageReceiptCommand = new DelegateCommand<object>(OnSaveImageReceipt));

        /// <summary>
        /// Follows the same preparation as OnShareReceiptToLine, including the 1-second minimum
        /// render wait, but writes the captured receipt to a JPEG file instead of sending it.
        /// </summary>
        private async void OnSaveImageReceipt(object item)
        {
            try
            {
                ShowLoading();
                await Task.Delay(200);
                TransactionHistory transaction = (TransactionHistory)item;
                CalculateVersionCode = transaction.version_code;
                bool settingShopTaxInclusive = transaction.setting_shop_tax_inclusive;
                int orderPriceRoundingRule = transaction.order_price_rounding_rule;
                double orderPriceRoundingRuleValue = transaction.order_price_rounding_rule_value;
                Member buyerDetail = transaction.buyer_detail;
                ShopHelper.Instance.HandleUpdateOrderListForReceipt(transaction.order_list, buyerDetail, orderPriceRoundingRule, orderPriceRoundingRuleValue, transaction.ceiling_status, settingShopTaxInclusive, transaction.order_discount_rounding_rule, transaction.order_discount_rounding_rule_value);
                TransactionHistory = transaction;
                if (TransactionHistory.segment_detail_type_list != null && TransactionHistory.segment_detail_type_list.Count > 0)
                {
                    SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(TransactionHistory.segment_detail_type_list);
                }
                else
                {
                    List<SegmentDetail> segmentDetailTypeList = new List<SegmentDetail> { TransactionHistory.segment_detail_type };
                    SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(segmentDetailTypeList);
                }
                SegmentDetail firstSegmentDetailWithType = SegmentDetailTypeList
                        .FirstOrDefault(segment => segment != null && segment.pay_type == 12);

                if (firstSegmentDetailWithType != null)
                {
                    FoodDeliveryNumber = !string.IsNullOrWhiteSpace(firstSegmentDetailWithType.reference_number) ? firstSegmentDetailWithType.reference_number : null;
                }
                else
                {
                    FoodDeliveryNumber = null;
                }
                SetReceiptData();
                bool hideZeroPriceOrders = Utility.Instance.SolveNorettings.hideZeroPriceOrderInReceipt;
                if (hideZeroPriceOrders)
                {
                    HistoryOrderList = TransactionHistory.order_list.Where(order => !hideZeroPriceOrders || order.price > 0).ToList();
                    HistoryPromotionList = TransactionHistory.promotions.Where(order => !hideZeroPriceOrders || order.discount_max > 0).ToList();
                }
                else
                {
                    HistoryOrderList = TransactionHistory.order_list;
                    HistoryPromotionList = TransactionHistory.promotions;
                }
                double waitForUIRender = 0.08 * TransactionHistory.order_list.Count;
                waitForUIRender = waitForUIRender > 1 ? waitForUIRender : 1;
                await Task.Delay(TimeSpan.FromSeconds(waitForUIRender));
                DependencyObject previewReceiptTemplate = _PreviewReceiptTemplateView.FindName("RootReceipt") as DependencyObject;
                var element = previewReceiptTemplate as FrameworkElement;

                // The document code picked by the converter becomes the file-name suffix, so
                // receipts from the same day get distinct files.
                string documentCode = new GetDocumentCodeFromTransactionConverter().GetCode(TransactionHistory);
                DateTime currentDate = DateTime.Parse(TransactionHistory.timestamp);
                // The fixed en-US culture keeps the year in the Gregorian calendar whatever
                // culture the machine uses, so names look like Receipt_yyyy_MM_dd_ followed by the
                // code.
                string dateString = currentDate.ToString("yyyy_MM_dd", new CultureInfo("en-US"));
                string filename = $"Receipt_{dateString}_"+documentCode;
                // As with the byte capture, rendering the element to a file is done on the
                // dispatcher. Where the file lands is decided inside CaptureElementToJpgFile.
                await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                {
                    Utility.Instance.CaptureElementToJpgFile(element, filename);
                });
                HideLoading();
            }
            catch (Exception exc)
            {
                HideLoading();
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        private DelegateCommand _startDateCommand;
        public DelegateCommand StartDateCommand =>
            _startDateCommand ?? (_startDateCommand = new DelegateCommand(OnStartDate));
        private DelegateCommand _endDateCommand;
        public DelegateCommand EndDateCommand =>
            _endDateCommand ?? (_endDateCommand = new DelegateCommand(OnEndDate));
        private DelegateCommand _saveShowColumnHeaderCommand;
        public DelegateCommand SaveShowColumnHeaderCommand =>
            _saveShowColumnHeaderCommand ?? (_saveShowColumnHeaderCommand = new DelegateCommand(OnSaveShowColumnHeader));



        private async void OnSaveShowColumnHeader()
        {
            // The in-memory settings are updated first, so anything reading
            // Utility.Instance.SolveNorettings sees the new columns even before the SQLite write
            // completes.
            SolveNorettings.isShowCodeFullColumn = isShowCodeFullColumn;
            SolveNorettings.isShowMemberColumn = isShowMemberColumn;
            SolveNorettings.isShowListCountColumn = isShowListCountColumn;
            SolveNorettings.isShowDateTimeColumn = isShowDateTimeColumn;
            SolveNorettings.isShowPaymentColumn = isShowPaymentColumn;
            Utility.Instance.SolveNorettings = SolveNorettings;
            // The dictionary keys are the field names handed to UpdateFields and match the five
            // column flags copied above. A new persisted column needs both an assignment and a key
            // here.
            await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
{
    { "isShowCodeFullColumn", isShowCodeFullColumn },
    { "isShowMemberColumn", isShowMemberColumn },
    { "isShowListCountColumn", isShowListCountColumn },
    { "isShowDateTimeColumn", isShowDateTimeColumn },
    { "isShowPaymentColumn", isShowPaymentColumn }
});
        }


        private DelegateCommand<object> _gotoCCTVFolderCommand;
        public DelegateCommand<object> GotoCCTVFolderCommand =>
            _gotoCCTVFolderCommand ?? (_gotoCCTVFolderCommand = new DelegateCommand<object>(OnGotoCCTVFolder));

        private bool _isShowCCTVButton;

        public bool isShowCCTVButton
        {
            get { return _isShowCCTVButton; }
            set { SetProperty(ref _isShowCCTVButton, value); }
        }

        /// <summary>
        /// Opens Explorer on the CCTV recording saved for a transaction. It does nothing when no
        /// CCTV setting was loaded or recording is disabled.
        /// </summary>
        private void OnGotoCCTVFolder(object item)
        {
            if (CCTVSetting != null && CCTVSetting.isEnable)
            {
                TransactionHistory transaction = (TransactionHistory)item;
                string fileName = Utility.Instance.GetFileCode(transaction);
                // A fileType of "video" means the recording is an mp4. Any other value is treated
                // as a jpg snapshot.
                string fileExtension = CCTVSetting.fileType.Equals("video") ? "mp4" : "jpg";
                string cctvFile = Path.Combine(CCTVSetting.outputPath, fileName + "." + fileExtension);

                if (File.Exists(cctvFile))
                {
                    // Explorer's /select switch opens the folder with the file highlighted instead
                    // of opening the file.
                    string argument = "/select, \"" + cctvFile;
                    Process.Start("explorer.exe", argument);
                }
                else
                {
                    // If the file is missing, the alert names the expected file so the user can
                    // look for it by hand.
                    ShowAlertMessage("ไม่พบไฟล์นี้ " + fileName + "." + fileExtension, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
        }

        /// <summary>
        /// Only the first stored CCTV configuration is used. With no rows, CCTVSetting stays null
        /// and the CCTV button keeps its default hidden state.
        /// </summary>
        private async void GetCCTVSettings()
        {
            List<CCTVSetting> CCTVList = await SQLiteHelper.Instance.GetCCTVList();
            if (CCTVList.Count > 0)
            {
                CCTVSetting = CCTVList[0];
                this.isShowCCTVButton = CCTVSetting.isEnable;
            }
        }

        /// <summary>
        /// Copies one TransactionHistory into the bindable receipt properties used by the preview
        /// template. TransactionHistory, CalculateVersionCode and ShopSetting must already be set
        /// by the caller.
        /// </summary>
        private async void SetReceiptData()
        {
            List<Printer> printerList = await SQLiteHelper.Instance.GetPrinterAllAsync();
            // The default printer is the first one that is both enabled and marked default. If
            // none matches, a new Printer with default values stands in, so the flags read from it
            // later never hit null.
            Printer selectedPrinter = printerList.Where(printer => printer.isEnablePrinter && printer.isDefault).FirstOrDefault() ?? new Printer();

            PreviewHeaderImageSize = 360;
            // Max over an empty sequence throws, so the transaction must have at least one order
            // line here.
            StockOrderMax = TransactionHistory.order_list.Max(order => order.stock);
            isShowPricePerUnit = false;
            // Price per unit is shown only when some line has a quantity other than 1 and the
            // printer enables it. With quantities 1, 1 and 2 the printer's flag decides. With all
            // quantities 1 it stays false.
            TransactionHistory.order_list.ForEach(order =>
            {
                if (order.stock != 1.0)
                {
                    isShowPricePerUnit = selectedPrinter.isEnablePricePerUnit;
                }
            });

            // Version 2 and later store their totals on the transaction, so the receipt reads them
            // directly. Earlier versions rebuild the pre-discount total from the fields that were
            // saved then.
            if (CalculateVersionCode >= 2)
            {
                // Sum of each line's discounted price, accumulated with the Addition extension
                // instead of plain double addition, starting from 0.
                Total = TransactionHistory.order_list.Aggregate(0d,
                        (sum, item) => sum.Addition(item.total_price_include_discount).ToDouble());
                if (TransactionHistory.service_charge_total > 0)
                {
                    // The percentage is stored as a fraction, so 0.1 becomes a displayed rate of
                    // 10.
                    ServiceChargeRate = TransactionHistory.service_charge_percent * 100;
                    ServiceChargeValue = TransactionHistory.service_charge_total;
                }
                TaxVat = TransactionHistory.total_vat;
                // The rounding amount excluding VAT is preferred when it is nonzero. Otherwise the
                // plain rounding amount is shown.
                RoundingAmount = TransactionHistory.rounding_amount_exclude_vat != 0
                    ? TransactionHistory.rounding_amount_exclude_vat
                    : TransactionHistory.rounding_amount;
            }
            else
            {
                if (TransactionHistory.service_charge_total > 0)
                {
                    // In the older layout the discount is added back to reach the gross figure.
                    // For example, before_service_charge 450 with discount 50 gives Total 500.
                    Total = TransactionHistory.before_service_charge.Addition(TransactionHistory.discount).ToDouble();
                    ServiceChargeRate = TransactionHistory.service_charge_percent * 100;
                    ServiceChargeValue = TransactionHistory.service_charge_total;
                }
                else if (TransactionHistory.register_vat && TransactionHistory.product_tax_inclusive &&
                         TransactionHistory.vat_layout == 2)
                {
                    // For VAT-registered, tax-inclusive transactions with VAT layout 2, the gross
                    // total is the VAT-inclusive and VAT-exclusive subtotals plus the discount.
                    Total = TransactionHistory.sub_total.Addition(TransactionHistory.sub_total_exclude_vat)
                        .Addition(TransactionHistory.discount).ToDouble();
                }
                else
                {
                    // Otherwise grand_total plus discount is taken as the gross total. For
                    // example, grand_total 90 with discount 10 shows Total 100.
                    Total = TransactionHistory.grand_total.Addition(TransactionHistory.discount).ToDouble();
                }
                int decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;

                // Older transactions have no stored VAT total, so it is recomputed from the
                // subtotals and grand total at the shop currency's decimal places.
                TaxVat = ShopHelper.Instance.GetVatForReceipt(TransactionHistory.sub_total_exclude_vat,
                    TransactionHistory.sub_total, TransactionHistory.grand_total, decimalPlaces);
                RoundingAmount = TransactionHistory.rounding_amount;

            }
            // VAT layout 2 shows the sum of both subtotals as the overall subtotal. Every other
            // layout uses the grand total.
            if (TransactionHistory.vat_layout == 2)
            {
                SubTotalAll = TransactionHistory.sub_total_exclude_vat
                    .Addition(TransactionHistory.sub_total)
                    .ToDouble();
            }
            else
            {
                SubTotalAll = TransactionHistory.grand_total;
            }
            ReceiptSize = "Full";
            // The heights scale from the shop's barcode scale setting: 100 px for the 1-D barcode
            // and 200 px for QR codes per unit of scale. A scale of 1.5 gives 150 and 300, and the
            // int cast truncates any fraction.
            BarcodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 100);
            QRcodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 200);
            isShowReceiptDateTime = true;
            var stringDateTime = TransactionHistory.timestamp;
            // The timestamp is parsed and shown as day/month/year with 24-hour time, using en-US
            // formatting so the digits and calendar do not follow the machine culture.
            ReceiptDateTime = DateTime.Parse(stringDateTime).ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US"));
            MemberData = TransactionHistory.buyer_detail;
            // The staff member who actually served the sale takes precedence over the one recorded
            // on the transaction.
            StaffData = TransactionHistory.actual_staff_detail != null ? TransactionHistory.actual_staff_detail : TransactionHistory.staff_detail;
            SelectedCashRegister = TransactionHistory.cash_register;

            // The footer QR code is generated only when the shop has a non-empty receipt QR value.
            // Otherwise FooterQRCodeImage keeps whatever it held before.
            if (ShopSetting.qrcode_receipt != null && ShopSetting.qrcode_receipt != "")
            {
                await GenerateFooterQRcode(ShopSetting.qrcode_receipt);
            }
            if (ShopSetting.barcode_status)
            {
                // The barcode encodes the abbreviated tax invoice code, or the credit-delivery
                // code when there is no abbreviated invoice. With neither, it is an empty string.
                string barcodeValue = "";
                if (TransactionHistory.reference_tax_invoice_abbreviate != null)
                {
                    barcodeValue = TransactionHistory.reference_tax_invoice_abbreviate.code;
                }
                else if (TransactionHistory.reference_credit_delivery != null)
                {
                    barcodeValue = TransactionHistory.reference_credit_delivery.code;
                }
                await GenerateTransactionBarcodeImage(barcodeValue);
            }
            // When the abbreviated invoice carries an e-tax code, a share address is built from
            // the upper-cased code and the shop's dbname and encoded as a QR code. Otherwise both
            // e-tax fields are cleared so a previous receipt's QR does not carry over.
            if (TransactionHistory.reference_tax_invoice_abbreviate != null && !string.IsNullOrWhiteSpace(TransactionHistory.reference_tax_invoice_abbreviate.etax_code))
            {
                ETaxCode = TransactionHistory.reference_tax_invoice_abbreviate.etax_code.ToUpper();
                string URL = "https://share.example/share/e-tax/" + ETaxCode + "?shopId=" + ShopSetting.dbname;
                await GenerateETaxQRcode(URL);

            }
            else
            {
                ETaxCode = "";
                ETaxQRCodeImage = null;
            }

            Discount = TransactionHistory.discount;
            DiscountByBill = TransactionHistory.discount_by_bill;
            DiscountByPoints = TransactionHistory.discount_by_points;
            GrandTotal = TransactionHistory.grand_total;
            // Installment data is fetched from the server only for installment sales. The last
            // entry of the returned list is the one printed.
            if (TransactionHistory.installment_status)
            {
                try
                {
                    InfoResponseList<InstallmentData> installments = await _repository.LoadInstallmentsByTransactionIdAsync(TransactionHistory._id);

                    if (installments.data.Count > 0)
                    {
                        InstallmentReceipt = installments.data[installments.data.Count - 1];
                    }
                }
                catch (Exception e)
                {
                    // A failed installment lookup is written to the global Serilog logger and the
                    // receipt still renders, just without installment details.
                    Log.Error(e, "Transaction: LoadInstallmentsByTransactionIdAsync failed");
                }
            }
            Paid = TransactionHistory.paid;
            Change = TransactionHistory.change;
            FullNameMember = ShopHelper.Instance.GetFullNameMember(MemberData);
            FullNameStaff = ShopHelper.Instance.GetFullNameStaffOnReceipt(StaffData);
            PaymentType = TransactionHistory.segment_type;
            // The payment name is resolved from the single segment type, the shop settings and the
            // multi-channel flag together.
            PaymentTypeName = Utility.Instance.GetPaymentTypeName(TransactionHistory.segment_detail_type, ShopSetting, TransactionHistory.multi_channel_payment);
            SubTotalExcludeVatValue = TransactionHistory.sub_total_exclude_vat;
            GrandTotalBeforeTax = TransactionHistory.sub_total;
            VatPercentDisplay = TransactionHistory.tax_percent * 100;
            CashRegisterName = SelectedCashRegister != null ? SelectedCashRegister.name : "";
            Code = Utility.Instance.GetCodeABB(TransactionHistory);
            VatLayout = TransactionHistory.vat_layout;
        }

        /// <summary>
        /// Encodes qrValue as a 200×200 QR code with no quiet-zone margin and publishes it to
        /// FooterQRCodeImage. Any encoding or imaging failure leaves FooterQRCodeImage null.
        /// </summary>
        private async Task GenerateFooterQRcode(string qrValue)
        {
            try
            {
                var _tmpQRCodeImage = new BitmapImage();
                // Encoding and the JPEG write run on a pool thread. The BitmapImage is initialised
                // back on the UI dispatcher, because the bound property is read by WPF there.
                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BarcodeWriter _writer = new BarcodeWriter();
                        _writer.Format = BarcodeFormat.QR_CODE;
                        _writer.Options = new EncodingOptions()
                        {
                            Height = 200,
                            Width = 200,
                            Margin = 0,
                            PureBarcode = true,
                        };
                        // The System.Drawing bitmap is disposed as soon as its JPEG bytes are in
                        // the memory stream. Rewinding the stream to 0 lets the decoder read from
                        // the start.
                        using (System.Drawing.Bitmap map = _writer.Write(qrValue))
                        {
                            map.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        // CacheOption OnLoad makes EndInit read all pixels right away, so the
                        // image stays valid after the surrounding using block disposes the memory
                        // stream.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            FooterQRCodeImage = _tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception)
            {
                FooterQRCodeImage = null;
            }
        }

        /// <summary>
        /// Same pipeline as GenerateFooterQRcode, with a 200×200 QR code, but for the e-tax share
        /// address. Failures leave ETaxQRCodeImage null.
        /// </summary>
        private async Task GenerateETaxQRcode(string code)
        {
            try
            {
                var _tmpQRCodeImage = new BitmapImage();
                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BarcodeWriter _writer = new BarcodeWriter();
                        _writer.Format = BarcodeFormat.QR_CODE;
                        _writer.Options = new EncodingOptions()
                        {
                            Height = 200,
                            Width = 200,
                            Margin = 0,
                            PureBarcode = true,
                        };
                        using (System.Drawing.Bitmap map = _writer.Write(code))
                        {
                            map.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            ETaxQRCodeImage = _tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception)
            {
                ETaxQRCodeImage = null;
            }
        }

        /// <summary>
        /// Same pipeline as the QR generators, but produces a CODE_128 linear barcode 200 wide and
        /// 50 high. Any exception from the writer, for example for content it cannot encode, leaves
        /// TransactionBarCodeImage null.
        /// </summary>
        private async Task GenerateTransactionBarcodeImage(string barcodeValue)
        {
            try
            {
                var _tmpQRCodeImage = new BitmapImage();
                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BarcodeWriter _writer = new BarcodeWriter();
                        _writer.Format = BarcodeFormat.CODE_128;
                        _writer.Options = new EncodingOptions()
                        {
                            Height = 50,
                            Width = 200,
                            Margin = 0,
                            PureBarcode = true,
                        };
                        using (System.Drawing.Bitmap map = _writer.Write(barcodeValue))
                        {
                            map.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            TransactionBarCodeImage = _tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception)
            {
                TransactionBarCodeImage = null;
            }
        }
        /// <summary>
        /// Builds a plain-text version of the receipt and puts it on the clipboard, one line per
        /// entry joined with newlines. The confirmation alert passes the translated share title as
        /// its message.
        /// </summary>
        private void OnShareInClipboardThisTransactionItemCommand(object item)
        {
            try
            {
                TransactionHistory transaction = (TransactionHistory)item;
                int versionCode = transaction.version_code;
                // The order list is round-tripped through serialisation into Product objects, so
                // GetTextOrders works on separate copies rather than the transaction's own lines.
                List<Product> productList = Utility.Instance.DeserializeObjectList<Product>(
                    Utility.Instance.SerializeObject(transaction.order_list));
                int decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                // Versions 2 and above use the stored VAT total. Older ones recompute it exactly
                // as SetReceiptData does, so the text and the image receipt agree.
                double vatCalculate = versionCode >= 2
                    ? transaction.total_vat
                    : ShopHelper.Instance.GetVatForReceipt(transaction.sub_total_exclude_vat,
                        transaction.sub_total, transaction.grand_total, decimalPlaces);
                double roundingAmount = versionCode >= 2
                    ? transaction.rounding_amount_exclude_vat != 0
                        ? transaction.rounding_amount_exclude_vat
                        : transaction.rounding_amount
                    : transaction.rounding_amount;
                // Preference order for the code printed in the text: abbreviated tax invoice, then
                // credit delivery, then the transaction's own code.
                string documentCode = "";
                if (transaction != null)
                {
                    if (transaction.reference_tax_invoice_abbreviate != null)
                    {
                        documentCode = transaction.reference_tax_invoice_abbreviate.code;
                    }
                    else if (transaction.reference_credit_delivery != null)
                    {
                        documentCode = transaction.reference_credit_delivery.code;
                    }
                    else
                    {
                        documentCode = transaction.code;
                    }
                }

                // The merchant fee excluding VAT is used when nonzero, falling back to the fee
                // total. The raw fee object and the rounding fields are passed alongside it.
                double merchantFeeRaw = (transaction.merchant_fee_total_exclude_vat != 0
                    ? transaction.merchant_fee_total_exclude_vat
                    : transaction.merchant_fee_total);
                // The trailing flags tell GetTextOrders whether prices exclude tax (the inverse of
                // setting_shop_tax_inclusive), whether the receipt is a credit delivery, and
                // whether there is more than one payment segment.
                var resultTexts = Utility.Instance.GetTextOrders(transaction.staff_detail, transaction.buyer_detail,
                    productList, transaction.grand_total, vatCalculate,
                    transaction.discount,
                    transaction.service_charge_percent, transaction.service_charge_total, transaction.merchant_fee,
                    merchantFeeRaw, roundingAmount, transaction.rounding_amount, "", transaction.comment ,Template ,
                    transaction.segment_detail_type, ShopSetting, !transaction.setting_shop_tax_inclusive,
                    true, transaction.reference_credit_delivery != null, (transaction.segment_detail_type_list?.Count ?? 0) > 1, documentCode);

                Clipboard.SetText(string.Join("\n", resultTexts));
                ShowAlertMessage("DialogConfirmShareReceiptToLineTitle".Translate(), "");
            }
            catch (Exception exc)
            {
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Closes the history dialog with OK and the chosen transaction under "ReorderTransaction".
        /// Whoever opened the dialog decides what reordering means.
        /// </summary>
        private void OnReorderThisTransactionItem(object item)
        {
            var param = new DialogParameters();
            param.Add("ReorderTransaction", (TransactionHistory)item);
            RequestClose?.Invoke(
                new DialogResult(ButtonResult.OK, param));
        }

        /// <summary>
        /// Opens the refund dialog for a completed transaction, if the user may change document
        /// status. The dialog performs the cancellation through the SubmitCancel callback, and this
        /// method only reacts to an OK result.
        /// </summary>
        private void OnUndoTransactionItem(object item)
        {
            if (CheckPermission(Permission?.document_update_status_access ?? false))
            {
                var trans = item as TransactionHistory;
                // The callback closes over this transaction, so the refund dialog can submit
                // without knowing about the repository.
                Func<CancelBillRequest, Task> submitCancelCallback = request =>
                SubmitCancelAsync(trans, request);

                var param = new DialogParameters();
                param.Add("Title", "CancelTaxShort".Translate() ?? "");
                param.Add("Transaction", trans);
                param.Add("ShopSetting", ShopSetting);
                param.Add("isNotifyLineWhenCancel", isNotifyLineWhenCancel);
                param.Add("LineNotifyToken", LineNotifyToken);
                param.Add("SubmitCancel", submitCancelCallback);
                // ShopSetting and the notification settings received in OnDialogOpened are
                // forwarded so the refund dialog can notify on cancel.
                _dialogService.ShowDialogSafe("RefundBillDialogView", param, async r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        try
                        {
                            ShowLoading();
                            // The current page is reloaded so the cancelled status is visible,
                            // then the same transaction is looked up by _id on that reloaded page
                            // only.
                            await GetTransactionHistoryAllAsync();
                            SendTrackAnlytics("CancelTransactionItem");
                            HideLoading();

                            // If the cancelled transaction is no longer on the current page, no
                            // success dialog is shown and only an information log entry records
                            // it.
                            var cancelledTransaction = TransactionSuccessList
                                .Where(tran => tran._id.Equals(trans._id))
                                .FirstOrDefault();
                            if (cancelledTransaction != null)
                            {
                                ShowSuccessDialog(cancelledTransaction);
                            }
                            else
                            {
                                _log.Information(
                                    $"OnUndoTransactionItem: Transaction not found in TransactionSuccessList after cancel. _id={trans._id}");
                            }
                            // Other views learn about the cancellation through the event
                            // aggregator, even when the success dialog was skipped.
                            _ea.GetEvent<UndoTransactionSentEvent>().Publish();
                        }
                        catch (Exception exc)
                        {
                            HideLoading();
                            _logError.Error(exc, "{ErrorMessage}", exc.Message);
                            ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Adjusts the note with GetCancelNote and cancels through the abbreviated tax invoice's
        /// _id. The transaction therefore needs a reference_tax_invoice_abbreviate.
        /// </summary>
        private async Task SubmitCancelAsync(TransactionHistory trans, CancelBillRequest request)
        {
            request.note = GetCancelNote(request.note, trans.comment);

            await _repository.CancelTaxinvoiceAbbreviate(trans.reference_tax_invoice_abbreviate._id, request);
        }

        /// <summary>
        /// Keeps an "updated from" trail from the transaction's comment in the cancel note. A null
        /// comment is treated as empty, and a comment without that phrase is dropped, returning the
        /// note unchanged.
        /// </summary>
        private static string GetCancelNote(string note, string comment)
        {
            comment = comment ?? "";
            string lower = comment.ToLower();

            // The comment is lower-cased before splitting, so the part kept after the phrase comes
            // out in lower case. Example: note "Wrong item" and comment "Table 3, Updated from A"
            // split into "table 3" and " a", giving "Wrong item, Updated from a".
            if (lower.Contains("updated from") && lower.Contains(","))
            {
                string[] parts = lower.Split(new string[] { ", updated from" }, StringSplitOptions.None);
                parts[0] = note + ", Updated from";
                return string.Join("", parts);
            }
            else if (lower.Contains("updated from"))
            {
                // Without a comma, the whole comment is appended in its original case. Example:
                // "Updated from A" gives "Wrong item, Updated from A".
                return note + ", " + comment;
            }

            return note;
        }

        /// <summary>
        /// Produces a deep clone of an invoice's transaction marked as cancelled, with the invoice
        /// note as comment, the staff from the local realm store as returning staff, and the
        /// current time as return date. The original invoice object is not modified.
        /// </summary>
        private TransactionData GetNewTransaction(TaxInvoiceAbbreviateData taxInvoice)
        {
            var transaction = ObjectCopier.Clone(taxInvoice.transaction);
            transaction.status = "cancel";
            transaction.comment = taxInvoice.note;
            transaction.staff_return_product = _realmManager.GetStaff();
            transaction.return_date = Utility.Instance.GetDateTimeCurrent();

            return transaction;
        }

        /// <summary>
        /// After a successful refund, offers to print the return receipt. An OK result opens the
        /// abbreviated receipt preview for the transaction found after reloading.
        /// </summary>
        private void ShowSuccessDialog(TransactionHistory transactionHistory)
        {
            var param = new DialogParameters();
            
            param.Add("Description", "คืนสินค้าสำเร็จ");
            param.Add("ShowPrintReceiptReturnButton", true);
            param.Add("HideTitleChange", true);
            param.Add("ShopSetting", ShopSetting);
          
            _dialogService.ShowDialogSafe("TransactionSuccessView", param, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    OnPreviewReceiptAbbreviation(transactionHistory);
                }
            });
        }

        /// <summary>
        /// Default preview action: transactions with an abbreviated tax invoice open the in-dialog
        /// receipt preview, and all others go to the credit-delivery print path.
        /// </summary>
        private void OnPreviewReceiptMainDefault(object item)
        {
            TransactionHistory transaction = (TransactionHistory)item;
            if (transaction.reference_tax_invoice_abbreviate != null)
            {
                OnPreviewReceiptAbbreviation(item);
            }
            else
            {
                OnPreviewReceiptDelivery(item);
            }
        }

        /// <summary>
        /// Shows the abbreviated receipt in TransactionHistoryView, then records the view in
        /// analytics.
        /// </summary>
        private void OnPreviewReceiptAbbreviation(object item)
        {
            // The JSON round trip makes an independent copy, so the order-list preparation below
            // happens on the copy and not on the row object shown in the list.
            TransactionHistory transaction = JsonConvert.DeserializeObject<TransactionHistory>(JsonConvert.SerializeObject(item));
            bool settingShopTaxInclusive = transaction.setting_shop_tax_inclusive;
            Member buyerDetail = transaction.buyer_detail;
            int orderPriceRoundingRule = transaction.order_price_rounding_rule;
            double orderPriceRoundingRuleValue = transaction.order_price_rounding_rule_value;
            ShopHelper.Instance.HandleUpdateOrderListForReceipt(transaction.order_list, buyerDetail, orderPriceRoundingRule, orderPriceRoundingRuleValue, transaction.ceiling_status, settingShopTaxInclusive, transaction.order_discount_rounding_rule, transaction.order_discount_rounding_rule_value);

            var param = new DialogParameters();
            param.Add("TransactionHistory", transaction);
            param.Add("ShopSetting", ShopSetting);
            _dialogService.ShowDialogSafe("TransactionHistoryView", param, r =>
           {
           });

            SendTrackAnlytics("ViewTransactionItem");
        }

        /// <summary>
        /// Reloads the full transaction from the server and asks the print pipeline, through
        /// PrintReceiptSentEvent, to print it as an order receipt. A null item, blank id, failed
        /// load, or a transaction with neither an abbreviated invoice nor a credit delivery just
        /// returns.
        /// </summary>
        private async void OnPreviewReceiptOrder(object item)
        {
            try
            {
                TransactionHistory transaction = (TransactionHistory)item;
                if (transaction != null && !String.IsNullOrWhiteSpace(transaction._id))
                {
                    var transactionData = await LoadTransactionData(transaction._id);
                    if (transactionData == null || (transactionData.reference_tax_invoice_abbreviate == null && transactionData.reference_credit_delivery == null))
                    {
                        return;
                    }
                    // The printed code follows the same preference as elsewhere: abbreviated
                    // invoice first, then credit delivery.
                    transactionData.code = transactionData.reference_tax_invoice_abbreviate != null ? transactionData.reference_tax_invoice_abbreviate.code : transactionData.reference_credit_delivery.code;
                    var printReceiptType = PrintReceiptType.ReceiptOrder;
                    var printReceipt = new PrintReceipt
                    {
                        id = transactionData.code,
                        transaction = transactionData,
                        type = printReceiptType
                    };
                    // Printing is done by whichever subscriber handles PrintReceiptSentEvent. This
                    // method only publishes.
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
                }
            }
            catch (Exception exc)
            {
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// Same flow as OnPreviewReceiptOrder for delivery receipts, but it requires a
        /// credit-delivery reference and always prints that code.
        /// </summary>
        private async void OnPreviewReceiptDelivery(object item)
        {
            try
            {
                TransactionHistory transaction = (TransactionHistory)item;
                if (transaction != null && !String.IsNullOrWhiteSpace(transaction._id))
                {
                    var transactionData = await LoadTransactionData(transaction._id);
                    if (transactionData == null || transactionData.reference_credit_delivery == null)
                    {
                        return;
                    }
                    transactionData.code = transactionData.reference_credit_delivery.code;

                    var printReceipt = new PrintReceipt
                    {
                        id = transactionData.code,
                        transaction = transactionData,
                        type = PrintReceiptType.ReceiptDelivery
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
                }
            }
            catch (Exception exc)
            {
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// Shows the full tax invoice. If the transaction has none yet, one is created first from
        /// the abbreviated invoice using SelectedMember and SelectedTaxType, so those must be set
        /// before this runs.
        /// </summary>
        private async void ShowPreviewReceiptFull(object item)
        {
            TransactionHistory transactionHistory;

            try
            {
                transactionHistory = (TransactionHistory)item;
                DialogParameters parameters = new DialogParameters();
                // A full invoice counts as missing when the reference is null or has no code.
                if (transactionHistory.reference_tax_invoice == null || transactionHistory.reference_tax_invoice.code == null)
                {
                    // CreateTaxInvoice returns null after showing its own alert when the request
                    // fails. Reading its code then throws, and the catch below handles it.
                    TaxInvoice createdTaxInvoice = await CreateTaxInvoice(transactionHistory.reference_tax_invoice_abbreviate._id);
                    parameters.Add("FullTaxCode", createdTaxInvoice.code);
                    parameters.Add("CreatedAt", createdTaxInvoice.create);
                    SendTrackAnlytics("CreateTaxInvoice");
                }
                else
                {
                    parameters.Add("FullTaxCode", transactionHistory.reference_tax_invoice.code);
                    parameters.Add("CreatedAt", transactionHistory.reference_tax_invoice.create);

                    SelectedTaxType = transactionHistory.reference_tax_invoice.status;

                    SendTrackAnlytics("ViewReceiptFull");
                }
                bool settingShopTaxInclusive = transactionHistory.setting_shop_tax_inclusive;
                Member buyerDetail = transactionHistory.buyer_detail;
                int orderPriceRoundingRule = transactionHistory.order_price_rounding_rule;
                double orderPriceRoundingRuleValue = transactionHistory.order_price_rounding_rule_value;
                ShopHelper.Instance.HandleUpdateOrderListForReceipt(transactionHistory.order_list, buyerDetail, orderPriceRoundingRule, orderPriceRoundingRuleValue, transactionHistory.ceiling_status, settingShopTaxInclusive, transactionHistory.order_discount_rounding_rule, transactionHistory.order_discount_rounding_rule_value);
                parameters.Add("TransactionHistory", transactionHistory);
                parameters.Add("TaxMember", SelectedMember);
                parameters.Add("SelectedTaxType", SelectedTaxType);
                parameters.Add("ShopSetting", ShopSetting);
                // The closure tests the original transaction object, which is not updated by
                // creation. So the list reloads after the dialog closes whenever this call started
                // without a full invoice.
                _dialogService.ShowDialogSafe("ReceiptFullView", parameters, r =>
                {
                    if (transactionHistory.reference_tax_invoice == null || transactionHistory.reference_tax_invoice.code == null)
                    {
                        GetTransactionHistoryList();
                    }
                });
            }
            catch (Exception exc)
            {
                HideLoading();
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Fetches one full transaction by id with the loading indicator shown. On any failure it
        /// logs, alerts and returns null, so callers only need a null check.
        /// </summary>
        private async Task<TransactionData> LoadTransactionData(string transactionID)
        {
            try
            {
                ShowLoading();
                var result = await _repository.LoadTransactionByIDAsync(transactionID);
                HideLoading();
                return result;
            }
            catch (Exception exc)
            {
                HideLoading();
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                return null;
            }
        }
        /// <summary>
        /// Requests a full tax invoice for an abbreviated one, for SelectedMember as buyer and the
        /// chosen tax type. It returns null after logging and alerting on failure.
        /// </summary>
        private async Task<TaxInvoice> CreateTaxInvoice(string taxInvoiceAbbId)
        {
            try
            {
                ShowLoading();
                var data = await _repository.CreateTaxInvoiceAsync(taxInvoiceAbbId, SelectedMember._id, SelectedTaxType);

                HideLoading();
                return data;
            }
            catch (Exception exc)
            {
                HideLoading();
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            return null;
        }

        /// <summary>
        /// Tax-invoice button handler. Cancelled transactions are ignored. An existing full invoice
        /// opens for viewing with document access, and a missing one starts member selection with
        /// edit access.
        /// </summary>
        private void OnClickTaxInvoiceButton(object item)
        {
            try
            {
                TransactionHistory transaction = (TransactionHistory)item;
                if (transaction.status.Equals("cancel"))
                {
                    return;
                }
                if (transaction.reference_tax_invoice != null)
                {
                    if (CheckPermission(Permission?.document_access ?? false))
                    {
                        // Viewing an existing invoice reuses the member recorded on it, so the
                        // preview shows the original buyer.
                        SelectedMember = transaction.reference_tax_invoice.member_detail;
                        ShowPreviewReceiptFull(item);
                    }
                }
                else
                {
                    if (CheckPermission(Permission?.document_edit_access ?? false))
                    {
                        ShowMemberSelection(item);
                    }
                }
            }
            catch (Exception exc)
            {
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Asks for the buyer in MemberView's tax-request mode, then continues to the full invoice
        /// preview with the chosen member and tax type.
        /// </summary>
        private void ShowMemberSelection(object item)
        {
            try
            {
                var param = new DialogParameters();
                param.Add("MemberList", MemberList.ToList());
                param.Add("ShopSetting", ShopSetting);
                param.Add("IsRequestTaxMode", true);
                _dialogService.ShowDialogSafe("MemberView", param, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        // If the dialog returns no member, the previous SelectedMember stays in
                        // place. The tax type is always taken from the result.
                        Member selectedMember = r.Parameters.GetValue<Member>("SelectedMember");
                        if (selectedMember != null)
                        {
                            SelectedMember = selectedMember;
                        }
                        SelectedTaxType = r.Parameters.GetValue<int>("SelectedTaxType");
                        ShowPreviewReceiptFull(item);
                    }
                });
            }
            catch (Exception exc)
            {
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Lets the user pick the start date. The calendar receives the current end date so it can
        /// bound the choice, and an OK result reloads from page 1.
        /// </summary>
        private void OnStartDate()
        {
            var param = new DialogParameters();
            param.Add("CurrentDate", StartDate);
            param.Add("EndDate", EndDate);
            param.Add("Type", "start");
            _dialogService.ShowDialogSafe("CalendarView", param, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                        CurrentPage = 1;
                        DateTime currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        StartDate = currentDate;
                        LoadData();
                    }
                    catch (Exception exc)
                    {
                        _logError.Error(exc, "{ErrorMessage}", exc.Message);
                        ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        /// <summary>
        /// Lets the user pick the end date, then reloads from page 1.
        /// </summary>
        private void OnEndDate()
        {
            var param = new DialogParameters();
            param.Add("CurrentDate", EndDate);
            param.Add("EndDate", EndDate);
            param.Add("Type", "end");
            _dialogService.ShowDialogSafe("CalendarView", param, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                        CurrentPage = 1;
                        DateTime currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        EndDate = currentDate;
                        // Keeps the range ordered. Picking an end before the current start moves
                        // the start onto the same day.
                        if (EndDate < StartDate)
                        {
                            StartDate = EndDate;
                        }
                        LoadData();
                    }
                    catch (Exception exc)
                    {
                        _logError.Error(exc, "{ErrorMessage}", exc.Message);
                        ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        /// <summary>
        /// Opens the daily product sales report, provided the user has summary-print permission.
        /// </summary>
        private void OnChooseDayForPrintReport()
        {
            try
            {
                if (CheckPermission(Permission?.print_summary_access ?? false))
                {
                    ShowReportSaleProductDailyView();
                }
            }
            catch (Exception exc)
            {
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// The report dialog handles printing itself. An OK result carrying "errorMessage" is how
        /// it reports a failure back for display here.
        /// </summary>
        private void ShowReportSaleProductDailyView()
        {
            var param = new DialogParameters();
            param.Add("ReportType", "ReportSale");
            _dialogService.ShowDialogSafe("ReportSaleProductDailyView", param, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    if (r.Parameters.ContainsKey("errorMessage"))
                    {
                        string errorMessage = r.Parameters.GetValue<string>("errorMessage");
                        ShowAlertMessage(errorMessage, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        /// <summary>
        /// Raised by the OS when connectivity changes. It updates isOnline and re-queries every
        /// command whose can-execute depends on it.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            isOnline = e.IsAvailable;

            SyncTransactionAllCommand?.RaiseCanExecuteChanged();
            SyncTransactionItemCommand?.RaiseCanExecuteChanged();
            PrintReportSaleProductDailyCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Search-text reaction for both modes. A success view is reloaded from the server from
        /// page 1, and the offline view gets its filter reassigned so it re-evaluates
        /// ContainsOffline. Before any view exists, as during OnDialogOpened, nothing happens.
        /// </summary>
        private void OnFilterChanged()
        {
            if (TransactionSuccessListCollectionView != null)
            {
                CurrentPage = 1;
                LoadData();
            }
            if (TransactionFailListCollectionView != null)
            {
                TransactionFailListCollectionView.Filter = ContainsOffline;
            }
        }

        /// <summary>
        /// Collection-view filter for completed transactions. A blank search accepts every row,
        /// otherwise a row matches if the search text appears in any of its codes, comment, total
        /// or timestamp.
        /// </summary>
        public bool ContainsHistory(object data)
        {
            TransactionHistory transectionData = (TransactionHistory)data;
            if (String.IsNullOrWhiteSpace(SearchText) || SearchText.Length == 0)
            {
                return true;
            }
            string code = "";
            string codeTmp = "";
            if (transectionData.reference_tax_invoice_abbreviate != null)
            {
                code = transectionData.reference_tax_invoice_abbreviate.code;
                codeTmp = transectionData.reference_tax_invoice_abbreviate.codeTmp;
            }
            string codeTaxFull = "";
            if (transectionData.reference_tax_invoice != null)
            {
                codeTaxFull = transectionData.reference_tax_invoice.code;
            }
            else if (transectionData.reference_receipt != null)
            {
                codeTaxFull = transectionData.reference_receipt.code;
            }
            // Matching is a case-insensitive substring test on the codes and comment. The grand
            // total is compared through its current-culture string and the timestamp as stored,
            // both case-sensitive. Example: "inv" matches a code "INV-0012".
            string filterString = SearchText.ToLower();
            return (!String.IsNullOrWhiteSpace(code) && code.ToLower().Contains(filterString))
                   || (!String.IsNullOrWhiteSpace(codeTmp) && codeTmp.ToLower().Contains(filterString))
                   || (!String.IsNullOrWhiteSpace(codeTaxFull) && codeTaxFull.ToLower().Contains(filterString))
                   || (!String.IsNullOrWhiteSpace(transectionData.comment) && transectionData.comment.ToLower().Contains(filterString))
                   || transectionData.grand_total.ToString().Contains(filterString)
                   || transectionData.timestamp.Contains(filterString);
        }

        /// <summary>
        /// Filter for offline rows, with the same rules as ContainsHistory applied to the offline
        /// record's code, temporary code, comment, total and timestamp.
        /// </summary>
        public bool ContainsOffline(object data)
        {
            TransactionData transectionData = (TransactionData)data;
            if (String.IsNullOrWhiteSpace(SearchText) || SearchText.Length == 0)
            {
                return true;
            }
            var _filter = SearchText.ToLower();
            return (!String.IsNullOrWhiteSpace(transectionData.code) && transectionData.code.ToLower().Contains(_filter))
                   || (!String.IsNullOrWhiteSpace(transectionData.codeTmp) && transectionData.codeTmp.ToLower().Contains(_filter))
                   || (!String.IsNullOrWhiteSpace(transectionData.comment) && transectionData.comment.ToLower().Contains(_filter))
                   || transectionData.grand_total.ToString().Contains(_filter)
                   || transectionData.timestamp.Contains(_filter);
        }

        /// <summary>
        /// Uploads all offline transactions in batches. Server-confirmed ids are collected, and the
        /// matching local rows are deleted in a single database transaction at the end.
        /// </summary>
        private void OnSyncTransactionAll()
        {
            syncTransactionAllDT.Debounce(async () =>
            {
                if (isOnline)
                {
                    // The database transaction covers only the final local delete. The server
                    // uploads inside the loop are not part of it.
                    using (IDbTransaction trans = TransactionHelper.Instance.GetDBTransaction())
                    {
                        try
                        {
                            ShowLoading();
                            List<TransactionData> transactionOfflines =
                                TransactionHelper.Instance.GetTransactionOfflineAll(true);
                            // Groups rows by index / 10, giving batches of at most 10. For 23 rows
                            // the indexes fall into groups 0, 1 and 2, sized 10, 10 and 3.
                            List<List<TransactionData>> transactionsSplitLists = transactionOfflines
                                .Select((item, index) => new { item, index })
                                .GroupBy(x => x.index / 10)
                                .Select(g => g.Select(x => x.item).ToList()).ToList();
                            List<string> transactionIds = new List<string>();
                            for (int i = 0; i < transactionsSplitLists.Count; i++)
                            {
                                List<TransactionData> transactions = transactionsSplitLists[i];
                                var response = await _repository.SendTransactionListAsync(transactions);
                                // A 5-second pause follows every batch, including the last, so
                                // syncing 23 rows takes at least 15 seconds.
                                await Task.Delay(5000);
                                // An expired session or an expired account (406) stops the sync,
                                // alerts and logs out. These paths return before any local delete,
                                // so rows stay in the offline store.
                                if (response.code == 401 || (response.message != null && response.message.Equals("session expired")))
                                {
                                    await Utility.Instance.ShowAlertDialogAsync("", response.message, "", TRANSACTION_DIALOG_HOST);
                                    OnLogoutForExpiredDate();
                                    return;
                                }
                                else if (response.code == 406)
                                {
                                    await Utility.Instance.ShowAlertDialogAsync("", "วันที่ใช้งานของคุณหมดอายุ โปรดติดต่อเจ้าหน้าที่", "", TRANSACTION_DIALOG_HOST);
                                    OnLogoutForExpiredDate();
                                    return;
                                }
                                else if (response.code == 460)
                                {
                                    // Status 460 stops the loop with an upgrade alert and likewise
                                    // deletes nothing locally.
                                    HideLoading();
                                    ShowAlertMessage("โทร : 000-000-0000", "อัพเกรดแพคเกจ โปรดติดต่อเจ้าหน้าที่");
                                    return;
                                }
                                else if (response.success == 1 && response.data.Count > 0)
                                {
                                    // Only the transaction ids echoed back by the server are
                                    // scheduled for local deletion, so rows the server did not
                                    // confirm stay offline.
                                    List<string> idList = response.data.Select(item => item.transaction_id).ToList();
                                    transactionIds.AddRange(idList);
                                }
                                else
                                {
                                    // A failed batch only alerts. The loop goes on with the next
                                    // batch, and ids from successful batches are still deleted at
                                    // the end.
                                    HideLoading();
                                    ShowAlertMessage(response.message, "DialogConfirmErrorCommonTitle".Translate());
                                }
                                SyncTransactionAllCommand?.RaiseCanExecuteChanged();
                            }
                            if (transactionIds.Count > 0)
                            {
                                TransactionHelper.Instance.DeleteTransactionOfflineByIds(transactionIds, trans);
                                GetTransactionOfflineAll();
                                UpdateTransactionOfflineCount();
                                // The notification reports the number of offline rows read at the
                                // start, not the number confirmed by the server.
                                string message = $"Windows ซิงค์ออฟไลน์ ทั้งหมด {transactionOfflines.Count} บิล\nร้าน {ShopSetting.name}\n\nจาก OBLAREX-Windows v{Utility.Instance.Version}";
                                Utility.Instance.NotifyTelegramCodeMobiles(message, TelegramChannel.OFFLINE_WINDOWS);
                            }
                            HideLoading();
                            // The delete commits only after every batch was attempted. The
                            // sync-success event is published after the commit, so listeners see
                            // the shorter store.
                            trans.Commit();
                            _ea.GetEvent<TransactionOfflineSyncSuccessEvent>().Publish();

                            SendTrackAnlytics("SyncTransactionAll");
                        }
                        catch (Exception exc)
                        {
                            // Any exception undoes the pending local delete. Batches already
                            // accepted by the server are not reversed.
                            trans.TryRollback();
                            HideLoading();
                            _logError.Error(exc, "{ErrorMessage}", exc.Message);
                            ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                        }
                    }
                }
            }, TimeSpan.FromMilliseconds(300), false);
        }

        /// <summary>
        /// Uploads one offline transaction, re-read from the store by id. On success it deletes the
        /// row locally and removes it from the bound list without reloading the store.
        /// </summary>
        private void OnSyncTransactionItem(TransactionData data)
        {
            syncTransactionItemDT.Debounce(async () =>
            {
                if (isOnline)
                {
                    IDbTransaction trans = null;
                    // isCommitted tracks whether the transaction has already been committed or
                    // rolled back, so the catch block does not roll back a second time.
                    bool isCommitted = false;

                    try
                    {
                        ShowLoading();
                        trans = TransactionHelper.Instance.GetDBTransaction();
                        TransactionData transactionData = TransactionHelper.Instance.GetTransactionOfflineByID(data.transaction_id);
                        if (transactionData != null)
                        {
                            List<TransactionData> transactionList = new List<TransactionData>() { transactionData };
                            var response = await _repository.SendTransactionListAsync(transactionList);

                            if (response.code == 401 || (response.message != null && response.message.Equals("session expired")))
                            {
                                // The early-exit paths roll back explicitly and mark the
                                // transaction finished, because returning skips the Commit below.
                                trans.TryRollback(_logError);
                                isCommitted = true; 
                                await Utility.Instance.ShowAlertDialogAsync("", response.message, "", TRANSACTION_DIALOG_HOST);
                                OnLogoutForExpiredDate();
                                return;
                            }
                            else if (response.code == 406)
                            {
                                trans.TryRollback(_logError);
                                isCommitted = true; 
                                await Utility.Instance.ShowAlertDialogAsync("", "วันที่ใช้งานของคุณหมดอายุ โปรดติดต่อเจ้าหน้าที่", "", TRANSACTION_DIALOG_HOST);
                                OnLogoutForExpiredDate();
                                return;
                            }
                            else if (response.code == 460)
                            {
                                trans.TryRollback(_logError);
                                isCommitted = true; 
                                HideLoading();
                                ShowAlertMessage("โทร : 000-000-0000", "อัพเกรดแพคเกจ โปรดติดต่อเจ้าหน้าที่");
                                return;
                            }
                            else if (response.success == 1 && response.data.Count > 0)
                            {
                                // The first echoed record identifies the row to delete. The
                                // deletion joins the open database transaction and becomes
                                // permanent at Commit.
                                TransactionData transactionResponse = response.data[0];
                                TransactionHelper.Instance.DeleteTransactionOfflineById(transactionResponse.transaction_id, trans);
                                UpdateTransactionOfflineCount();
                                // The list row is located by the id of the item that was clicked,
                                // not the server's echo.
                                List<TransactionData> failList = TransactionFailList.ToList();
                                int deleteIndex = failList.FindIndex(t => t.transaction_id.Equals(data.transaction_id));
                                if (deleteIndex > -1)
                                {
                                    // A modified clone replaces the bound collection, and a new
                                    // collection view is built around it, so the grid rebinds to
                                    // the shorter list.
                                    ObservableCollection<TransactionData> tempTransactionFailList = this.TransactionFailList.Clone();
                                    tempTransactionFailList.RemoveAt(deleteIndex);
                                    TransactionFailList = tempTransactionFailList;
                                    TransactionFailListCollectionView = new ListCollectionView(TransactionFailList);
                                    RaisePropertyChanged("TransactionFailListCollectionView");
                                    if (tempTransactionFailList.Count == 0)
                                    {
                                        SyncTransactionAllCommand?.RaiseCanExecuteChanged();
                                    }
                                }
                                SendTrackAnlytics("SyncTransactionItem");
                                HideLoading();
                            }
                            else
                            {
                                HideLoading();
                                ShowAlertMessage(response.message, "DialogConfirmErrorCommonTitle".Translate());
                            }
                        }
                        else
                        {
                            HideLoading();
                        }
                        // The commit also runs when the server answered with a plain error or the
                        // row was not found. Those paths made no database changes, so committing
                        // only closes the transaction.
                        trans.Commit();
                        isCommitted = true;
                        _ea.GetEvent<TransactionOfflineSyncSuccessEvent>().Publish();
                    }
                    catch (Exception exc)
                    {
                        // Rolls back only when no commit or explicit rollback has happened yet.
                        if (!isCommitted)
                        {
                            trans.TryRollback(_logError);
                        }
                        HideLoading();
                        _logError.Error(exc, "{ErrorMessage}", exc.Message);
                        ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            }, TimeSpan.FromMilliseconds(300), false);
        }

        /// <summary>
        /// Refreshes the offline count from the store and tells other views through
        /// TransactionOfflineSentEvent that it may have changed.
        /// </summary>
        private void UpdateTransactionOfflineCount()
        {
            TransactionOfflineCount = TransactionHelper.Instance.Count();
            _ea.GetEvent<TransactionOfflineSentEvent>().Publish();
        }

        /// <summary>
        /// Clears cached login data in the local realm store and in Utility, tells other modules to
        /// drop their caches, then navigates the main content region to the login view.
        /// </summary>
        public async void OnLogoutForExpiredDate()
        {
            _realmManager.ClearDataLogout();
            await Utility.Instance.ClearDataLogoutAsync();
            _ea.GetEvent<ClearCacheSentEvent>().Publish();
            _regionManager.RequestNavigate("ContentRegion", "LoginView");
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// The parameters are (message, title), while ShowAlertDialogAsync takes title first. The
        /// returned task is not awaited, so the caller continues immediately.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", TRANSACTION_DIALOG_HOST);
        }

        /// <summary>
        /// Sync-all needs a connection and at least one counted offline row.
        /// </summary>
        private bool OnCanExecuteAll()
        {
            return isOnline && TransactionOfflineCount > 0;
        }

        private bool OnCanExecuteItem()
        {
            return isOnline;
        }

        private bool OnCanExecutePrintReport()
        {
            return isOnline;
        }

        /// <summary>
        /// Returns the flag unchanged and shows a no-access alert when it is false, so callers can
        /// write if (CheckPermission(flag)).
        /// </summary>
        private bool CheckPermission(bool access)
        {
            if (!access)
            {
                ShowAlertMessage("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "DialogConfirmErrorCommonTitle".Translate());
            }
            return access;
        }

        /// <summary>
        /// First load after the dialog opens. It refreshes the offline count, then loads whichever
        /// mode is active.
        /// </summary>
        private async void GetTransactionHistoryList()
        {
            // A failing count refresh is swallowed so it cannot block the history load below.
            try
            {
                UpdateTransactionOfflineCount();
            }
            catch (Exception)
            {
            }
            try
            {
                ShowLoading();
                // Success mode awaits the server request. Fail mode reads the local store
                // synchronously. Both clear isInitial afterwards, even on error, so the filter
                // setters start working.
                if (TransactionHistoryMode.Equals("Success"))
                {
                    await GetTransactionHistoryAllAsync();
                }
                else
                {
                    GetTransactionOfflineAll();
                }
                HideLoading();
                isInitial = false;
            }
            catch (Exception exc)
            {
                HideLoading();
                isInitial = false;
                await Task.Delay(300);
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Returns Monday and Sunday of the current week, despite the element names of the returned
        /// tuple. Sunday has DayOfWeek 0, so diff is -1 and becomes 6, which steps back to the
        /// Monday six days earlier.
        /// </summary>
        private (DateTime firstDayOfLastWeek, DateTime lastDayOfLastWeek) GetStartEndDateOfThisWeek()
        {
            DayOfWeek startOfWeek = DayOfWeek.Monday;
            DateTime today = DateTime.Today;
            int diff = today.DayOfWeek - startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }
            DateTime thisMonday = today.AddDays(-diff);
            DateTime thisSunday = thisMonday.AddDays(6);
            return (thisMonday, thisSunday);
        }
        /// <summary>
        /// First and last calendar day of the current month. DaysInMonth accounts for 28-, 29-, 30-
        /// and 31-day months.
        /// </summary>
        private (DateTime firstDayOfThisMonth, DateTime lastDayOfThisMonth) GetStartEndDateOfThisMonth()
        {
            int year = DateTime.Today.Year;
            int month = DateTime.Today.Month;
            DateTime startDate = new DateTime(year, month, 1);
            int daysInMonth = DateTime.DaysInMonth(year, month);
            DateTime endDate = new DateTime(year, month, daysInMonth);
            return (startDate, endDate);
        }

        /// <summary>
        /// Same as the current-month helper for the previous month. AddMonths(-1) rolls January
        /// back to December of the year before.
        /// </summary>
        private (DateTime firstDayOfPastMonth, DateTime lastDayOfPastMonth) GetStartEndDateOfPastMonth()
        {
            int year = DateTime.Today.AddMonths(-1).Year;
            int month = DateTime.Today.AddMonths(-1).Month;
            DateTime startDate = new DateTime(year, month, 1);
            int daysInMonth = DateTime.DaysInMonth(year, month);
            DateTime endDate = new DateTime(year, month, daysInMonth);
            return (startDate, endDate);
        }

        /// <summary>
        /// Moves the date window back by its own length and reloads the current page for the
        /// shifted window.
        /// </summary>
        private async void OnPreviousDate()
        {
            try
            {
                ShowLoading();
                // The stored window runs from 17:00 the day before to 16:59:59 on the end day, one
                // second short of a whole number of days, and the int cast truncates. A one-day
                // window gives 0 + 1 = 1, and a seven-day window gives 6 + 1 = 7.
                int day = (int)(EndDate - StartDate).TotalDays + 1;
                // Shifting through date-only strings drops the stored times, and the boundary
                // times are re-applied below.
                string startDate = StartDate.AddDays(-day).ToString("yyyy-MM-dd");
                string endDate = EndDate.AddDays(-day).ToString("yyyy-MM-dd");
                var start = DateTime.Parse(startDate);
                // Each boundary is rebuilt as 17:00:00 of the start date and 16:59:59 of the end
                // date, which is the same pattern as GetTransactionHistoryAllAsync.
                start = start.AddHours(17);
                start = start.AddMinutes(00);
                start = start.AddSeconds(00);
                startDate = start.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                var end = DateTime.Parse(endDate);
                end = end.AddHours(16);
                end = end.AddMinutes(59);
                end = end.AddSeconds(59);
                endDate = end.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

                var pagination = new PaginationConfig
                {
                    page = CurrentPage,
                    limit = int.Parse(SelectedLimitPerPage.value),
                    sort_key = SORT_KEY,
                    sort_state = SORT_STATE
                };
                // The same format string is used to write and to parse back, so StartDate and
                // EndDate keep the boundary times that were sent to the server.
                StartDate = DateTime.ParseExact(startDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                EndDate = DateTime.ParseExact(endDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                // Next is allowed only once the window that would follow has started. For a
                // one-day window starting at 17:00 yesterday, that is 17:00 today.
                CanNextDate = ((DateTime.Now - StartDate.AddDays(day)).TotalDays >= 0);
                var response = await _repository.LoadTransactionHistoryListAsync(SearchText, startDate, endDate, pagination);
                var info = response;
                TransactionSuccessList = new ObservableCollection<TransactionHistory>(info.data);
                TotalItems = info.total;
                TotalPages = info.total_page > 0 ? info.total_page : 1;
                isInitial = false;

                TransactionSuccessListCollectionView = new ListCollectionView(TransactionSuccessList);
                RaisePropertyChanged("TransactionSuccessListCollectionView");
                UpdateCanExecuteButton();
                HideLoading();
            }
            catch (Exception exc)
            {
                HideLoading();
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Moves the date window forward by its own length, then reloads the current page.
        /// </summary>
        private async void OnNextDate()
        {
            try
            {
                ShowLoading();
                int day = (int)(EndDate - StartDate).TotalDays + 1;
                string startDate = StartDate.AddDays(day).ToString("yyyy-MM-dd");
                string endDate = EndDate.AddDays(day).ToString("yyyy-MM-dd");
                // If the shifted end would lie in the future, the end is clamped to today, so the
                // forward window can be shorter than the original.
                if ((int)(DateTime.Now - EndDate.AddDays(day)).TotalDays < 0)
                {
                    endDate = DateTime.Now.ToString("yyyy-MM-dd");
                }
                var start = DateTime.Parse(startDate);
                start = start.AddHours(17);
                start = start.AddMinutes(00);
                start = start.AddSeconds(00);
                startDate = start.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                var end = DateTime.Parse(endDate);
                end = end.AddHours(16);
                end = end.AddMinutes(59);
                end = end.AddSeconds(59);
                endDate = end.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

                var pagination = new PaginationConfig
                {
                    page = CurrentPage,
                    limit = int.Parse(SelectedLimitPerPage.value),
                    sort_key = SORT_KEY,
                    sort_state = SORT_STATE
                };
                StartDate = DateTime.ParseExact(startDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                EndDate = DateTime.ParseExact(endDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                CanNextDate = ((DateTime.Now - StartDate.AddDays(day)).TotalDays >= 0);
                var response = await _repository.LoadTransactionHistoryListAsync(SearchText, startDate, endDate, pagination);
                var info = response;
                TransactionSuccessList = new ObservableCollection<TransactionHistory>(info.data);
                TotalItems = info.total;
                TotalPages = info.total_page > 0 ? info.total_page : 1;
                isInitial = false;

                TransactionSuccessListCollectionView = new ListCollectionView(TransactionSuccessList);
                RaisePropertyChanged("TransactionSuccessListCollectionView");
                UpdateCanExecuteButton();
                HideLoading();
            }
            catch (Exception exc)
            {
                HideLoading();
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Picks a member and searches by their full name. The lastname passes through
        /// ValueOrDefault, and the name is trimmed, so a member with no last name searches by first
        /// name alone.
        /// </summary>
        private void OnOpenMemberLookup()
        {
            var param = new DialogParameters();
            param.Add("MemberList", MemberList.ToList());
            param.Add("ShopSetting", ShopSetting);
            _dialogService.ShowDialogSafe("MemberView", param, result =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    Member selectedMember = result.Parameters.GetValue<Member>("SelectedMember");

                    if (selectedMember != null)
                    {
                        // A blank result leaves the search text untouched. Otherwise the
                        // assignment triggers the SearchText setter and reloads.
                        string fullName = $"{selectedMember.firstname} {selectedMember.lastname.ValueOrDefault()}".Trim();
                        if (!string.IsNullOrEmpty(fullName))
                        {
                            SearchText = fullName;
                        }
                    }
                }
            });


        }

        /// <summary>
        /// Setting an empty string goes through the setter, so clearing also reloads page 1.
        /// </summary>
        private void OnClearSearchText()
        {
            SearchText = "";
        }

        /// <summary>
        /// Turns the selected quick filter or custom range into a server window, requests one page,
        /// and replaces the bound list, totals and paging state. SelectedFilterTransaction and
        /// SelectedLimitPerPage must be set before the call.
        /// </summary>
        private async Task GetTransactionHistoryAllAsync()
        {
            // The default, also used for "today" and for any unrecognised value, is yesterday's
            // date as start and today's as end. After the boundary times below that covers 17:00
            // yesterday to 16:59:59 today.
            string startDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            string endDate = DateTime.Now.ToString("yyyy-MM-dd");
            // Every start date is one day before the first day wanted, because the start boundary
            // is 17:00 of that earlier day.
            if (SelectedFilterTransaction.value.Equals("yesterday"))
            {
                startDate = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
                endDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            }
            else if (SelectedFilterTransaction.value.Equals("7_latest"))
            {
                // Going back 7 days from today yields seven 24-hour days ending at 16:59:59 today.
                // The 30-day filter works the same way with 30.
                startDate = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            }
            else if (SelectedFilterTransaction.value.Equals("30_latest"))
            {
                startDate = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd");
            }
            else if (SelectedFilterTransaction.value.Equals("this_month"))
            {
                var (firstDayOfThisMonth, lastDayOfThisMonth) = GetStartEndDateOfThisMonth();
                // The day before the 1st, because of the 17:00 start boundary. The end is the
                // month's last day, which may lie in the future.
                startDate = firstDayOfThisMonth.AddDays(-1).ToString("yyyy-MM-dd");
                endDate = lastDayOfThisMonth.ToString("yyyy-MM-dd");
            }
            else if (SelectedFilterTransaction.value.Equals("last_month"))
            {
                var (firstDayOfPastMonth, lastDayOfPastMonth) = GetStartEndDateOfPastMonth();
                startDate = firstDayOfPastMonth.AddDays(-1).ToString("yyyy-MM-dd");
                endDate = lastDayOfPastMonth.ToString("yyyy-MM-dd");
            }
            else if (SelectedFilterTransaction.value.Equals("customs"))
            {
                // Adding 7 hours maps both a picked day at 00:00 and a stored 17:00
                // boundary of the previous day onto the same picked day.
                startDate = StartDate.AddHours(7).AddDays(-1).ToString("yyyy-MM-dd");
                // The custom end keeps its calendar date, and 16:59:59 is applied below.
                endDate = EndDate.ToString("yyyy-MM-dd");
            }
            // Both ends are rebuilt from date-only strings: start at 17:00:00, end at 16:59:59.
            // The strings sent to the server and the parsed StartDate and EndDate carry the same
            // values.
            var start = DateTime.Parse(startDate);
            start = start.AddHours(17);
            start = start.AddMinutes(00);
            start = start.AddSeconds(00);
            startDate = start.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
            var end = DateTime.Parse(endDate);
            end = end.AddHours(16);
            end = end.AddMinutes(59);
            end = end.AddSeconds(59);
            endDate = end.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
            var pagination = new PaginationConfig
            {
                page = CurrentPage,
                limit = int.Parse(SelectedLimitPerPage.value),
                sort_key = SORT_KEY,
                sort_state = SORT_STATE
            };
            StartDate = DateTime.ParseExact(startDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
            EndDate = DateTime.ParseExact(endDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
            // Window length in days, computed as in OnPreviousDate. It feeds CanNextDate, so the
            // Next-date button is enabled only once the following window has begun.
            int day = (int)(EndDate - StartDate).TotalDays + 1;
            CanNextDate = ((DateTime.Now - StartDate.AddDays(day)).TotalDays >= 0);
            var response = await _repository.LoadTransactionHistoryListAsync(SearchText, startDate, endDate, pagination);
            var info = response;
            TransactionSuccessList = new ObservableCollection<TransactionHistory>(info.data);
            TotalItems = info.total;
            // An empty result still reports one page, so paging shows page 1 of 1 and never page 1
            // of 0.
            TotalPages = info.total_page > 0 ? info.total_page : 1;
            isInitial = false;
            // A fresh collection view is built for each result. The explicit notification makes
            // the grid rebind even when its binding only listens for this property name.
            TransactionSuccessListCollectionView = new ListCollectionView(TransactionSuccessList);
            RaisePropertyChanged("TransactionSuccessListCollectionView");
            UpdateCanExecuteButton();
        }

        /// <summary>
        /// Loads offline rows from the local store for the selected day range. The offline list is
        /// never paged, so CurrentPage is not used.
        /// </summary>
        private void GetTransactionOfflineAll()
        {
            // The filter value is the day count, and "All" is stored as 365.
            List<TransactionData> response = TransactionHelper.Instance.GetTransactionOfflineAllByFilter(int.Parse(SelectedFilterTransactionOffline.value));
            TransactionFailList = new ObservableCollection<TransactionData>(response);
            TransactionFailListCollectionView = new ListCollectionView(TransactionFailList);
            RaisePropertyChanged("TransactionFailListCollectionView");
            isInitial = false;
        }

        /// <summary>
        /// Switches between server history ("Success") and the offline store ("Fail"). It sets the
        /// columns that belong to each mode and reloads only when the mode actually changes.
        /// </summary>
        private void OnToggleTransactioHistoryMode(string mode)
        {
            if (mode.Equals("Success"))
            {
                // Without transaction access the tab stays as it was and nothing reloads.
                if (!CheckPermission(Permission?.transactions_access ?? false))
                {
                    ShowAlertMessage("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }
                isShowCodeColumn = true;
                isShowTableNameColumn = SolveNorettings.isShowTableNameHistoryBill;
                isShowCodeTmpColumn = false;
                isShowCodeFullColumn = SolveNorettings.isShowCodeFullColumn;
            }
            else
            {
                isShowCodeColumn = false;
                isShowTableNameColumn = false;
                isShowCodeTmpColumn = true;
                isShowCodeFullColumn = false;
                // Entering Fail mode from another mode marks initialisation again until
                // GetTransactionOfflineAll clears it, so setters do not trigger loads during the
                // switch.
                if (!TransactionHistoryMode.Equals(mode))
                {
                    isInitial = true;
                }
            }

            // Re-selecting the current tab only refreshes the column flags and records analytics.
            // It does not reload.
            if (!TransactionHistoryMode.Equals(mode))
            {
                if (mode.Equals("Fail"))
                {
                    SyncTransactionItemCommand?.RaiseCanExecuteChanged();
                }
                TransactionHistoryMode = mode;
                CurrentPage = 1;
                LoadData();
            }
            SendTrackAnlytics($"TransactioHistoryTab {mode}");
        }

        /// <summary>
        /// Single entry point for reloading the visible list. It is async void, so callers do not
        /// wait for the data. Errors are caught here, logged and shown.
        /// </summary>
        private async void LoadData()
        {
            if (TransactionHistoryMode.Equals("Success"))
            {
                try
                {
                    ShowLoading();
                    await GetTransactionHistoryAllAsync();
                    HideLoading();
                }
                catch (Exception exc)
                {
                    HideLoading();
                    _logError.Error(exc, "{ErrorMessage}", exc.Message);
                    ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
            else
            {
                try
                {
                    ShowLoading();
                    // The half-second wait before the synchronous local read lets the loading
                    // indicator render first.
                    await Task.Delay(500);
                    GetTransactionOfflineAll();
                    HideLoading();
                }
                catch (Exception exc)
                {
                    HideLoading();
                    _logError.Error(exc, "{ErrorMessage}", exc.Message);
                    ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
        }
        /// <summary>
        /// Raised to close the dialog. Only the reorder action raises it, with OK and the chosen
        /// transaction.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The dialog can always be closed. No pending work blocks it.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Reverses the constructor's side effects: the inactivity policy is active again, and the
        /// network handler is removed so the closed view model no longer receives events.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Initialises the dialog from the caller's parameters. "Mode" and "ShopSetting" must be
        /// present. "MemberList", "SelectedMember", "LineNotifyToken" and "isNotifyLineWhenCancel"
        /// are optional.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            _log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                // Any value other than "Success" opens the offline list. A null "Mode" throws at
                // Equals and lands in the catch.
                string mode = parameters.GetValue<string>("Mode");
                if (mode.Equals("Success"))
                {
                    // Users without transaction access who ask for Success get a no-access alert
                    // and fall back to the offline list.
                    if (CheckPermission(Permission?.transactions_access ?? false))
                    {
                        TransactionHistoryMode = "Success";
                        isShowCodeColumn = true;
                        isShowTableNameColumn = SolveNorettings.isShowTableNameHistoryBill;
                        isShowCodeTmpColumn = false;
                        isShowCodeFullColumn =SolveNorettings.isShowCodeFullColumn;
                    }
                    else
                    {
                        TransactionHistoryMode = "Fail";
                        isShowCodeColumn = false;
                        isShowTableNameColumn = false;
                        isShowCodeTmpColumn = true;
                        isShowCodeFullColumn = false;
                    }
                }
                else
                {
                    TransactionHistoryMode = "Fail";
                    isShowCodeColumn = false;
                    isShowTableNameColumn = false;
                    isShowCodeTmpColumn = true;
                    isShowCodeFullColumn = false;
                }
                IsPortrait = Utility.Instance.isPortraitDisplay();
                // Portrait screens use the screen width minus 40, capped at 720. Landscape uses
                // 1250 above 1024 pixels, 700 below 1000, and 1000 otherwise. A 1920-wide screen
                // gets 1250, 1024 gets 1000, and 800 gets 700.
                WidthModal = IsPortrait ? (int)Math.Min(SystemParameters.PrimaryScreenWidth - 40, 720) : SystemParameters.PrimaryScreenWidth > 1024 ? 1250 : SystemParameters.PrimaryScreenWidth < 1000 ? 700 : 1000;
                isShowMemberColumn = SolveNorettings.isShowMemberColumn;
                isShowListCountColumn = SolveNorettings.isShowListCountColumn;
                isShowDateTimeColumn = SolveNorettings.isShowDateTimeColumn;
                // The payment column is hidden whenever the table-name column is shown, even if
                // the setting enables it.
                isShowPaymentColumn = SolveNorettings.isShowPaymentColumn && !isShowTableNameColumn;
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                // Without a stored abbreviated receipt template, a new one is created with a title
                // chosen by whether the shop is VAT-registered.
                if (ShopSetting.printing_template != null)
                {
                    if (ShopSetting.printing_template.receipt_abbreviate != null)
                    {
                        Template = ShopSetting.printing_template.receipt_abbreviate;
                    }
                    else
                    {
                        Template = new TemplateReceiptAbbreviate();
                        Template.receipt_title.value = ShopSetting.register_vat ? "CustomFontReceiptTitleAbb".Translate() : "CustomFontReceiptTitleNoVat".Translate();
                    }
                }
                else
                {
                    Template = new TemplateReceiptAbbreviate();
                    Template.receipt_title.value = ShopSetting.register_vat ? "CustomFontReceiptTitleAbb".Translate() : "CustomFontReceiptTitleNoVat".Translate();
                }
                if (parameters.ContainsKey("MemberList"))
                {
                    List<Member> memberList = parameters.GetValue<List<Member>>("MemberList");
                    MemberList = new ObservableCollection<Member>(memberList);
                }
                // The share button is shown only when a notification token is configured.
                isShowShareLineButton = !string.IsNullOrWhiteSpace(ShopSetting.notification_token);
                TransactionSuccessList = new ObservableCollection<TransactionHistory>();
                TransactionFailList = new ObservableCollection<TransactionData>();
                // The value strings are the keys GetTransactionHistoryAllAsync compares against. A
                // new entry needs a matching branch there, otherwise it falls back to today.
                FilterTransactionList = new ObservableCollection<StringData>()
                {
                    new StringData
                    {
                        name = "Today".Translate() ?? "",
                        value = "today"
                    },
                    new StringData
                    {
                        name = "Yesterday".Translate() ?? "",
                        value = "yesterday"
                    },
                    new StringData
                    {
                        name = "7DaysAgo".Translate() ?? "",
                        value = "7_latest"
                    },
                    new StringData
                    {
                        name = "30DaysAgo".Translate() ?? "",
                        value = "30_latest"
                    },
                    new StringData
                    {
                        name = "ThisMonth".Translate() ?? "",
                        value = "this_month"
                    },
                    new StringData
                    {
                        name = "LastMonth".Translate() ?? "",
                        value = "last_month"
                    },
                    new StringData
                    {
                        name = "Custom".Translate() ?? "",
                        value = "customs"
                    },
                };
                // Each value is a day count that GetTransactionOfflineAll parses with int.Parse,
                // so every entry must hold an integer string.
                FilterTransactionOfflineList = new ObservableCollection<StringData>()
                {
                    new StringData
                    {
                        name = "ADayBack".Translate() ?? "",
                        value = "1"
                    },
                    new StringData
                    {
                        name = "7DaysBack".Translate() ?? "",
                        value = "7"
                    },
                    new StringData
                    {
                        name = "30DaysBack".Translate() ?? "",
                        value = "30"
                    },
                    new StringData
                    {
                        name = "All".Translate() ?? "",
                        value = "365"
                    },
                };
                // isInitial is still true here, so these defaults (today, and 30 days for offline)
                // are stored without loading.
                SelectedFilterTransaction = FilterTransactionList[0];
                SelectedFilterTransactionOffline = FilterTransactionOfflineList[2];
                // A member name passed in pre-fills the search. At this point no collection view
                // exists yet, so the setter does not load either.
                if (parameters.ContainsKey("SelectedMember"))
                {
                    string selectedMember = parameters.GetValue<string>("SelectedMember");
                    SearchText = selectedMember;
                }
                if (parameters.ContainsKey("LineNotifyToken"))
                {
                    LineNotifyToken = parameters.GetValue<string>("LineNotifyToken");
                }
                if (parameters.ContainsKey("isNotifyLineWhenCancel"))
                {
                    isNotifyLineWhenCancel = parameters.GetValue<bool>("isNotifyLineWhenCancel");
                }
                // isInitial is set again before the first load, and GetTransactionHistoryList
                // clears it when done.
                isInitial = true;
                GetTransactionHistoryList();
                SyncTransactionAllCommand?.RaiseCanExecuteChanged();
                SyncTransactionItemCommand?.RaiseCanExecuteChanged();
                PrintReportSaleProductDailyCommand?.RaiseCanExecuteChanged();

                // SetupReceipt and GetCCTVSettings are async void and run on without being
                // awaited, so their values arrive after the list has started loading.
                SetupReceipt();
                UpdateCanExecuteButton();
                GetCCTVSettings();
                SendTrackNavigateAnlytics();
            }
            catch (Exception exc)
            {
                await Task.Delay(300);
                _logError.Error(exc, "{ErrorMessage}", exc.Message);
                ShowAlertMessage(exc.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// Copies preview options from the default printer, the first one that is enabled and
        /// marked default, or a blank Printer if none, and resets the preview font sizes and copy
        /// counter. Failures are ignored and the previous values stay.
        /// </summary>
        private async void SetupReceipt()
        {
            try
            {
                List<Printer> printerList = await SQLiteHelper.Instance.GetPrinterAllAsync();
                // The same printer-selection rule as SetReceiptData, so the preview options and
                // the receipt values come from the same printer.
                Printer selectedPrinter = printerList.Where(printer => printer.isEnablePrinter && printer.isDefault).FirstOrDefault() ?? new Printer();
                isEnableNameMultipleLine = selectedPrinter.isEnableNameMultipleLine;
                isShowAbbreviateMemberName = selectedPrinter.isShowAbbreviateMemberName;
                FontWeight = "1X";
                ToppingLayout = selectedPrinter.ToppingLayout;
                PreviewHeaderFontSize = Math.Max(1, 19);
                PreviewSubHeaderFontSize = Math.Max(1, 19);
                PreviewOrderFontSize = Math.Max(1, 19);
                PreviewSummaryFontSize = Math.Max(1, 19);
                PreviewGrandTotalFontSize = Math.Max(1, 25);
                PreviewFooterFontSize = Math.Max(1, 19);
                isShowCopiedText = selectedPrinter.isShowCopiedText;
                isShowProductCode = selectedPrinter.isShowProductCode;
                isShowNumberCopiedText = false;
                PrintCounter = 0;
               
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Re-queries the four paging commands after CurrentPage or TotalPages change. Only the
        /// success-mode load calls it.
        /// </summary>
        private void UpdateCanExecuteButton()
        {
            FirstCommand.RaiseCanExecuteChanged();
            PreviousCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
            LastCommand.RaiseCanExecuteChanged();
        }

        private DelegateCommand _previousDateCommand;
        public DelegateCommand PreviousDateCommand =>
            _previousDateCommand ?? (_previousDateCommand = new DelegateCommand(OnPreviousDate));

        private DelegateCommand _nextDateCommand;
        public DelegateCommand NextDateCommand =>
            _nextDateCommand ?? (_nextDateCommand = new DelegateCommand(OnNextDate));

        private DelegateCommand _openMemberLookupCommand;
        public DelegateCommand OpenMemberLookupCommand =>
            _openMemberLookupCommand ?? (_openMemberLookupCommand = new DelegateCommand(OnOpenMemberLookup));

        private DelegateCommand _clearSearchTextCommand;
        public DelegateCommand ClearSearchTextCommand =>
            _clearSearchTextCommand ?? (_clearSearchTextCommand = new DelegateCommand(OnClearSearchText));

        private bool _canNextDate;

        public bool CanNextDate
        {
            get
            {
                return _canNextDate;
            }

            set
            {
                SetProperty(ref _canNextDate, value);
            }
        } 
        /// <summary>
        /// First and previous are available from page 2 on.
        /// </summary>
        private bool OnCanExecuteFirstPage()
        {
            return CurrentPage > 1;
        }

        private bool OnCanExecutePreviousPage()
        {
            return CurrentPage > 1;
        }

        /// <summary>
        /// Next needs at least one page after the current one. With TotalPages 3 it is enabled on
        /// pages 1 and 2.
        /// </summary>
        private bool OnCanExecuteNextPage()
        {
            return TotalPages > CurrentPage;
        }

        /// <summary>
        /// Last is disabled only on the final page, for example page 1 of 1.
        /// </summary>
        private bool OnCanExecuteLastPage()
        {
            return CurrentPage != TotalPages;
        }

        /// <summary>
        /// The page handlers change CurrentPage and then reload. The loaded results update
        /// TotalPages and the button states, and an unchanged page number still reloads.
        /// </summary>
        private void OnShowFirstPage()
        {
            CurrentPage = 1;
            LoadData();
            SendTrackAnlytics("ShowFirstPage");
        }

        private void OnShowPreviousPage()
        {
            CurrentPage--;
            LoadData();
            SendTrackAnlytics("ShowPreviousPage");
        }

        private void OnShowNextPage()
        {
            CurrentPage++;
            LoadData();
            SendTrackAnlytics("ShowNextPage");
        }

        private void OnShowLastPage()
        {
            CurrentPage = TotalPages;
            LoadData();
            SendTrackAnlytics("ShowLastPage");
        }




        /// <summary>
        /// Sends an event named "TransactionView" to App Center Analytics, with the action in the
        /// "EventAction" property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("TransactionView", new Dictionary<string, string>{
                    { "EventAction", eventAction },
                });
        }

        /// <summary>
        /// Records that the dialog was opened, using the same event name and the action "Navigate".
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("TransactionView", new Dictionary<string, string>{
                    { "EventAction", "Navigate" },
                });
        }


    }
}
